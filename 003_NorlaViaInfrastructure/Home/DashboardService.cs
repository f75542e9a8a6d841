/*
 * Builds one dashboard snapshot for the current account by combining results from injected
 * services with read-only queries on the finance database. BuildAsync first settles the account
 * context and scope, then reads the allowed modules and fills each row (planner count, finance
 * figures and lists, overview) only for modules that are allowed. Every block catches its own
 * exceptions and falls back to zeros or empty lists, so one failing source still yields a
 * snapshot. Upcoming payments come from dated budgets plus budget rules expanded day by day,
 * deduplicated by category and day, then filtered against transactions already recorded in the
 * same month. Every date is taken from the TimeProvider's local time.
 */
using System.Collections.Generic;
using System.Globalization;

using Microsoft.EntityFrameworkCore;

using NorlaVia.Application.Finance;
using NorlaVia.Application.Home;
using NorlaVia.Application.Invest;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Finance;
using NorlaVia.Infrastructure.Persistence;

using NorlaVia.Application.Assets;

namespace NorlaVia.Infrastructure.Home;

/// <summary>
/// Composes the three-row dashboard from existing services and the finance
/// database. Data the module exposes through a service (net worth, balances,
/// subscription nav) is reused instead of recomputed; planner and finance read
/// models the module does not expose publicly are queried here from the same
/// tables, without any duplication of the mutable planner state (each module
/// sees its own live rows).
/// </summary>
public sealed class DashboardService : IDashboardService
{
    private readonly IDbContextFactory<BranotoDbContext> dbContextFactory;
    private readonly ITransactionService transactionService;
    private readonly IAccountsStatusService accountsStatusService;
    private readonly IPermissionService permissionService;
    /// <summary>
    /// Read and, when empty, resolved at the start of BuildAsync; its Current supplies the account
    /// id for the scope and the fallback base currency.
    /// </summary>
    private readonly IAccountContext accountContext;
    private readonly IAccountScope accountScope;
    private readonly IAssetService assetService;
    private readonly IInvestService investService;
    private readonly IFinanceAnalysisService financeAnalysisService;
    private readonly TimeProvider timeProvider;
    /// <summary>
    /// Converts mixed-currency amount rows into the dashboard currency and sums them per row key;
    /// used for the month totals and the fixed-cost total.
    /// </summary>
    private readonly TransactionFxConverter fxConverter;
    public DashboardService(
        IDbContextFactory<BranotoDbContext> dbContextFactory,
        ITransactionService transactionService,
        IAccountsStatusService accountsStatusService,
        IPermissionService permissionService,
        IAccountContext accountContext,
        IAccountScope accountScope,
        IAssetService assetService,
        IInvestService investService,
        IFinanceAnalysisService financeAnalysisService,
        TimeProvider timeProvider,
        TransactionFxConverter fxConverter)
    {
        this.dbContextFactory = dbContextFactory;
        this.transactionService = transactionService;
        this.accountsStatusService = accountsStatusService;
        this.permissionService = permissionService;
        this.accountContext = accountContext;
        this.accountScope = accountScope;
        this.assetService = assetService;
        this.investService = investService;
        this.financeAnalysisService = financeAnalysisService;
        this.timeProvider = timeProvider;
        this.fxConverter = fxConverter;
    }

    /// <summary>
    /// Returns a snapshot even when every source fails: the flags come from the permission check,
    /// and the data fields keep their zero or empty defaults. Only the permission call and context
    /// resolution are outside a guard.
    /// </summary>
    public async Task<DashboardSnapshot> BuildAsync(CancellationToken cancellationToken = default)
    {
        // Orchestrates the three dashboard rows with each block wrapped in its own
        // defensive guard; restructuring into smaller private methods would scatter
        // the guarded data assembly and obscure the module-by-module access matrix.
        if (accountContext.Current is null)
        {
            // Resolution runs only when no account is loaded. It can still leave Current null, so
            // the next line checks again rather than assuming success.
            await accountContext.ResolveAsync(cancellationToken).ConfigureAwait(false);
        }
        if (accountContext.Current is not null)
        {
            // The scope is set before any module read below, so it is in place for every query and
            // service call that follows. Without an account, the scope is left as it was.
            accountScope.SetCurrent(accountContext.Current.AccountId);
        }
        var now = timeProvider.GetLocalNow();
        var year = now.Year;
        var month = now.Month;
        // Uses the local wall-clock date, so "today" follows the provider's local offset and not
        // UTC; the planner count and the month period both depend on it.
        var today = DateOnly.FromDateTime(now.DateTime);
        // Day-month-year with two-digit parts, formatted with the invariant culture so the
        // separators never change with the thread culture.
        var todayLabel = today.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        // Used only when no finance snapshot supplies an organisation currency; the finance block
        // may overwrite it.
        var baseCurrency = accountContext.Current?.BaseCurrency ?? "PLN";

        // Module keys are compared exactly as written here, including "planer". The four flags are
        // also copied into the snapshot.
        var allowed = await permissionService.GetAllowedModulesAsync(cancellationToken).ConfigureAwait(false);
        var hasFinance = allowed.Contains("finance");
        var hasInvest = allowed.Contains("invest");
        var hasAssets = allowed.Contains("assets");
        var hasPlanner = allowed.Contains("planer");

        // -- Planner (own read model over the planner tables) ----------------
        var pendingTasks = 0;

        if (hasPlanner)
        {
            try
            {
                await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);

                // Counts only tasks that are still open and due exactly today; tasks overdue from
                // earlier days or without a due date are not counted.
                pendingTasks = await context.PlannerTasks
                    .AsNoTracking()
                    .CountAsync(task => task.CompletedAt == null && task.DueDate == today, cancellationToken);
            }
            catch
            {
                // Any exception from the query, a cancellation included, is swallowed and the
                // count is reported as zero.
                pendingTasks = 0;
            }
        }

        // -- Finance: balances, KPIs, recent transactions, upcoming --
        DashboardFinanceStats? stats = null;
        // These defaults are what the snapshot carries when finance is not allowed or fails before
        // they are assigned.
        IReadOnlyList<DashboardAccountBalance> accounts = Array.Empty<DashboardAccountBalance>();
        IReadOnlyList<DashboardRecentTransaction> recent = Array.Empty<DashboardRecentTransaction>();
        IReadOnlyList<DashboardUpcomingPayment> upcoming = Array.Empty<DashboardUpcomingPayment>();
        decimal availableCash = 0m;

        if (hasFinance)
        {
            try
            {
                // Liquid cash is defined exclusively by the balances of the
                // accounts listed in "Account statuses → Your accounts"; the
                // organisation currency of that snapshot becomes the dashboard
                // currency when it is set.
                var status = await accountsStatusService.GetSnapshotAsync(cancellationToken);
                // A blank organisation currency keeps the account currency. Otherwise it replaces
                // it for everything after this line: the FX sums below and the currency returned
                // in the snapshot.
                baseCurrency = string.IsNullOrWhiteSpace(status.OrgCurrency)
                    ? baseCurrency
                    : status.OrgCurrency;
                // The same value feeds the finance stats and the cash pool of the net worth in
                // BuildOverviewAsync; it stays zero if the status call throws.
                availableCash = status.PfTotalOrg;
                accounts = status.PfAccounts
                    .Select(row => new DashboardAccountBalance(row.Id, row.Name, row.Currency, row.BalanceOrg))
                    .ToList();

                // One guarded context owns the aggregate and both recurring finance
                // reads, because every query disposes its instance on completion.
                await using (var context = await dbContextFactory.CreateDbContextAsync(cancellationToken))
                {
                    // Half-open month range: from the first of this month up to, but not
                    // including, the first of the next. AddMonths carries December into January of
                    // the next year.
                    var periodStart = new DateOnly(year, month, 1);
                    var periodEnd = periodStart.AddMonths(1);
                    // Only INCOME and EXPENSE rows are kept; each row is keyed by its type so the
                    // converter can total the two kinds separately.
                    var monthRows = await context.FinancialTransactions
                        .AsNoTracking()
                        .Where(txn => txn.TransactionDate >= periodStart
                            && txn.TransactionDate < periodEnd
                            && (txn.Type == "INCOME" || txn.Type == "EXPENSE"))
                        .Select(txn => new FxAmountRow<string>(txn.Type, txn.Currency, txn.TransactionDate, txn.Amount))
                        .ToListAsync(cancellationToken);
                    // Totals are read back by the same type keys used as row keys above.
                    var monthTotals = await fxConverter.SumAsync(monthRows, baseCurrency, cancellationToken);
                    var incomeMonth = monthTotals["INCOME"];
                    var expenseMonth = monthTotals["EXPENSE"];
                    // Fixed costs are this month's expenses whose category is marked as a fixed
                    // monthly cost. Every row gets the constant key 0 because only the overall
                    // Total is read.
                    var categoryRows = await (from txn in context.FinancialTransactions.AsNoTracking()
                                              where txn.Type == "EXPENSE"
                                                    && txn.CategoryId != null
                                                    && txn.TransactionDate >= periodStart
                                                    && txn.TransactionDate < periodEnd
                                              join category in context.FinancialCategories.AsNoTracking()
                                                  on txn.CategoryId equals category.Id
                                              where category.IsFixedMonthlyCost
                                              select new FxAmountRow<int>(
                                                  0,
                                                  txn.Currency,
                                                  txn.TransactionDate,
                                                  txn.Amount))
                        .ToListAsync(cancellationToken);
                    var fixedCosts = (await fxConverter.SumAsync(categoryRows, baseCurrency, cancellationToken)).Total;

                    // Net is income minus expense, converted to the same currency; for example
                    // 8000 income and 5500 expense give 2500.
                    stats = new DashboardFinanceStats(
                        availableCash,
                        incomeMonth,
                        expenseMonth,
                        incomeMonth - expenseMonth,
                        fixedCosts);
                    // Asks for the first page of ten over the whole date range with no other
                    // filters, then keeps at most eight. The order of those items is whatever
                    // ListAsync returns.
                    var recentResult = await transactionService.ListAsync(
                        new TransactionListFilters(DateOnly.MinValue, DateOnly.MaxValue, null, null, null, null, null, null, null, null, false, 1, 10),
                        cancellationToken);

                    recent = recentResult.Items
                        .Take(8)
                        .Select(item => new DashboardRecentTransaction(
                            item.Id, item.TransactionDate, item.Type, item.Amount,
                            item.Currency, item.Payee, item.Description, item.AccountName, item.CategoryName))
                        .ToList();
                    // Reuses the context opened above instead of opening another one.
                    upcoming = await BuildUpcomingPaymentsAsync(context, cancellationToken);
                }
            }
            catch
            {
                // Keep whatever finance data was assembled before the failure.
                stats ??= new DashboardFinanceStats(0m, 0m, 0m, 0m, 0m);
            }
        }

        // -- Overview: net worth composition, performance, structure, cashflow --
        var overview = await BuildOverviewAsync(availableCash, hasFinance, hasInvest, hasAssets, cancellationToken);

        // month is 1 to 12 here, so it indexes PolishMonths directly.
        return new DashboardSnapshot(
            baseCurrency,
            year,
            month,
            $"{PolishMonths[month]} {year}",
            hasFinance,
            hasInvest,
            hasAssets,
            hasPlanner,
            todayLabel,
            pendingTasks,
            stats,
            overview,
            accounts,
            recent,
            upcoming);
    }

    /// <summary>
    /// Index 0 is an empty placeholder so that month numbers 1 to 12 map straight onto the names.
    /// </summary>
    private static readonly string[] PolishMonths =
    {
        "", "Styczeń", "Luty", "Marzec", "Kwiecień", "Maj", "Czerwiec",
        "Lipiec", "Sierpień", "Wrzesień", "Październik", "Listopad", "Grudzień",
    };

    /// <summary>
    /// Net worth is the sum of the owner's value pools: cash, the investment
    /// NAV, real estate and other active physical assets. Cash assets are
    /// skipped so cash is added exactly once, and portfolio or investment
    /// entries are omitted because the investment position is already counted.
    /// Performance is the Net Worth change over the history series;
    /// structure is the share of each value pool.
    /// </summary>
    private async Task<DashboardOverview> BuildOverviewAsync(
        decimal cash, bool hasFinance, bool hasInvest, bool hasAssets,
        CancellationToken cancellationToken)
    {
        decimal investNav = 0m;
        if (hasInvest)
        {
            // Only the total NAV is taken from the investment overview; any failure counts
            // investments as zero.
            try { investNav = (await investService.GetOverviewAsync(cancellationToken)).Summary.TotalNav; }
            catch { investNav = 0m; }
        }

        decimal realEstate = 0m, otherPhysical = 0m;
        if (hasAssets)
        {
            // If the asset schema is not ready, both pools stay zero without throwing. If the loop
            // fails partway, the catch resets both pools, so partial sums are never reported.
            try
            {
                if (await assetService.IsSchemaReadyAsync(cancellationToken))
                {
                    foreach (var item in (await assetService.GetOverviewAsync(cancellationToken)).Items)
                    {
                        if (!item.IsActive || string.Equals(item.AssetType, "CASH", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // For example, an active REAL_ESTATE item worth 300000 adds to realEstate,
                        // and an active VEHICLE item worth 40000 adds to otherPhysical unless its
                        // kind is portfolio.
                        if (string.Equals(item.AssetType, "REAL_ESTATE", StringComparison.OrdinalIgnoreCase))
                        {
                            realEstate += item.NetValue;
                        }
                        else if (!string.Equals(item.Kind, "portfolio", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(item.AssetType, "INVESTMENTS", StringComparison.OrdinalIgnoreCase))
                        {
                            otherPhysical += item.NetValue;
                        }
                    }
                }
            }
            catch { realEstate = 0m; otherPhysical = 0m; }
        }

        // Rounds to two decimals with halves going away from zero (1234.565 becomes 1234.57)
        // instead of the default banker's rounding.
        var netWorth = Math.Round(cash + investNav + realEstate + otherPhysical, 2, MidpointRounding.AwayFromZero);

        // The history trajectory gives context; the Performance card and the
        // period badge are Net Worth only.
        IReadOnlyList<DashboardComponentChange> changeBreakdown = Array.Empty<DashboardComponentChange>();
        DashboardHistorySeries history;
        try
        {
            if (hasFinance)
            {
                // History is built only with finance access; without it the series is a single
                // point for the current year and month holding today's net worth.
                var built = await BuildNetWorthHistoryAsync(
                    netWorth, hasInvest, hasAssets, cancellationToken);
                history = built.History;
                // The breakdown compares the start of the history with the current value of each
                // pool, plus the bond figure returned by the history builder.
                changeBreakdown = NetWorthHistoryBuilder.ComposeBreakdown(
                    built.Start, cash, investNav, realEstate, otherPhysical, built.LastBonds);
            }
            else
            {
                history = new DashboardHistorySeries(
                    new[] { DateOnly.FromDateTime(timeProvider.GetLocalNow().DateTime).ToString("yyyy-MM", CultureInfo.InvariantCulture) },
                    new[] { netWorth });
            }
        }
        catch
        {
            // Same single-point fallback as without finance. The breakdown is cleared as well,
            // because the history may have been built before the breakdown call threw.
            history = new DashboardHistorySeries(
                new[] { DateOnly.FromDateTime(timeProvider.GetLocalNow().DateTime).ToString("yyyy-MM", CultureInfo.InvariantCulture) },
                new[] { netWorth });
            changeBreakdown = Array.Empty<DashboardComponentChange>();
        }

        decimal? changePercent = null;
        // Needs at least two points. Example: first 200000, last 210000 gives 5.00. Dividing by
        // the absolute first value keeps the sign equal to the direction of change even when the
        // start is negative; a start of about zero leaves the percentage null.
        if (history.Values.Count >= 2)
        {
            var first = history.Values[0];
            var last = history.Values[^1];
            if (Math.Abs(first) > 0.0001m)
            {
                changePercent = Math.Round((last - first) / Math.Abs(first) * 100m, 2, MidpointRounding.AwayFromZero);
            }
        }

        // Structure splits real estate, investments and cash over their combined
        // total; other physical assets are not part of this split.
        var denominator = Math.Max(cash + investNav + realEstate, 0.0001m);
        // Example: real estate 300000, investments 100000 and cash 100000 give 60.0, 20.0 and
        // 20.0. When all three are zero, the 0.0001 floor on the denominator avoids a division by
        // zero and every share is 0.
        var structure = new List<DashboardStructureSegment>
        {
            new("real_estate", "Nieruchomości",
                Math.Round(realEstate, 2, MidpointRounding.AwayFromZero),
                Math.Round(realEstate / denominator * 100m, 1, MidpointRounding.AwayFromZero)),
            new("investments", "Inwestycje",
                Math.Round(investNav, 2, MidpointRounding.AwayFromZero),
                Math.Round(investNav / denominator * 100m, 1, MidpointRounding.AwayFromZero)),
            new("cash", "Gotówka",
                Math.Round(cash, 2, MidpointRounding.AwayFromZero),
                Math.Round(cash / denominator * 100m, 1, MidpointRounding.AwayFromZero)),
        };

        // Income and expenses for the cashflow card, over the standard six-month and
        // twelve-month windows. The transaction analysis itself stays transactional,
        // so the totals match the Analysis module exactly.
        IReadOnlyList<DashboardCashflowPoint> months = Array.Empty<DashboardCashflowPoint>();
        IReadOnlyList<DashboardCashflowPoint> year = Array.Empty<DashboardCashflowPoint>();
        if (hasFinance)
        {
            try
            {
                // Both windows are read before either list is assigned, so a failure in either one
                // leaves both lists empty.
                var monthTrend = await financeAnalysisService.GetTrendsAsync(6, cancellationToken);
                var yearTrend = await financeAnalysisService.GetTrendsAsync(12, cancellationToken);
                months = monthTrend
                    .Select(point => new DashboardCashflowPoint(point.Label, point.Income, point.Expense, point.Net))
                    .ToList();
                year = yearTrend
                    .Select(point => new DashboardCashflowPoint(point.Label, point.Income, point.Expense, point.Net))
                    .ToList();
            }
            catch
            {
                months = Array.Empty<DashboardCashflowPoint>();
                year = Array.Empty<DashboardCashflowPoint>();
            }
        }

        return new DashboardOverview(
            netWorth,
            changePercent,
            history,
            structure,
            months,
            year,
            changeBreakdown);
    }

    /// <summary>
    /// Opens its own context, separate from the finance block's, and recomputes today from the time
    /// provider.
    /// </summary>
    private async Task<NetWorthHistoryResult> BuildNetWorthHistoryAsync(
        decimal currentNetWorth, bool includeInvest, bool includeAssets,
        CancellationToken cancellationToken)
    {
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var today = DateOnly.FromDateTime(timeProvider.GetLocalNow().DateTime);
        return await NetWorthHistoryBuilder.BuildAsync(
            context, today, currentNetWorth, includeInvest, includeAssets, cancellationToken);
    }

    /// <summary>
    /// Runs on the caller's context and returns at most twenty entries. The window covers thirteen
    /// days inclusive: five days back, today and seven ahead.
    /// </summary>
    private async Task<IReadOnlyList<DashboardUpcomingPayment>> BuildUpcomingPaymentsAsync(
        BranotoDbContext context,
        CancellationToken cancellationToken)
    {
        // A fixed five-day backward window and the next seven days. Budget rules
        // synthesize entries the same way the transactions urgency grid does
        // (category kind, active rule with a non-zero amount within its month
        // and year range).
        var tenantNow = timeProvider.GetLocalNow();
        var today = DateOnly.FromDateTime(tenantNow.DateTime);
        var windowStart = today.AddDays(-5);
        var windowEnd = today.AddDays(7);
        var tomorrow = today.AddDays(1);
        var items = new List<DashboardUpcomingPayment>();
        // Keyed by category name and day with ordinal comparison. Budgets always add their
        // entries; this set only stops rule entries that repeat a category and day already
        // present.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // The inner join drops budgets whose category has no matching row, and the ordering fixes
        // which entries come first.
        var materialized = await context.Budgets
            .AsNoTracking()
            .Where(budget => budget.PaymentDate != null
                             && budget.PaymentDate >= windowStart
                             && budget.PaymentDate <= windowEnd)
            .Join(context.FinancialCategories.AsNoTracking(),
                budget => budget.CategoryId,
                category => category.Id,
                (budget, category) => new
                {
                    budget.Id,
                    budget.PaymentDate,
                    budget.Amount,
                    budget.Currency,
                    CategoryName = category.Name,
                    CategoryKind = category.Kind,
                    budget.CategoryId,
                    budget.Year,
                    budget.Month,
                })
            .OrderBy(row => row.PaymentDate)
            .ThenBy(row => row.CategoryName)
            .ToListAsync(cancellationToken);

        foreach (var row in materialized)
        {
            // The null-forgiving access is valid because the query keeps only budgets with a
            // payment date.
            var day = row.PaymentDate!.Value;
            var key = $"{row.CategoryName}|{day:yyyy-MM-dd}";
            seen.Add(key);
            // The key combines the budget id and the day, so each entry is unique among budget
            // entries.
            items.Add(MapPayment(
                $"budget-{row.Id}-{day:yyyy-MM-dd}",
                "budget",
                day,
                row.Amount,
                row.Currency,
                row.CategoryName,
                NormalizePaymentKind(row.CategoryKind),
                today,
                tomorrow));
        }

        // Only active rules with a payment day and a positive amount are loaded; rules are then
        // matched in memory against each day of the window.
        var rules = await context.BudgetRules
            .AsNoTracking()
            .Where(rule => rule.IsActive && rule.PaymentDay != null && rule.Amount > 0)
            .Join(context.FinancialCategories.AsNoTracking(),
                rule => rule.CategoryId,
                category => category.Id,
                (rule, category) => new
                {
                    rule.Id,
                    rule.CategoryId,
                    rule.Amount,
                    rule.Currency,
                    rule.Kind,
                    rule.PaymentDay,
                    rule.MonthsMask,
                    rule.StartYear,
                    rule.EndYear,
                    CategoryName = category.Name,
                    CategoryKind = category.Kind,
                })
            .ToListAsync(cancellationToken);

        // Every day of the window is tested against every rule, so a rule yields at most one entry
        // per matching day.
        for (var day = windowStart; day <= windowEnd; day = day.AddDays(1))
        {
            foreach (var rule in rules)
            {
                if (rule.StartYear is not null && day.Year < rule.StartYear) continue;
                if (rule.EndYear is not null && day.Year > rule.EndYear) continue;
                // Bit 0 is January; for a March day the bit is 1 << 2 = 4. A mask of 4095 allows
                // every month.
                var monthBit = 1 << (day.Month - 1);
                if ((rule.MonthsMask & monthBit) == 0) continue;
                // A payment day is clamped to 1 through 31 and then to the month's length. For
                // example, day 31 in a 28-day February becomes 28, so the rule still fires on the
                // last day.
                var payDay = Math.Min(Math.Clamp(rule.PaymentDay!.Value, 1, 31), DateTime.DaysInMonth(day.Year, day.Month));
                if (day.Day != payDay) continue;
                var key = $"{rule.CategoryName}|{day:yyyy-MM-dd}";
                // Skipped when a budget or an earlier rule already produced this category on this
                // day.
                if (!seen.Add(key)) continue;
                items.Add(MapPayment(
                    $"budget_rule-{rule.Id}-{day:yyyy-MM-dd}",
                    "budget_rule",
                    day,
                    rule.Amount,
                    rule.Currency,
                    rule.CategoryName,
                    NormalizePaymentKind(string.IsNullOrWhiteSpace(rule.Kind) ? rule.CategoryKind : rule.Kind),
                    today,
                    tomorrow));
            }
        }

        // Occurrences whose period was already realized drop out of the widget,
        // exactly as on the transactions' Upcoming tab.
        items = await ExcludeRealizedPaymentsAsync(context, items, cancellationToken);

        // Sorted by date, then by category name ignoring case, and capped at twenty after the
        // realized occurrences are removed.
        return items
            .OrderBy(item => item.PaymentDate)
            .ThenBy(item => item.CategoryName, StringComparer.OrdinalIgnoreCase)
            .Take(20)
            .ToList();
    }

    private static async Task<List<DashboardUpcomingPayment>> ExcludeRealizedPaymentsAsync(
        BranotoDbContext context,
        List<DashboardUpcomingPayment> items,
        CancellationToken cancellationToken)
    {
        // An empty list needs no lookup and is returned unchanged.
        if (items.Count == 0)
        {
            return items;
        }
        // Names are deduplicated ignoring case before they are sent to the database as a filter
        // list.
        var categoryNames = items.Select(item => item.CategoryName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var categories = await context.FinancialCategories
            .AsNoTracking()
            .Where(category => categoryNames.Contains(category.Name))
            .Select(category => new { category.Id, category.Name })
            .ToListAsync(cancellationToken);
        // When several categories share a name apart from case, the first one returned supplies
        // the id used for every item with that name.
        var nameToId = categories
            .GroupBy(category => category.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Id, StringComparer.OrdinalIgnoreCase);
        var categoryIds = nameToId.Values.Distinct().ToList();
        // If no category name matched, nothing can be marked realized and every item is kept.
        if (categoryIds.Count == 0)
        {
            return items;
        }
        // The transaction range spans whole months: from the first of the earliest item's month to
        // the first of the month after the latest. A window crossing a month boundary therefore
        // reads two full months.
        var minStart = items.Min(item => new DateOnly(item.PaymentDate.Year, item.PaymentDate.Month, 1));
        var maxEnd = items.Max(item => new DateOnly(item.PaymentDate.Year, item.PaymentDate.Month, 1)).AddMonths(1);
        var transactions = await context.FinancialTransactions
            .AsNoTracking()
            .Where(txn => (txn.Type == "EXPENSE" || txn.Type == "INCOME")
                          && txn.CategoryId != null
                          && categoryIds.Contains(txn.CategoryId!.Value)
                          && txn.TransactionDate >= minStart && txn.TransactionDate < maxEnd)
            .Select(txn => new { txn.Type, txn.CategoryId, txn.TransactionDate })
            .ToListAsync(cancellationToken);
        var realized = new HashSet<string>(StringComparer.Ordinal);
        foreach (var txn in transactions)
        {
            // A realized key is type, category id and year-month, so any transaction of that type
            // in that category and month marks the whole month as paid, whatever its amount or
            // day.
            realized.Add($"{txn.Type}|{txn.CategoryId}|{txn.TransactionDate.Year:D4}-{txn.TransactionDate.Month:D2}");
        }
        return items.Where(item =>
        {
            // Items whose category name found no id are kept, because they cannot be matched to
            // any transaction.
            if (!nameToId.TryGetValue(item.CategoryName, out var categoryId))
            {
                return true;
            }
            // item.Kind has already been normalized to INCOME or EXPENSE, the same values used in
            // the transaction filter, so the keys can match.
            var key = $"{item.Kind}|{categoryId}|{item.PaymentDate.Year:D4}-{item.PaymentDate.Month:D2}";
            return !realized.Contains(key);
        }).ToList();
    }

    private static string NormalizePaymentKind(string? kind)
    {
        // Only a case-insensitive INCOME maps to INCOME; null, blank or any other value becomes
        // EXPENSE.
        return string.Equals(kind, "INCOME", StringComparison.OrdinalIgnoreCase) ? "INCOME" : "EXPENSE";
    }

    private static DashboardUpcomingPayment MapPayment(
        string key, string type, DateOnly paymentDate, decimal amount, string currency,
        string categoryName, string kind, DateOnly today, DateOnly tomorrow)
    {
        // The checks run in order, so today and tomorrow win over the date comparison. An entry
        // three days back gets "overdue" with daysUntil -3; one four days ahead gets "days" with
        // daysUntil 4.
        var due = "days";
        if (paymentDate == today)
        {
            due = "today";
        }
        else if (paymentDate == tomorrow)
        {
            due = "tomorrow";
        }
        else if (paymentDate < today)
        {
            due = "overdue";
        }
        var daysUntil = paymentDate.DayNumber - today.DayNumber;
        return new DashboardUpcomingPayment(key, type, paymentDate, amount, currency, categoryName, kind, due, daysUntil);
    }
}
