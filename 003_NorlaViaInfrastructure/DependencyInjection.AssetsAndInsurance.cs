/*
 * Registers the asset, insurance and insurance-expiry reminder services and the home dashboard
 * service, all as singletons.
 */
using Microsoft.Extensions.DependencyInjection;
using NorlaVia.Application.Assets;
using NorlaVia.Application.Home;
using NorlaVia.Application.Insurance;
using NorlaVia.Infrastructure.Assets;
using NorlaVia.Infrastructure.Home;
using NorlaVia.Infrastructure.Insurance;

namespace NorlaVia.Infrastructure;

public static partial class DependencyInjection
{
    private static void AddAssetsAndInsurance(IServiceCollection services)
    {
        // These singletons are created once and shared for the application's lifetime.
        services.AddSingleton<IAssetService, AssetService>();
        services.AddSingleton<IInsuranceService, InsuranceService>();
        services.AddSingleton<IInsuranceExpiryReminderService, InsuranceExpiryReminderService>();

        // Pulpit (Home) składa dane z majątku, inwestycji i finansów.
        services.AddSingleton<IDashboardService, DashboardService>();
    }
}
