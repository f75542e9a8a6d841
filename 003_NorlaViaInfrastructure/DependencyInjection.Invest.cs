/*
 * Registers the investment module: named HTTP clients for treasury bond data and for Stooq price
 * imports, a price import service exposed under two types, its hosted background runner, and the
 * investment services, all as singletons.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using NorlaVia.Application.Configuration;
using NorlaVia.Application.Invest;
using NorlaVia.Infrastructure.Invest;

namespace NorlaVia.Infrastructure;

public static partial class DependencyInjection
{
    private static void AddInvest(IServiceCollection services, IConfiguration configuration)
    {
        // Both base URLs are read once at registration. A blank value falls back to the public
        // site root.
        var bondsBaseUrl = configuration["Bonds:BaseUrl"];
        services.AddHttpClient("obligacje", client =>
            client.BaseAddress = new Uri(string.IsNullOrWhiteSpace(bondsBaseUrl) ? "https://www.obligacjeskarbowe.pl/" : bondsBaseUrl));
        var stooqBaseUrl = configuration["Stooq:BaseUrl"];
        services.AddHttpClient(PriceImportService.HttpClientName, (provider, client) =>
        {
            client.BaseAddress = new Uri(string.IsNullOrWhiteSpace(stooqBaseUrl) ? "https://stooq.pl/" : stooqBaseUrl);
            // The timeout is resolved from PriceImportOptions each time a client is created, for
            // example 20 gives 20 seconds.
            client.Timeout = TimeSpan.FromSeconds(provider.GetRequiredService<IOptions<PriceImportOptions>>().Value.StooqTimeoutSeconds);
        });

        services.AddSingleton<PriceImportService>();
        // The factory forwards to the concrete singleton, so PriceImportService and
        // IScheduledPriceImportService resolve to the same instance. A plain type mapping would
        // create a second one.
        services.AddSingleton<IScheduledPriceImportService>(provider => provider.GetRequiredService<PriceImportService>());
        // The hosted service is started and stopped by the host alongside the application.
        services.AddHostedService<PriceImportBackgroundService>();

        services.AddSingleton<IPortfolioTaxWrapperService, PortfolioTaxWrapperService>();
        services.AddSingleton<IInvestService, InvestService>();
        services.AddSingleton<IPositionLossAlertService, PositionLossAlertService>();
        services.AddSingleton<IInvestCalculatorService, InvestCalculatorService>();
    }
}
