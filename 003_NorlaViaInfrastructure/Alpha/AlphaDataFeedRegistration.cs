/*
 * Registers the data-quality gate and the market-data and fundamentals feeds as singletons. The
 * two feed interfaces are resolved through factories that read AlphaDataOptions.Provider on first
 * use. Each then hands back the shared stub or Eodhd instance, so both interfaces follow the same
 * provider setting.
 */
using NorlaVia.Application.Alpha;
using NorlaVia.Application.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace NorlaVia.Infrastructure.Alpha;

internal static class AlphaDataFeedRegistration
{
    public static IServiceCollection AddAlphaDataFeeds(this IServiceCollection services)
    {
        services.AddSingleton<IDataQualityGate, DataQualityGate>();
        services.AddSingleton<StubMarketDataFeed>();
        services.AddSingleton<StubFundamentalsFeed>();
        services.AddSingleton<EodhdMarketDataFeed>();
        services.AddSingleton<EodhdFundamentalsFeed>();

        // The factory runs once, when IMarketDataFeed is first resolved. Changing Provider after
        // that does not switch the feed already handed out.
        services.AddSingleton<IMarketDataFeed>(sp =>
        {
            var opts = sp.GetRequiredService<IOptions<AlphaDataOptions>>().Value;
            return IsStub(opts.Provider)
                ? sp.GetRequiredService<StubMarketDataFeed>()
                : sp.GetRequiredService<EodhdMarketDataFeed>();
        });

        services.AddSingleton<IFundamentalsFeed>(sp =>
        {
            var opts = sp.GetRequiredService<IOptions<AlphaDataOptions>>().Value;
            return IsStub(opts.Provider)
                ? sp.GetRequiredService<StubFundamentalsFeed>()
                : sp.GetRequiredService<EodhdFundamentalsFeed>();
        });

        return services;
    }

    /// <summary>
    /// The comparison ignores case, so "Stub" or "STUB" select the stubs. Any other value, null
    /// included, selects the Eodhd feeds.
    /// </summary>
    private static bool IsStub(string provider) =>
        string.Equals(provider, "stub", StringComparison.OrdinalIgnoreCase);
}
