/*
 * Entry point that wires the infrastructure layer into the service collection. It binds four
 * option sections, registers app paths, factories for two SQLite databases, a database probe and
 * schema patchers, the security and administration services, and then calls the module
 * registration methods. The module methods rely on the option bindings made here. All services are
 * singletons, and the collection is returned for chaining.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NorlaVia.Application.Abstractions;
using NorlaVia.Application.Admin;
using NorlaVia.Application.Configuration;
using NorlaVia.Application.Security;
using NorlaVia.Infrastructure.Admin;
using NorlaVia.Infrastructure.Foundation;
using NorlaVia.Infrastructure.Persistence;
using NorlaVia.Infrastructure.Security;

namespace NorlaVia.Infrastructure;

public static partial class DependencyInjection
{
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration configuration)
    {
        // Configure only records the binding. Values are read when IOptions is first resolved, for
        // example in the HTTP client callbacks of the Alpha, Invest and Updates registrations.
        services.Configure<BranotoOptions>(configuration.GetSection(BranotoOptions.SectionName));
        services.Configure<UpdateOptions>(configuration.GetSection(UpdateOptions.SectionName));
        services.Configure<PriceImportOptions>(configuration.GetSection(PriceImportOptions.SectionName));
        services.Configure<AlphaDataOptions>(configuration.GetSection(AlphaDataOptions.SectionName));

        // AppPaths supplies both database file paths used by the context factories below.
        services.AddSingleton<IAppPaths, AppPaths>();
        // The connection string is built when the factory creates options, using the path from
        // IAppPaths. The main and Alpha data live in two separate SQLite files.
        services.AddDbContextFactory<BranotoDbContext>((provider, options) =>
            options.UseSqlite("Data Source=" + provider.GetRequiredService<IAppPaths>().DatabasePath));
        services.AddDbContextFactory<AlphaDbContext>((provider, options) =>
            options.UseSqlite("Data Source=" + provider.GetRequiredService<IAppPaths>().AlphaDatabasePath));
        // The probe and the two schema patchers work against the databases reached through the
        // factories above.
        services.AddSingleton<IDatabaseProbe, DatabaseProbe>();
        services.AddSingleton<ILocalSchemaPatcher, LocalSchemaPatcher>();
        services.AddSingleton<IAlphaSchemaPatcher, AlphaSchemaPatcher>();

        // Bezpieczeństwo
        services.AddSingleton<IAccountContext, AccountContext>();
        // Security services are singletons shared by every caller.
        services.AddSingleton<IAuthenticationService, AuthenticationService>();
        services.AddSingleton<ITwoFactorService, TwoFactorService>();
        services.AddSingleton<ITotpService, TotpService>();
        services.AddSingleton<ITrustedDeviceService, TrustedDeviceService>();
        services.AddSingleton<IPasswordResetService, PasswordResetService>();
        services.AddSingleton<IPermissionService, PermissionService>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<IInstallationInstanceService, InstallationInstanceService>();
        services.AddSingleton<ILicenseExpiryReminderService, LicenseExpiryReminderService>();
        services.AddSingleton<IProducerNotificationService, ProducerNotificationService>();
        services.AddSingleton<IEulaLicenseService, EulaLicenseService>();
        services.AddSingleton<ILicenseRenewalRequestService, LicenseRenewalRequestService>();

        // Administracja
        services.AddSingleton<IAuditLogService, AuditLogService>();
        // Administration services are likewise created once per container.
        services.AddSingleton<IAdminBackupService, AdminBackupService>();
        services.AddSingleton<IAdminDiagnosticsService, AdminDiagnosticsService>();
        services.AddSingleton<IBackupReminderService, BackupReminderService>();
        services.AddSingleton<IGlobalConfigService, GlobalConfigService>();
        services.AddSingleton<IOrgSettingsService, OrgSettingsService>();
        services.AddSingleton<IOrgUsersService, OrgUsersService>();
        services.AddSingleton<IOrgMenuVisibilityService, OrgMenuVisibilityService>();
        services.AddSingleton<IOnboardingService, OnboardingService>();
        services.AddSingleton<INotificationPreferenceService, NotificationPreferenceService>();

        // Moduły: każdy rejestruje swoje klasy w DependencyInjection.<Moduł>.cs.
        AddFinance(services, configuration);
        // Only Finance and Invest receive configuration, because they read base URLs directly at
        // registration. The other modules read bound options at run time.
        AddInvest(services, configuration);
        AddAssetsAndInsurance(services);
        AddGoalsProjectsPlannerRentals(services);
        AddAlpha(services);
        AddUpdates(services);
        // The same collection is returned so the call can be chained.
        return services;
    }
}
