/*
 * Builds the read model for one investment portfolio and holds the guard, normalisation and
 * rounding helpers that the other InvestService members share. ToDetailAsync takes the headline
 * figures either from a manual valuation or from the stored metrics row. It then joins
 * average-cost positions with last prices and instrument records into rows sorted by symbol. Each
 * guard reports failure as an InvestValidationException that names the offending field.
 */
using System.Text.RegularExpressions;
using NorlaVia.Application.Invest;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Invest;

public sealed partial class InvestService : IInvestService
{
    /// <summary>
    /// For manual-valuation account types, the whole computed value counts as positions and cash is
    /// forced to zero. Other account types read the stored PortfolioMetrics row.
    /// </summary>
    private static async Task<InvestPortfolioDetail> ToDetailAsync(
        BranotoDbContext context, InvestPortfolio portfolio, CancellationToken cancellationToken)
    {
        var metrics = await context.PortfolioMetrics.AsNoTracking()
            .FirstOrDefaultAsync(x => x.PortfolioId == portfolio.Id, cancellationToken);
        decimal nav, cash, positionsValue, totalPl;
        if (InvestAccountTypes.IsManualValuation(portfolio.AccountType))
        {
            var (m, pl, _) = await PortfolioMetricsEngine.ComputeManualValuationAsync(context, portfolio, cancellationToken);
            nav = m;
            cash = 0;
            positionsValue = m;
            totalPl = pl;
        }
        else
        {
            // If no metrics row exists yet, for example before any refresh, all four figures fall
            // back to zero instead of failing.
            nav = metrics?.NavValue ?? 0m;
            cash = metrics?.CashBalance ?? 0m;
            positionsValue = metrics?.PositionsValue ?? 0m;
            totalPl = metrics?.TotalPl ?? 0m;
        }
        var pos = await PortfolioCalcEngine.CalcPositionsAvgCostAsync(context, portfolio.Id, false, cancellationToken, true);
        var prices = await PortfolioCalcEngine.GetLastPricesAsync(context, pos.Keys.ToList(), cancellationToken);
        var instruments = await context.InvestInstruments.AsNoTracking()
            .Where(x => pos.Keys.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken);

        var rows = pos.Select(kv =>
        {
            instruments.TryGetValue(kv.Key, out var ins);
            prices.TryGetValue(kv.Key, out var lp);
            // Example: 10 shares with close 12.5 and average cost 10 give a market value of 125
            // and a P/L of 25. Without a last price, both values stay null rather than zero.
            var marketValue = lp is null ? null : (decimal?)kv.Value.Shares * lp.Close;
            var pl = lp is null ? null : (decimal?)(kv.Value.Shares * (lp.Close - kv.Value.AvgCost));
            return new InvestPositionRow(
                kv.Key,
                ins?.Symbol ?? $"#{kv.Key}",
                ins?.Name ?? "",
                kv.Value.Shares,
                Round6(kv.Value.AvgCost),
                Round(kv.Value.CostBasis),
                lp?.Close,
                marketValue is null ? null : Round(marketValue.Value),
                pl is null ? null : Round(pl.Value),
                Round(kv.Value.RealizedPl));
        }).OrderBy(x => x.Symbol).ToList();

        return new InvestPortfolioDetail(
            portfolio.Id, portfolio.Name, portfolio.AccountType, portfolio.BaseCurrency, portfolio.BrokerName,
            portfolio.Note, portfolio.InitialValueAmount, portfolio.InitialValueDate,
            nav, cash, positionsValue, totalPl, rows);
    }

    /// <summary>
    /// Silently does nothing when the id matches no portfolio, unlike RequirePortfolioAsync, which
    /// throws.
    /// </summary>
    private static async Task RefreshByIdAsync(BranotoDbContext context, int portfolioId, DateTime now, CancellationToken cancellationToken)
    {
        var portfolio = await context.InvestPortfolios.FirstOrDefaultAsync(x => x.Id == portfolioId, cancellationToken);
        if (portfolio is not null)
        {
            await PortfolioMetricsEngine.RefreshPortfolioAsync(context, portfolio, now, cancellationToken);
        }
    }

    private static async Task<InvestPortfolio> RequirePortfolioAsync(BranotoDbContext context, int portfolioId, CancellationToken cancellationToken)
    {
        return await context.InvestPortfolios.FirstOrDefaultAsync(x => x.Id == portfolioId, cancellationToken)
            ?? throw new InvestValidationException("portfolio_id", "Portfel nie istnieje.");
    }

    private async Task EnsureSchemaAsync(CancellationToken cancellationToken)
    {
        if (!await IsSchemaReadyAsync(cancellationToken))
        {
            throw new InvestValidationException("schema", "Brak tabel inwestycji w bazie (portfolios/instruments/transactions).");
        }
    }

    private void EnsureSession()
    {
        if (_userSession.CurrentUser is null)
        {
            throw new InvestValidationException("session", "Brak aktywnej sesji.");
        }
    }

    /// <summary>
    /// Throws with the same "session" field key as EnsureSession, so callers can use it in place of
    /// that check when they also need the id.
    /// </summary>
    private int RequireUserId()
        => (_userSession.CurrentUser ?? throw new InvestValidationException("session", "Brak aktywnej sesji.")).Id;

    private long RequireAccountId()
        => _accountScope.CurrentAccountId ?? throw new InvestValidationException("account", "Brak wybranego konta organizacji.");

    /// <summary>
    /// Takes time from the injected provider as UTC, so tests can control the timestamp passed to
    /// refreshes.
    /// </summary>
    private DateTime Now() => _timeProvider.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Trims before both checks. Null counts as empty, and the length limit applies to the trimmed
    /// text, so "  abc  " passes a maximum of 3 and returns "abc".
    /// </summary>
    private static string RequireText(string value, string field, string message, int max)
    {
        var trimmed = (value ?? "").Trim();
        if (trimmed.Length == 0)
        {
            throw new InvestValidationException(field, message);
        }
        if (trimmed.Length > max)
        {
            throw new InvestValidationException(field, $"Maksymalnie {max} znaków.");
        }
        return trimmed;
    }

    private static string NormalizeCurrency(string currency)
    {
        // Null defaults to PLN. " usd" becomes "USD", while "US" or "US1" fail the three-letter
        // pattern.
        var normalized = (currency ?? "PLN").Trim().ToUpperInvariant();
        if (!Regex.IsMatch(normalized, "^[A-Z]{3}$"))
        {
            throw new InvestValidationException("currency", "Waluta musi mieć 3 litery.");
        }
        return normalized;
    }

    private static string? NullIfEmpty(string? value)
    {
        var t = value?.Trim();
        return string.IsNullOrEmpty(t) ? null : t;
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces and accepts both separator forms of the JDG
    /// variant. Unrecognised types are returned exactly as given, without trimming.
    /// </summary>
    private static string TypeLabel(string accountType) => accountType.Trim().ToUpperInvariant() switch
    {
        "BROKER" => "Broker",
        "IKE" => "IKE",
        "IKZE" => "IKZE",
        "IKZE-JDG" or "IKZE_JDG" => "IKZE JDG",
        "PPK" => "PPK",
        "OFE" => "OFE",
        "OBLIGACJE" => "Obligacje",
        "OIPE" => "OIPE",
        "CRYPTO" => "Crypto",
        _ => accountType,
    };

    /// <summary>
    /// AwayFromZero sends midpoints outward: 2.345 becomes 2.35 and -2.345 becomes -2.35, where the
    /// default banker's rounding would give 2.34.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Six decimals are kept for average cost so that per-share prices are not cut to cents.
    /// </summary>
    private static decimal Round6(decimal value) => Math.Round(value, 6, MidpointRounding.AwayFromZero);
}
