/*
 * Returns an empty fundamentals list with MISSING quality for every symbol, without making any
 * request; only the message depends on whether an API key is configured.
 */
using NorlaVia.Application.Alpha;
using NorlaVia.Application.Configuration;
using Microsoft.Extensions.Options;

namespace NorlaVia.Infrastructure.Alpha;

internal sealed class EodhdFundamentalsFeed : IFundamentalsFeed
{
    public const string SourceName = "eodhd";

    private readonly AlphaDataOptions _options;
    private readonly IDataQualityGate _qualityGate;

    public EodhdFundamentalsFeed(IOptions<AlphaDataOptions> options, IDataQualityGate qualityGate)
    {
        _options = options.Value;
        _qualityGate = qualityGate;
    }

    public string ProviderName => SourceName;

    public Task<AlphaFeedListResult<AlphaFundamentalSnapshot>> GetFundamentalsAsync(
        string eodhdSymbol,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before either result is built.
        cancellationToken.ThrowIfCancellationRequested();

        if (!_options.HasApiKey)
        {
            // Without an API key, the message names the AlphaData:ApiKey setting and the requested
            // symbol.
            var meta = _qualityGate.Missing(
                SourceName,
                $"Brak AlphaData:ApiKey — nie pobrano fundamentów dla {eodhdSymbol}.");
            return Task.FromResult(new AlphaFeedListResult<AlphaFundamentalSnapshot>([], meta));
        }

        // With a key, the result is still an empty list graded MISSING; only the message differs.
        var emptyMeta = _qualityGate.Missing(
            SourceName,
            $"EODHD fundamentals dla {eodhdSymbol} będą dostępne po spike PIT (T20/T21).");
        return Task.FromResult(new AlphaFeedListResult<AlphaFundamentalSnapshot>([], emptyMeta));
    }
}
