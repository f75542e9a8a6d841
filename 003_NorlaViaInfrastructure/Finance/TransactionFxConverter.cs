using NorlaVia.Application.Finance;
using NorlaVia.Application.Security;

namespace NorlaVia.Infrastructure.Finance;

/// <summary>
/// Normalizes money amounts to a single target currency (by default the account's base
/// currency) before aggregation.
///
/// Conversion uses NBP mid FX rates (PLN per currency unit), preferring the last
/// published rate on or before the operation date. When no usable dated rate exists it
/// falls back to the current rate table — and flags
/// <see cref="FxSumResult{TKey}.UsedFallbackRate"/> so callers can disclose it.
/// </summary>
public sealed class TransactionFxConverter
{
    private readonly INbpRatesService _nbpRatesService;
    private readonly IAccountContext _accountContext;

    public TransactionFxConverter(INbpRatesService nbpRatesService, IAccountContext accountContext)
    {
        _nbpRatesService = nbpRatesService;
        _accountContext = accountContext;
    }

    /// <summary>The account's base currency (PLN fallback when no account is present).</summary>
    public string BaseCurrency() => NormalizeCurrency(_accountContext.Current?.BaseCurrency);

    /// <summary>Loads a conversion book covering the supplied (currency, date) needs.
    /// PLN is always identity; unknown currency codes degrade to 1:1 (never throws).</summary>
    public async Task<FxRateBook> LoadAsync(
        IEnumerable<(string Currency, DateOnly Date)> needs,
        string targetCurrency,
        CancellationToken cancellationToken = default)
    {
        var target = NormalizeCurrency(targetCurrency);
        // Rows already in the target currency need no rate and are dropped here.
        var list = needs
            .Select(need => (Currency: NormalizeCurrency(need.Currency), need.Date))
            .Where(need => need.Currency != target)
            .ToList();

        if (list.Count == 0)
        {
            // Identity is shared. It is returned only when every row is already in the target, so
            // Convert short-circuits and never sets its flag.
            return FxRateBook.Identity;
        }

        // Both sides of each conversion need a rate, including the target
        // (e.g. target EUR over a PLN-only ledger).
        var codes = list.Select(need => need.Currency)
            .Append(target)
            .Where(code => code != "PLN")
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (codes.Count == 0)
        {
            return FxRateBook.Identity;
        }

        // Daily rates are requested only for the span between the earliest and latest needed
        // dates.
        var from = list.Min(need => need.Date);
        var to = list.Max(need => need.Date);

        var daily = await _nbpRatesService.GetDailyRatesAsync(codes, from, to, cancellationToken);
        // The current table is always fetched, because any dated lookup may need the fallback.
        var current = await _nbpRatesService.GetAllAsync(cancellationToken);
        return new FxRateBook(daily, current);
    }

    /// <summary>Converts a set of (amount, currency, date) rows to the target currency
    /// and sums per key (e.g. per category id or per period bucket).</summary>
    public async Task<FxSumResult<TKey>> SumAsync<TKey>(
        IReadOnlyCollection<FxAmountRow<TKey>> rows,
        string targetCurrency,
        CancellationToken cancellationToken = default)
        where TKey : notnull
    {
        var rates = await LoadAsync(rows.Select(row => (row.Currency, row.Date)), targetCurrency, cancellationToken);
        var totals = new Dictionary<TKey, decimal>();
        foreach (var row in rows)
        {
            // Sums stay unrounded while accumulating and are rounded once per key afterwards, so
            // rounding error does not compound. Convert normalizes row.Currency itself.
            totals[row.Key] = totals.GetValueOrDefault(row.Key) + rates.Convert(row.Amount, row.Currency, targetCurrency, row.Date);
        }

        // UsedFallbackRate covers the whole batch and is true if any single row fell back.
        return new FxSumResult<TKey>(
            totals.ToDictionary(pair => pair.Key, pair => Round2(pair.Value)),
            rates.UsedFallbackRate);
    }

    /// <summary>Same as <see cref="SumAsync{TKey}"/> with the account's base currency
    /// as the target.</summary>
    public Task<FxSumResult<TKey>> SumToBaseAsync<TKey>(
        IReadOnlyCollection<FxAmountRow<TKey>> rows,
        CancellationToken cancellationToken = default)
        where TKey : notnull
        => SumAsync(rows, BaseCurrency(), cancellationToken);

    internal static string NormalizeCurrency(string? currency)
    {
        // Null, blank or malformed codes become PLN ("eur " becomes "EUR"). A well-formed but
        // unknown code passes through and later converts 1:1.
        var normalized = (currency ?? "PLN").Trim().ToUpperInvariant();
        return normalized.Length == 3 && normalized.All(char.IsAsciiLetterUpper)
            ? normalized
            : "PLN";
    }

    private static decimal Round2(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}

/// <summary>One convertible amount: source currency + the date whose rate applies.</summary>
public readonly record struct FxAmountRow<TKey>(TKey Key, string Currency, DateOnly Date, decimal Amount);

/// <summary>Sums keyed by analytics key with a disclosure flag for incomplete rates.</summary>
public sealed record FxSumResult<TKey>(
    IReadOnlyDictionary<TKey, decimal> Totals,
    bool UsedFallbackRate)
{
    /// <summary>
    /// A missing key reads as 0.
    /// </summary>
    public decimal this[TKey key] => Totals.GetValueOrDefault(key);
    /// <summary>
    /// Sum of the already-rounded per-key totals.
    /// </summary>
    public decimal Total => Totals.Values.Sum();
}

/// <summary>A conversion book: NBP daily mid rates (PLN per unit) plus the current NBP
/// rate table, which serves as fallback when a date has no usable published rate.
/// Anything without either rate degrades to 1:1 and flags the fallback so disclosures
/// stay possible.</summary>
public sealed class FxRateBook
{
    /// <summary>No rates loaded — used when no cross-currency rows exist.</summary>
    public static readonly FxRateBook Identity = new(Array.Empty<NbpDailyRatePoint>(), Array.Empty<NbpFxRateItem>());

    private readonly Dictionary<string, List<NbpDailyRatePoint>> _daily;
    private readonly Dictionary<string, decimal> _current;

    public FxRateBook(IReadOnlyList<NbpDailyRatePoint> daily, IReadOnlyList<NbpFxRateItem> current)
    {
        // Points are sorted by date per code, which the binary search in LastOnOrBefore requires.
        _daily = daily.GroupBy(point => point.Code.ToUpperInvariant(), StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.OrderBy(point => point.RateDate).ToList(), StringComparer.Ordinal);
        // Non-positive current rates are dropped and cannot serve as fallback. When a code appears
        // twice, the first entry wins.
        _current = current
            .Where(rate => rate.Mid > 0)
            .GroupBy(rate => rate.Code.ToUpperInvariant(), StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().Mid, StringComparer.Ordinal);
    }

    /// <summary>True when a conversion had to fall back to the current (non-dated) rate
    /// or to 1:1 — the resulting sum is approximate.</summary>
    public bool UsedFallbackRate { get; private set; }

    public decimal Convert(decimal amount, string fromCurrency, string toCurrency, DateOnly date)
    {
        var from = TransactionFxConverter.NormalizeCurrency(fromCurrency);
        var to = TransactionFxConverter.NormalizeCurrency(toCurrency);
        // Zero amounts return early, so they never set the fallback flag.
        if (from == to || amount == 0)
        {
            return amount;
        }

        var fromPerUnit = PlnPerUnit(from, date);
        var toPerUnit = PlnPerUnit(to, date);
        if (fromPerUnit is null || toPerUnit is null)
        {
            // Unknown code on either side: degrade to 1:1 instead of erroring, and
            // surface the disclosure flag.
            UsedFallbackRate = true;
            return amount;
        }

        // Both sides quoted as PLN per unit — PLN cancels out.
        return amount * fromPerUnit.Value / toPerUnit.Value;
    }

    private decimal? PlnPerUnit(string code, DateOnly date)
    {
        if (code == "PLN")
        {
            return 1m;
        }

        // Dated rate: NBP publishes on business days, so allow up to 10 days of
        // back-step (covers weekends + holiday gaps) before declaring "no rate".
        NbpDailyRatePoint? point = null;
        if (_daily.TryGetValue(code, out var points))
        {
            point = LastOnOrBefore(points, date);
        }

        const int maxGapDays = 10;
        // Example: a rate 3 days before the date (a weekend) is used, while one 11 days before is
        // rejected.
        if (point is not null && date.DayNumber - point.RateDate.DayNumber <= maxGapDays)
        {
            return point.Mid;
        }

        // Fallback to the current published table when no usable dated NBP value.
        UsedFallbackRate = true;
        if (_current.TryGetValue(code, out var current))
        {
            return current;
        }

        // Without a current rate, the newest dated rate is used even when it is older than the
        // gap. Null means no rate at all.
        return point?.Mid;
    }

    /// <summary>
    /// Returns the latest point dated on or before the date, or null when every point is later.
    /// </summary>
    private static NbpDailyRatePoint? LastOnOrBefore(List<NbpDailyRatePoint> points, DateOnly date)
    {
        NbpDailyRatePoint? best = null;
        var lo = 0;
        var hi = points.Count - 1;
        while (lo <= hi)
        {
            var mid = (lo + hi) / 2;
            if (points[mid].RateDate <= date)
            {
                best = points[mid];
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        return best;
    }
}
