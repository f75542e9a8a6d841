/*
 * Registers the Alpha module: a named HTTP client for the EODHD market data feed configured from
 * AlphaDataOptions, the feed registrations added by AddAlphaDataFeeds, and the Alpha services,
 * each as a singleton.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using NorlaVia.Application.Alpha;
using NorlaVia.Application.Configuration;
using NorlaVia.Infrastructure.Alpha;

namespace NorlaVia.Infrastructure;

public static partial class DependencyInjection
{
    private static void AddAlpha(IServiceCollection services)
    {
        // Klient EODHD: adres i limit czasu z sekcji AlphaData (BaseUrl kończy się na „/api/”).
        services.AddHttpClient(EodhdMarketDataFeed.HttpClientName, (provider, client) =>
        {
            // Options are read inside the callback, so every client creation uses the AlphaData
            // values bound in AddInfrastructure. A relative BaseUrl makes the Uri constructor
            // throw when the client is created.
            var options = provider.GetRequiredService<IOptions<AlphaDataOptions>>().Value;
            // With the trailing slash, a relative request path is appended under /api/; without
            // it, the last path segment would be replaced.
            client.BaseAddress = new Uri(options.BaseUrl);
            // TimeoutSeconds is taken as whole seconds, so 30 gives a 30-second limit for each
            // request.
            client.Timeout = TimeSpan.FromSeconds(options.TimeoutSeconds);
        });
        services.AddAlphaDataFeeds();

        // Every Alpha service is created once per container and shared by all callers for the
        // application's lifetime.
        services.AddSingleton<IAlphaLicenseGate, AlphaLicenseGate>();
        services.AddSingleton<IAlphaUniverseService, AlphaUniverseService>();
        services.AddSingleton<IAlphaUniverseFilterService, AlphaUniverseFilterService>();
        services.AddSingleton<IAlphaMarketDataService, AlphaMarketDataService>();
        services.AddSingleton<IAlphaFeatureService, AlphaFeatureService>();
        services.AddSingleton<IAlphaScoringService, AlphaScoringService>();
        services.AddSingleton<IAlphaOpportunityStatusService, AlphaOpportunityStatusService>();
        services.AddSingleton<IAlphaPaperPortfolioService, AlphaPaperPortfolioService>();
        services.AddSingleton<IAlphaTargetEngineService, AlphaTargetEngineService>();
        services.AddSingleton<IAlphaMonteCarloService, AlphaMonteCarloService>();
        services.AddSingleton<IAlphaScreenerService, AlphaScreenerService>();
        services.AddSingleton<IAlphaDecisionJournalService, AlphaDecisionJournalService>();
        services.AddSingleton<IAlphaBacktestService, AlphaBacktestService>();
        services.AddSingleton<IAlphaProbabilityService, AlphaProbabilityService>();
        services.AddSingleton<IAlphaCompanyDashboardService, AlphaCompanyDashboardService>();
        services.AddSingleton<IAlphaFundamentalsIngestService, AlphaFundamentalsIngestService>();
    }
}
