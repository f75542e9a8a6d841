/*
 * Produces one fixed fundamentals snapshot for any requested symbol without network access, so
 * code that depends on IFundamentalsFeed can run without a real provider. Every call returns the
 * same figures, period and publication time; only the symbol changes. The quality gate still
 * evaluates the snapshot, so its null fields are judged the way live data would be.
 */
using NorlaVia.Application.Alpha;

namespace NorlaVia.Infrastructure.Alpha;

/// <summary>
/// Prosty generator fundamentals bez sieci — do czasu integracji dostawcy.
/// </summary>
internal sealed class StubFundamentalsFeed : IFundamentalsFeed
{
    public const string SourceName = "stub";

    private readonly IDataQualityGate _qualityGate;

    public StubFundamentalsFeed(IDataQualityGate qualityGate)
    {
        _qualityGate = qualityGate;
    }

    public string ProviderName => SourceName;

    public Task<AlphaFeedListResult<AlphaFundamentalSnapshot>> GetFundamentalsAsync(
        string eodhdSymbol,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is the only way this method fails, and it is checked once before the result
        // is built.
        cancellationToken.ThrowIfCancellationRequested();

        var period = new DateOnly(2024, 12, 31);
        var publishedAt = new DateTime(2025, 03, 20, 16, 0, 0, DateTimeKind.Utc);

        var snapshot = new AlphaFundamentalSnapshot(
            eodhdSymbol,
            "2024FY",
            period,
            publishedAt,
            PeriodType: "FY",
            Currency: "PLN",
            Revenue: 10_000_000_000,
            Ebit: 2_000_000_000,
            NetIncome: 1_500_000_000,
            OperatingCashFlow: 1_000_000_000,
            Ebitda: null,
            Capex: 1_200_000_000,
            Eps: null,
            NetDebt: 500_000_000,
            Assets: 2_000_000_000,
            Equity: 1_500_000_000,
            FreeCashFlow: null,
            Cash: null,
            SharesOut: 400_000_000,
            Debt: null,
            RawJson: "{\"source\":\"stub\"}",
            Meta: _qualityGate.Ok(SourceName, 1.0));

        // The snapshot is created with a placeholder Ok meta, which is then replaced by the gate's
        // verdict on the completed record.
        var meta = _qualityGate.EvaluateFundamental(snapshot, SourceName);
        var result = snapshot with { Meta = meta };
        return Task.FromResult(new AlphaFeedListResult<AlphaFundamentalSnapshot>(
            new[] { result },
            _qualityGate.Ok(SourceName, 1.0, "Stub fundamentals (1 period).")));
    }
}
