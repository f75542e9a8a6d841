/*
 * Registers the application layer's services with the dependency injection container, all as
 * singletons, so each interface resolves to one shared instance for the container's lifetime.
 */
using Microsoft.Extensions.DependencyInjection;
using NorlaVia.Application.Foundation;
using NorlaVia.Application.Finance;
using NorlaVia.Application.Navigation;
using NorlaVia.Application.Security;

namespace NorlaVia.Application;

public static class DependencyInjection
{
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        services.AddSingleton<IStartupHealthService, StartupHealthService>();
        services.AddSingleton<IUserSession, UserSession>();
        services.AddSingleton<IAccountScope, AccountScope>();
        // Registers the system clock instance directly, so services that take a TimeProvider get
        // real time unless a test swaps this registration.
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<ITransactionService, TransactionService>();
        services.AddSingleton<IAuthorizationService, AuthorizationService>();
        services.AddSingleton<IAppNavigationService, AppNavigationService>();
        // Returning the same collection lets the call be chained with other registrations.
        return services;
    }
}
