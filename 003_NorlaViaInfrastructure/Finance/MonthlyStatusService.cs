/*
 * Builds a month-by-month financial status report for the current organizational account.
 * GetReportAsync first makes sure an account scope is set, then orders and checks the month range
 * and adds one baseline month before its start. For each month it takes an as-of date and gathers
 * three things, all converted into the organization's currency through the NBP rates service:
 * account balances split into a funds group and a savings group, portfolio net asset values from
 * the portfolio timeseries engine, and loan payable totals. Each returned point carries totals,
 * sorted line items and deltas against the month before it.
 */
using System.Text.RegularExpressions;
using NorlaVia.Application.Finance;
using NorlaVia.Application.Invest;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using NorlaVia.Infrastructure.Invest;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Finance;

public sealed partial class MonthlyStatusService : IMonthlyStatusService
{
    /// <summary>
    /// NormalizeCurrency accepts only exactly three uppercase Latin letters and replaces anything
    /// else with PLN.
    /// </summary>
    private static readonly Regex CurrencyPattern =
        new("^[A-Z]{3}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// This limit counts only the requested months, so with the added baseline month up to 61
    /// months are queried.
    /// </summary>
    public const int MaxMonths = 60;

    /// <summary>
    /// Passed as the exclude filter, so the funds group takes every other account type; SAVINGS and
    /// OTHER go to the savings group, and CARD accounts are in neither group.
    /// </summary>
    private static readonly string[] FundsExcludeTypes = ["SAVINGS", "CARD", "OTHER"];
    private static readonly string[] SavingsIncludeTypes = ["SAVINGS", "OTHER"];

    private sealed record LoanSnapshot(
        long Id,
        string ProductName,
        string LoanType,
        string BankName,
        decimal AmountGranted,
        bool IsActive,
        DateOnly? ContractSignedDate,
        DateOnly? FirstDueDate);

    private readonly IDbContextFactory<BranotoDbContext> _dbContextFactory;
    private readonly IAccountScope _accountScope;
    /// <summary>
    /// EnsureScope copies this context's account id into _accountScope when the scope has none yet.
    /// </summary>
    private readonly IAccountContext _accountContext;
    private readonly INbpRatesService _nbpRatesService;
    private readonly TimeProvider _timeProvider;

    public MonthlyStatusService(
        IDbContextFactory<BranotoDbContext> dbContextFactory,
        IAccountScope accountScope,
        IAccountContext accountContext,
        INbpRatesService nbpRatesService,
        TimeProvider timeProvider)
    {
        _dbContextFactory = dbContextFactory;
        _accountScope = accountScope;
        _accountContext = accountContext;
        _nbpRatesService = nbpRatesService;
        _timeProvider = timeProvider;
    }

    public async Task<MonthlyStatusReport> GetReportAsync(MonthlyStatusQuery query, CancellationToken cancellationToken = default)
    {
        // This runs before any database work so every query below runs under a chosen
        // organizational account.
        EnsureScope();

        // A reversed range is swapped, not rejected, so 2024-06..2024-01 becomes 2024-01..2024-06.
        var (fromYear, fromMonth, toYear, toMonth) = NormalizeRange(query);
        var today = DateOnly.FromDateTime(_timeProvider.GetLocalNow().DateTime);
        var orgCurrency = ResolveOrgCurrency();

        var months = EnumerateMonths(fromYear, fromMonth, toYear, toMonth).ToList();
        if (months.Count == 0)
        {
            throw new FinanceValidationException("range", "Zakres miesięcy jest pusty.");
        }

        if (months.Count > MaxMonths)
        {
            throw new FinanceValidationException("range", $"Maksymalny zakres to {MaxMonths} miesięcy.");
        }

        // The baseline month comes before the range, e.g. from 2024-01 it is 2023-12; it is loaded
        // only to give the first requested month its deltas.
        var (cutYear, cutMonth) = AddMonths(fromYear, fromMonth, -1);
        var allMonths = new List<(int Year, int Month)> { (cutYear, cutMonth) };
        allMonths.AddRange(months);

        // Index i here matches allMonths[i], and both loaders below rely on that alignment.
        var asOfDates = allMonths
            .Select(m => ResolveAsOf(m.Year, m.Month, today))
            .ToList();

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        var fundsByMonth = new Dictionary<string, decimal>(StringComparer.Ordinal);
        var savingsByMonth = new Dictionary<string, decimal>(StringComparer.Ordinal);
        var fundItemsByMonth = new Dictionary<string, IReadOnlyList<MonthlyStatusLineItem>>(StringComparer.Ordinal);
        var savingsItemsByMonth = new Dictionary<string, IReadOnlyList<MonthlyStatusLineItem>>(StringComparer.Ordinal);

        foreach (var month in allMonths)
        {
            var key = YearMonthKey(month.Year, month.Month);
            var asOf = ResolveAsOf(month.Year, month.Month, today);
            // The day after the as-of date is passed as the bound to
            // AccountBalanceAggregate.ListAsync.
            var before = asOf.AddDays(1);

            var fundRows = await AccountBalanceAggregate.ListAsync(context, before, null, FundsExcludeTypes, cancellationToken);
            var savingsRows = await AccountBalanceAggregate.ListAsync(context, before, SavingsIncludeTypes, null, cancellationToken);

            var fundItems = await ToAccountItemsAsync(fundRows, orgCurrency, asOf, cancellationToken);
            var savingsItems = await ToAccountItemsAsync(savingsRows, orgCurrency, asOf, cancellationToken);

            // Each item value is already rounded during conversion; the sum is rounded again to
            // keep two decimals.
            fundsByMonth[key] = Round2(fundItems.Sum(item => item.Value));
            savingsByMonth[key] = Round2(savingsItems.Sum(item => item.Value));
            fundItemsByMonth[key] = fundItems;
            savingsItemsByMonth[key] = savingsItems;
        }

        var (portfolioByMonth, portfolioItemsByMonth) =
            await LoadPortfolioNavByMonthAsync(context, asOfDates, allMonths, today, orgCurrency, cancellationToken);

        var (loanByMonth, loanItemsByMonth) = await LoadLoansByMonthAsync(context, asOfDates, allMonths, today, cancellationToken);

        var points = new List<MonthlyStatusPoint>(months.Count);
        for (var i = 0; i < months.Count; i++)
        {
            var month = months[i];
            var key = YearMonthKey(month.Year, month.Month);
            var fundsTotal = fundsByMonth[key];
            var savingsTotal = savingsByMonth[key];
            // The loaders may lack a key, and GetValueOrDefault then yields zero.
            var portfolioTotal = portfolioByMonth.GetValueOrDefault(key);
            var loanPayable = loanByMonth.GetValueOrDefault(key);
            // Adds funds, savings and portfolio NAV; loan payable is not part of this sum.
            var liabilitiesTotal = Round2(fundsTotal + savingsTotal + portfolioTotal);

            // allMonths is months shifted by the baseline entry, so allMonths[i] is the month
            // before months[i]; for i = 0 it is the baseline.
            var previousKey = YearMonthKey(allMonths[i].Year, allMonths[i].Month);
            var prevFunds = fundsByMonth.GetValueOrDefault(previousKey);
            var prevSavings = savingsByMonth.GetValueOrDefault(previousKey);
            var prevPortfolio = portfolioByMonth.GetValueOrDefault(previousKey);
            var prevLoan = loanByMonth.GetValueOrDefault(previousKey);
            var prevLiabilities = Round2(prevFunds + prevSavings + prevPortfolio);

            points.Add(new MonthlyStatusPoint(
                month.Year,
                month.Month,
                key,
                ResolveAsOf(month.Year, month.Month, today),
                fundsTotal,
                savingsTotal,
                portfolioTotal,
                loanPayable,
                liabilitiesTotal,
                Delta(fundsTotal, prevFunds),
                Delta(savingsTotal, prevSavings),
                Delta(portfolioTotal, prevPortfolio),
                Delta(loanPayable, prevLoan),
                Delta(liabilitiesTotal, prevLiabilities),
                fundItemsByMonth[key],
                savingsItemsByMonth[key],
                portfolioItemsByMonth.GetValueOrDefault(key) ?? Array.Empty<MonthlyStatusLineItem>(),
                loanItemsByMonth.GetValueOrDefault(key) ?? Array.Empty<MonthlyStatusLineItem>()));
        }

        // points cannot be empty after the range checks, so points[^1], the latest month, is
        // always present.
        return new MonthlyStatusReport(today, points, points[^1], orgCurrency);
    }

    /// <summary>
    /// Returns, for every month key, the summed NAV of all portfolios and one line item per
    /// portfolio, with values converted at that month's as-of date.
    /// </summary>
    private async Task<(Dictionary<string, decimal> Totals, Dictionary<string, IReadOnlyList<MonthlyStatusLineItem>> Items)> LoadPortfolioNavByMonthAsync(
        BranotoDbContext context,
        List<DateOnly> asOfDates,
        List<(int Year, int Month)> allMonths,
        DateOnly today,
        string orgCurrency,
        CancellationToken cancellationToken)
    {
        // Every key is seeded with zero and an empty list, so callers find all months even when no
        // portfolios exist.
        var totals = allMonths.ToDictionary(
            m => YearMonthKey(m.Year, m.Month),
            _ => decimal.Zero,
            StringComparer.Ordinal);
        var items = allMonths.ToDictionary(
            m => YearMonthKey(m.Year, m.Month),
            _ => (IReadOnlyList<MonthlyStatusLineItem>)Array.Empty<MonthlyStatusLineItem>(),
            StringComparer.Ordinal);

        // The series is built once up to the latest as-of date and never past today.
        var seriesEnd = asOfDates.Max();
        if (seriesEnd > today)
        {
            seriesEnd = today;
        }

        // Ordering by name and then id fixes the order in which portfolios are processed.
        var portfolios = await context.InvestPortfolios
            .AsNoTracking()
            .OrderBy(p => p.Name)
            .ThenBy(p => p.Id)
            .ToListAsync(cancellationToken);

        if (portfolios.Count == 0)
        {
            return (totals, items);
        }

        const string rangeArg = "all";
        var perMonthItems = allMonths.ToDictionary(
            m => YearMonthKey(m.Year, m.Month),
            _ => new List<MonthlyStatusLineItem>(),
            StringComparer.Ordinal);

        foreach (var portfolio in portfolios)
        {
            // One full series per portfolio is loaded and then read for every month instead of
            // being queried month by month.
            var series = await PortfolioTimeseriesEngine.ForPortfolioAsync(
                context, portfolio, rangeArg, seriesEnd, cancellationToken);
            var type = InvestAccountTypes.Canonical(portfolio.AccountType);
            var typeLabel = PortfolioTypeLabel(type);
            var portfolioCurrency = NormalizeCurrency(portfolio.BaseCurrency);

            for (var i = 0; i < allMonths.Count; i++)
            {
                var key = YearMonthKey(allMonths[i].Year, allMonths[i].Month);
                var asOf = asOfDates[i];
                if (asOf > seriesEnd)
                {
                    asOf = seriesEnd;
                }

                // When no point exists at or before asOf, NAV, positions and cash all count as
                // zero.
                var point = PortfolioTimeseriesEngine.PointAsOf(series.Points, asOf);
                var nav = Round2(point?.Nav ?? decimal.Zero);
                var positions = Round2(point?.Positions ?? decimal.Zero);
                var cash = Round2(point?.Cash ?? decimal.Zero);

                // Each month converts at its own as-of date, so a portfolio in EUR uses different
                // rates across months.
                nav = await ConvertToOrgAsync(nav, portfolioCurrency, orgCurrency, asOf, cancellationToken);
                positions = await ConvertToOrgAsync(positions, portfolioCurrency, orgCurrency, asOf, cancellationToken);
                cash = await ConvertToOrgAsync(cash, portfolioCurrency, orgCurrency, asOf, cancellationToken);

                // Only NAV goes into the total; positions and cash are kept on the line item
                // alone.
                totals[key] = Round2(totals[key] + nav);
                perMonthItems[key].Add(new MonthlyStatusLineItem(
                    portfolio.Id,
                    portfolio.Name,
                    type,
                    typeLabel,
                    nav,
                    positions,
                    cash));
            }
        }

        foreach (var pair in perMonthItems)
        {
            // Items are sorted by converted value from highest to lowest, and ties by name
            // ignoring case.
            items[pair.Key] = pair.Value
                .OrderByDescending(item => item.Value)
                .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        return (totals, items);
    }

    /// <summary>
    /// Converts each balance row into the organization's currency and returns line items sorted by
    /// converted value from highest to lowest, then by name ignoring case; positions and cash stay
    /// null for accounts.
    /// </summary>
    private async Task<List<MonthlyStatusLineItem>> ToAccountItemsAsync(
        IReadOnlyList<AccountBalanceRow> rows,
        string orgCurrency,
        DateOnly asOf,
        CancellationToken cancellationToken)
    {
        var items = new List<(MonthlyStatusLineItem Item, decimal ConvertedValue)>(rows.Count);
        foreach (var row in rows)
        {
            var valueInOrg = await ConvertToOrgAsync(
                row.Balance,
                row.Currency,
                orgCurrency,
                asOf,
                cancellationToken);
            items.Add((new MonthlyStatusLineItem(
                row.Id,
                row.Name,
                row.Type,
                AccountTypeLabel(row.Type),
                valueInOrg,
                null,
                null), valueInOrg));
        }

        return items
            .OrderByDescending(x => x.ConvertedValue)
            .ThenBy(x => x.Item.Name, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.Item)
            .ToList();
    }

    /// <summary>
    /// Returns the amount rounded to two decimals in orgCurrency, calling the rates service only
    /// when the normalized source currency differs.
    /// </summary>
    private async Task<decimal> ConvertToOrgAsync(
        decimal amount,
        string fromCurrency,
        string orgCurrency,
        DateOnly asOf,
        CancellationToken cancellationToken)
    {
        var normalizedFrom = NormalizeCurrency(fromCurrency);
        if (normalizedFrom == orgCurrency)
        {
            return Round2(amount);
        }

        try
        {
            var converted = await _nbpRatesService.ConvertAmountAsync(
                amount,
                normalizedFrom,
                orgCurrency,
                asOf,
                cancellationToken);
            return Round2(converted.Amount);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // With a failing service, 100 USD is counted as 100 in the organization's currency.
            return Round2(amount);
        }
    }

    private string ResolveOrgCurrency()
    {
        // Without a current account context the organization's currency is PLN.
        var currency = _accountContext.Current?.BaseCurrency ?? "PLN";
        return NormalizeCurrency(currency);
    }

    private static string NormalizeCurrency(string? currency)
    {
        // Null becomes PLN and input is trimmed and uppercased, so " eur " gives "EUR", while
        // "EURO" fails the pattern and gives PLN.
        var normalized = (currency ?? "PLN").Trim().ToUpperInvariant();
        return CurrencyPattern.IsMatch(normalized) ? normalized : "PLN";
    }

    /// <summary>
    /// Matching ignores case; an unknown type is returned unchanged as its own label.
    /// </summary>
    private static string AccountTypeLabel(string type) => type.ToUpperInvariant() switch
    {
        "CASH" => "Gotówka",
        "BANK" => "Konto bankowe",
        "CARD" => "Konto karty",
        "SAVINGS" => "Konto oszczędnościowe",
        "LOAN" => "Kredyt lub pożyczka",
        "OTHER" => "Inne konto",
        _ => type,
    };

    private static string PortfolioTypeLabel(string type) => type.ToUpperInvariant() switch
    {
        "BROKER" => "Broker",
        "IKE" => "IKE",
        "IKZE" => "IKZE",
        "OIPE" => "OIPE",
        "PPK" => "PPK",
        "OFE" => "OFE",
        "OBLIGACJE" => "Obligacje",
        "CRYPTO" => "Krypto",
        _ => type,
    };

    /// <summary>
    /// Builds the change between two values: the rounded amount, a percent with one decimal and a
    /// direction word.
    /// </summary>
    private static MonthlyStatusMetricDelta Delta(decimal current, decimal previous)
    {
        var amount = Round2(current - previous);
        decimal? percent = null;
        if (previous != decimal.Zero)
        {
            // Dividing by the absolute previous value keeps the sign of the change: 200 to 150
            // gives -25.0, and -200 to -150 gives 25.0.
            percent = Math.Round(amount / Math.Abs(previous) * 100m, 1, MidpointRounding.AwayFromZero);
        }
        else if (current != decimal.Zero)
        {
            // From zero to a non-zero value the percent is shown as 100 or -100; when both are
            // zero it stays null and the direction is FLAT.
            percent = amount > decimal.Zero ? 100m : -100m;
        }

        var direction = amount > decimal.Zero ? "UP" : amount < decimal.Zero ? "DOWN" : "FLAT";
        return new MonthlyStatusMetricDelta(amount, percent, direction);
    }

    private static (int FromYear, int FromMonth, int ToYear, int ToMonth) NormalizeRange(MonthlyStatusQuery query)
    {
        ValidateMonth(query.FromYear, query.FromMonth, "from");
        ValidateMonth(query.ToYear, query.ToMonth, "to");

        // year*12+month is used only to compare which end is earlier.
        var from = query.FromYear * 12 + query.FromMonth;
        var to = query.ToYear * 12 + query.ToMonth;
        return from <= to
            ? (query.FromYear, query.FromMonth, query.ToYear, query.ToMonth)
            : (query.ToYear, query.ToMonth, query.FromYear, query.FromMonth);
    }

    private static void ValidateMonth(int year, int month, string field)
    {
        // Years outside 1990 to 2100 are rejected before any month math runs.
        if (year is < 1990 or > 2100)
        {
            throw new FinanceValidationException(field, "Nieprawidłowy rok.");
        }

        if (month is < 1 or > 12)
        {
            throw new FinanceValidationException(field, "Nieprawidłowy miesiąc.");
        }
    }

    private static IEnumerable<(int Year, int Month)> EnumerateMonths(int fromYear, int fromMonth, int toYear, int toMonth)
    {
        var year = fromYear;
        var month = fromMonth;
        // The end month is inclusive, so 2024-01..2024-03 yields three months.
        while (year < toYear || (year == toYear && month <= toMonth))
        {
            yield return (year, month);
            (year, month) = AddMonths(year, month, 1);
        }
    }

    private static (int Year, int Month) AddMonths(int year, int month, int delta)
    {
        // With month made zero-based the arithmetic works across years: 2024-01 with delta -1
        // gives total 24287, which is year 2023 and month 12.
        var total = year * 12 + (month - 1) + delta;
        return (total / 12, total % 12 + 1);
    }

    /// <summary>
    /// Past months resolve to their last day, e.g. 2024-02 gives 2024-02-29; the current month and
    /// any later month resolve to today.
    /// </summary>
    private static DateOnly ResolveAsOf(int year, int month, DateOnly today)
    {
        if (year == today.Year && month == today.Month)
        {
            return today;
        }

        if (year > today.Year || (year == today.Year && month > today.Month))
        {
            return today;
        }

        var lastDay = DateTime.DaysInMonth(year, month);
        return new DateOnly(year, month, lastDay);
    }

    /// <summary>
    /// Zero-padded keys such as "2024-03" are used with ordinal comparison in every dictionary
    /// above.
    /// </summary>
    private static string YearMonthKey(int year, int month) => $"{year:D4}-{month:D2}";

    /// <summary>
    /// Midpoints round away from zero, so 2.345 gives 2.35 and -2.345 gives -2.35.
    /// </summary>
    private static decimal Round2(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Takes the account id from the context when the scope has none, and throws if neither
    /// supplies one.
    /// </summary>
    private void EnsureScope()
    {
        if (!_accountScope.CurrentAccountId.HasValue && _accountContext.Current is not null)
        {
            _accountScope.SetCurrent(_accountContext.Current.AccountId);
        }

        if (!_accountScope.CurrentAccountId.HasValue)
        {
            throw new InvalidOperationException("Brak wybranego konta organizacyjnego.");
        }
    }

}
