/*
 * Registers the update pipeline: a named feed HTTP client with a configured timeout, plus the
 * feed, download, inspection, execution, launch, history and recovery services as singletons.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using NorlaVia.Application.Configuration;
using NorlaVia.Application.Updates;
using NorlaVia.Infrastructure.Updates;

namespace NorlaVia.Infrastructure;

public static partial class DependencyInjection
{
    private static void AddUpdates(IServiceCollection services)
    {
        // This client gets no BaseAddress, only a timeout from UpdateOptions. Any request sent
        // through it must therefore use an absolute URL.
        services.AddHttpClient(UpdateFeedClient.HttpClientName, (provider, client) =>
            client.Timeout = TimeSpan.FromSeconds(provider.GetRequiredService<IOptions<UpdateOptions>>().Value.FeedTimeoutSeconds));
        // Each update step is a separate singleton, created once and shared.
        services.AddSingleton<IUpdateFeedClient, UpdateFeedClient>();
        services.AddSingleton<IUpdatePackageDownloader, UpdatePackageDownloader>();
        services.AddSingleton<IUpdatePackageInspector, UpdatePackageInspector>();
        services.AddSingleton<IUpdateExecutor, UpdateExecutor>();
        services.AddSingleton<IUpdateLauncher, UpdateLauncher>();
        services.AddSingleton<IUpdateHistoryService, UpdateHistoryService>();
        services.AddSingleton<IUpdateRecoveryService, UpdateRecoveryService>();
    }
}
