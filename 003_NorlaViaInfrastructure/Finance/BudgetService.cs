/*
 * Builds the monthly budget view and saves, deletes and copies monthly budget rows for the current
 * organization account. For each child category, the month view combines three values: the stored
 * Budget amount, a projection from IBudgetRuleService, and actual income or expense converted to
 * one base currency by TransactionFxConverter. It then adds a year-to-date expense
 * plan-versus-actual summary. The write methods first require edit rights, then use a fresh
 * DbContext per call and save once at the end.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Finance;

/// <summary>EF Core implementation of <see cref="IBudgetService"/>.</summary>
public sealed class BudgetService : IBudgetService
{
    /// <summary>
    /// Every method creates and disposes its own context from this factory, so no tracked entities
    /// are shared between calls.
    /// </summary>
    private readonly IDbContextFactory<BranotoDbContext> _dbContextFactory;
    private readonly IBudgetRuleService _ruleService;
    private readonly IAccountScope _accountScope;
    private readonly TimeProvider _timeProvider;
    private readonly IAuthorizationService _authorization;
    /// <summary>
    /// Supplies the base currency and the currency-converted sums; the month view and the year
    /// summary both rely on it.
    /// </summary>
    private readonly TransactionFxConverter _fxConverter;

    /// <summary>Create a budget service using a shared EF factory.</summary>
    public BudgetService(
        IDbContextFactory<BranotoDbContext> dbContextFactory,
        IBudgetRuleService ruleService,
        IAccountScope accountScope,
        TimeProvider timeProvider,
        IAuthorizationService authorization,
        TransactionFxConverter fxConverter)
    {
        _dbContextFactory = dbContextFactory;
        _ruleService = ruleService;
        _accountScope = accountScope;
        _timeProvider = timeProvider;
        _authorization = authorization;
        _fxConverter = fxConverter;
    }

    /// <inheritdoc />
    public async Task<BudgetMonthView> GetMonthViewAsync(int year, int month, CancellationToken cancellationToken = default)
    {
        // Only the month view checks the account scope up front; it throws before any query runs
        // when no account is selected.
        EnsureScope();
        // Out-of-range months are clamped, so month 0 reads January and month 13 reads December.
        month = ClampMonth(month);
        var (from, to) = MonthRange(year, month);

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        var categories = await context.FinancialCategories.AsNoTracking()
            .Where(category => category.IsActive)
            .OrderBy(category => category.Kind)
            .ThenBy(category => category.SortOrder)
            .ThenBy(category => category.Name)
            .ToListAsync(cancellationToken);

        // Keyed by CategoryId; if two budget rows for the same category exist in the month,
        // ToDictionaryAsync throws instead of picking one.
        var budgets = await context.Budgets.AsNoTracking()
            .Where(budget => budget.Year == year && budget.Month == month)
            .ToDictionaryAsync(budget => budget.CategoryId, cancellationToken);

        var projected = await _ruleService.ProjectedForMonthAsync(year, month, cancellationToken);

        var rows = new List<BudgetMonthRow>();
        var totalIncomePlan = 0m;
        var totalIncomeFact = 0m;
        var totalExpensePlan = 0m;
        var totalExpenseFact = 0m;

        IReadOnlyDictionary<int, decimal> totals;
        Dictionary<int, List<CurrencyAmount>> converted;

        // Only typed INCOME or EXPENSE rows that have a category count toward the per-category
        // facts. The range is half-open, from the 1st of the month up to but excluding the 1st of
        // the next month.
        var transactions = context.FinancialTransactions.AsNoTracking()
            .Where(txn => (txn.Type == "INCOME" || txn.Type == "EXPENSE")
                          && txn.CategoryId != null
                          && txn.TransactionDate >= from
                          && txn.TransactionDate < to)
            .Select(txn => new FxAmountRow<int>(txn.CategoryId!.Value, txn.Currency, txn.TransactionDate, txn.Amount));
        var txns = await transactions.ToListAsync(cancellationToken);
        var baseCurrency = _fxConverter.BaseCurrency();
        // Totals holds the per-category sums in the base currency and feeds the fact column. The
        // UsedFallbackRate flag from this call is reported in the result.
        var fx = await _fxConverter.SumAsync(txns, baseCurrency, cancellationToken);
        totals = fx.Totals;
        // Builds, per category, the unconverted sum for each original currency, rounded and
        // ordered by currency code. It is shown beside the converted fact.
        converted = txns.GroupBy(row => row.Key)
            .ToDictionary(
                group => group.Key,
                group => group.GroupBy(row => TransactionFxConverter.NormalizeCurrency(row.Currency))
                    .Select(byCurrency => new CurrencyAmount(byCurrency.Key, Round2(byCurrency.Sum(row => row.Amount))))
                    .OrderBy(item => item.Currency, StringComparer.Ordinal)
                    .ToList());

        foreach (var category in categories)
        {
            // Top-level categories act only as group headers: they get no row and add nothing to
            // the totals.
            if (category.ParentId is null)
            {
                continue;
            }

            var kind = category.Kind.ToUpperInvariant();
            // A category with no stored budget plans 0, but it can still carry a rule projection
            // and actual transactions.
            var planned = budgets.TryGetValue(category.Id, out var budget) ? budget.Amount : 0m;
            var projection = projected.GetValueOrDefault(category.Id);
            var planEffective = planned + projection;
            var fact = totals.GetValueOrDefault(category.Id);
            // A positive variance is favourable in both directions. Income planned 1000 and
            // received 1200 gives +200. Expense planned 500 and spent 620 gives 500 - 620 = -120.
            var variance = kind == "INCOME" ? fact - planEffective : planEffective - fact;

            rows.Add(new BudgetMonthRow(
                category.Id,
                category.Name,
                category.ParentId.Value,
                kind,
                Round2(planned),
                Round2(projection),
                Round2(planEffective),
                Round2(fact),
                Round2(variance),
                budget?.Id,
                budget?.PaymentDate,
                converted.TryGetValue(category.Id, out var conv) && conv.Any(item => item.Currency != baseCurrency)
                    ? conv
                    : null));

            // Any kind other than INCOME, not just EXPENSE, is added to the expense totals.
            if (kind == "INCOME")
            {
                totalIncomePlan += planEffective;
                totalIncomeFact += fact;
            }
            else
            {
                totalExpensePlan += planEffective;
                totalExpenseFact += fact;
            }
        }

        // Reuses the open context. Its fallback flag is OR-ed with the month's flag, so the view
        // reports a fallback rate if either sum needed one.
        var yearPlan = await YearPlanSummaryAsync(context, year, month, baseCurrency, cancellationToken);
        return new BudgetMonthView(
            year,
            month,
            rows,
            new BudgetMonthTotals(
                Round2(totalIncomePlan),
                Round2(totalIncomeFact),
                Round2(totalExpensePlan),
                Round2(totalExpenseFact)),
            yearPlan.Plan,
            baseCurrency,
            fx.UsedFallbackRate | yearPlan.UsedFallbackRate);
    }

    /// <inheritdoc />
    public async Task SaveAsync(BudgetDraft draft, CancellationToken cancellationToken = default)
    {
        var editor = _authorization.RequireEdit();
        var userId = editor.User.Id;
        var orgId = _accountScope.CurrentAccountId!.Value;
        var year = draft.Year;
        var month = draft.Month;
        // Unlike the month view, an invalid month here is not clamped: it is replaced by the
        // current local month from the time provider.
        if (month is < 1 or > 12)
        {
            month = _timeProvider.GetLocalNow().Month;
        }

        if (draft.CategoryId <= 0)
        {
            throw new FinanceValidationException("category_id", "Wymagana kategoria.");
        }

        // The currency is trimmed and upper-cased, and defaults when missing. For example " usd "
        // becomes "USD", while "EURO" or "" falls back to "PLN".
        var currency = (draft.Currency ?? "PLN").Trim().ToUpperInvariant();
        if (currency.Length != 3)
        {
            currency = "PLN";
        }

        var now = DateTime.UtcNow;

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // The category must exist, but it is not required to be active or a child category.
        var categoryExists = await context.FinancialCategories
            .AnyAsync(category => category.Id == draft.CategoryId, cancellationToken);
        if (!categoryExists)
        {
            throw new FinanceValidationException("category_id", "Nie znaleziono kategorii.");
        }

        // A positive Id means an explicit edit. It may move the row to another year, month or
        // category, and it overwrites PaymentDate even when the draft's is null.
        if (draft.Id.HasValue && draft.Id.Value > 0)
        {
            var entity = await context.Budgets.FirstOrDefaultAsync(budget => budget.Id == draft.Id!.Value, cancellationToken);
            if (entity is null)
            {
                throw new FinanceValidationException("id", "Nie znaleziono budżetu.");
            }

            entity.Year = year;
            entity.Month = month;
            entity.CategoryId = draft.CategoryId;
            entity.Amount = draft.Amount;
            entity.PaymentDate = draft.PaymentDate;
            entity.Currency = currency;
            entity.UpdatedAt = now;
        }
        else
        {
            // Without an Id the save is an upsert on (year, month, category), so repeated saves
            // update one row instead of adding duplicates.
            var entity = await context.Budgets.FirstOrDefaultAsync(
                budget => budget.Year == year && budget.Month == month && budget.CategoryId == draft.CategoryId,
                cancellationToken);

            if (entity is not null)
            {
                entity.Amount = draft.Amount;
                entity.Currency = currency;
                // On the upsert path a null draft PaymentDate keeps the stored date rather than
                // clearing it.
                if (draft.PaymentDate is not null)
                {
                    entity.PaymentDate = draft.PaymentDate;
                }

                entity.UpdatedAt = now;
            }
            else
            {
                context.Budgets.Add(new Budget
                {
                    UserId = userId,
                    OrganizationAccountId = orgId,
                    Year = year,
                    Month = month,
                    CategoryId = draft.CategoryId,
                    Amount = draft.Amount,
                    PaymentDate = draft.PaymentDate,
                    Currency = currency,
                    CreatedAt = now,
                    UpdatedAt = now
                });
            }
        }

        await context.SaveChangesAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task DeleteAsync(long id, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // An unknown id is ignored silently, with no exception and no save.
        var entity = await context.Budgets.FirstOrDefaultAsync(budget => budget.Id == id, cancellationToken);
        if (entity is not null)
        {
            context.Budgets.Remove(entity);
            await context.SaveChangesAsync(cancellationToken);
        }
    }

    /// <inheritdoc />
    public async Task<int> CopyJanuaryToRestAsync(int year, CancellationToken cancellationToken = default)
    {
        var editor = _authorization.RequireEdit();
        var userId = editor.User.Id;
        var orgId = _accountScope.CurrentAccountId!.Value;
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // These January rows are tracked but only read. Each one serves as the template for months
        // 2 to 12 of the same year.
        var january = await context.Budgets
            .Where(budget => budget.Year == year && budget.Month == 1)
            .ToListAsync(cancellationToken);

        var copied = 0;
        var now = DateTime.UtcNow;
        foreach (var row in january)
        {
            for (var monthIndex = 2; monthIndex <= 12; monthIndex++)
            {
                // Each lookup queries the database, so it finds rows that existed before this
                // call, not rows added earlier in the loop.
                var existing = await context.Budgets.FirstOrDefaultAsync(
                    budget => budget.Year == year && budget.Month == monthIndex && budget.CategoryId == row.CategoryId,
                    cancellationToken);

                if (existing is not null)
                {
                    existing.Amount = row.Amount;
                    existing.Currency = row.Currency;
                    existing.PaymentDate = row.PaymentDate;
                    // Overwritten rows are reassigned to the editor performing the copy.
                    existing.UserId = userId;
                    existing.UpdatedAt = now;
                }
                else
                {
                    context.Budgets.Add(new Budget
                    {
                        UserId = userId,
                        OrganizationAccountId = orgId,
                        Year = year,
                        Month = monthIndex,
                        CategoryId = row.CategoryId,
                        Amount = row.Amount,
                        Currency = row.Currency,
                        PaymentDate = row.PaymentDate,
                        CreatedAt = now,
                        UpdatedAt = now
                    });
                }

                // Counts both updates and inserts. Three January rows give 3 × 11 = 33, and an
                // empty January returns 0.
                copied++;
            }
        }

        // All copies are written in a single SaveChanges, so a failure leaves months 2 to 12
        // unchanged.
        await context.SaveChangesAsync(cancellationToken);
        return copied;
    }

    private async Task<(BudgetYearPlan Plan, bool UsedFallbackRate)> YearPlanSummaryAsync(
        BranotoDbContext context,
        int year,
        int currentMonth,
        string baseCurrency,
        CancellationToken cancellationToken)
    {
        // The plan covers months 1 through the viewed month, with expense categories matched
        // case-insensitively. Budget amounts are summed as stored, with no currency conversion and
        // no rule projections.
        var budgetRows = await context.Budgets.AsNoTracking()
            .Join(
                context.FinancialCategories.AsNoTracking(),
                budget => budget.CategoryId,
                category => category.Id,
                (budget, category) => new { budget, category })
            .Where(item => item.budget.Year == year && item.budget.Month <= currentMonth)
            .Select(item => new { Amount = item.budget.Amount, Kind = item.category.Kind })
            .ToListAsync(cancellationToken);

        var expensePlan = budgetRows
            .Where(row => string.Equals(row.Kind, "EXPENSE", StringComparison.OrdinalIgnoreCase))
            .Sum(row => row.Amount);

        var from = new DateOnly(year, 1, 1);
        // The end bound is exclusive. Month 3 gives 1 January to 1 April of the same year, and
        // month 12 rolls over to 1 January of the next year.
        var to = currentMonth == 12
            ? new DateOnly(year + 1, 1, 1)
            : new DateOnly(year, currentMonth + 1, 1);

        // Unlike the month view, actual expenses here include transactions without a category.
        // Every row uses key 0 because only the grand Total is read.
        var expenseTransactionsRows = await context.FinancialTransactions.AsNoTracking()
            .Where(txn => txn.Type == "EXPENSE" && txn.TransactionDate >= from && txn.TransactionDate < to)
            .Select(txn => new FxAmountRow<int>(0, txn.Currency, txn.TransactionDate, txn.Amount))
            .ToListAsync(cancellationToken);
        var fx = await _fxConverter.SumAsync(expenseTransactionsRows, baseCurrency, cancellationToken);
        var expenseActual = fx.Total;

        return (
            new BudgetYearPlan(
                Round2(expensePlan),
                Round2(expenseActual),
                Round2(expensePlan - expenseActual)),
            fx.UsedFallbackRate);
    }

    private static (DateOnly From, DateOnly To) MonthRange(int year, int month)
    {
        month = ClampMonth(month);
        var from = new DateOnly(year, month, 1);
        // AddMonths(1) rolls December into January of the following year, which gives the
        // exclusive end of the month.
        return (from, from.AddMonths(1));
    }

    private static int ClampMonth(int month) => month < 1 ? 1 : month > 12 ? 12 : month;

    /// <summary>
    /// Midpoints round away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Round2(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    private void EnsureScope()
    {
        if (_accountScope.CurrentAccountId is null)
        {
            throw new InvalidOperationException("Brak wybranego konta organizacyjnego.");
        }
    }
}
