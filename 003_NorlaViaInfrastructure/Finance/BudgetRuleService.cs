/*
 * Validates, stores and lists budget rules, and turns the active ones into per-category amounts
 * for a chosen month. Each public call opens its own database context from the factory, so calls
 * share no tracked entities. SaveAsync sends a draft through ValidateAsync, which normalizes text
 * fields and resolves a 12-bit months mask (bit 0 is January), and then Apply copies the result
 * onto a new or loaded entity. ListAsync joins rules to categories and maps them to list items.
 * ProjectedForMonthAsync reuses that list, filtered to active rules, and RuleMonthValue to sum a
 * month's amounts per category id.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Finance;

public sealed class BudgetRuleService : IBudgetRuleService
{
    private readonly IDbContextFactory<BranotoDbContext> dbContextFactory;
    private readonly IAccountScope accountScope;
    private readonly IAuthorizationService authorization;

    public BudgetRuleService(
        IDbContextFactory<BranotoDbContext> dbContextFactory,
        IAccountScope accountScope,
        IAuthorizationService authorization)
    {
        this.dbContextFactory = dbContextFactory;
        this.accountScope = accountScope;
        this.authorization = authorization;
    }

    public async Task<IReadOnlyList<BudgetRuleListItem>> ListAsync(
        bool activeOnly = false,
        CancellationToken cancellationToken = default)
    {
        // Throws before any database work when the scope has no current account, and
        // ProjectedForMonthAsync inherits this check through its call here.
        EnsureScope();
        await using BranotoDbContext context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // An inner join, so a rule whose category id matches no category row is left out of the
        // result.
        var query = from rule in context.BudgetRules.AsNoTracking()
                    join category in context.FinancialCategories.AsNoTracking()
                        on rule.CategoryId equals category.Id
                    select new { rule, category };
        if (activeOnly)
        {
            query = query.Where(row => row.rule.IsActive);
        }

        // Groups by category kind, puts active rules ahead of inactive ones (descending on a bool
        // puts true first), then sorts by category name.
        var rows = await query
            .OrderBy(row => row.category.Kind)
            .ThenByDescending(row => row.rule.IsActive)
            .ThenBy(row => row.category.Name)
            .ToListAsync(cancellationToken);
        return rows.Select(row => Map(row.rule, row.category.Name)).ToList();
    }

    public async Task<BudgetRuleListItem> SaveAsync(BudgetRuleDraft draft, CancellationToken cancellationToken = default)
    {
        // The editor's user id is written only onto new rules, and an updated rule keeps its
        // stored UserId.
        AuthorizedEditor editor = authorization.RequireEdit();
        int userId = editor.User.Id;
        await using BranotoDbContext context = await dbContextFactory.CreateDbContextAsync(cancellationToken);

        // Validation runs before any entity is loaded or created, so a rejected draft changes
        // nothing.
        ValidatedRule validated = await ValidateAsync(context, draft, cancellationToken);
        DateTime now = DateTime.UtcNow;
        BudgetRule entity;
        // A null, zero or negative Id creates a new rule.
        if (draft.Id is > 0)
        {
            // Throws a FinanceValidationException keyed "id" when the rule is not found, so the
            // FirstAsync that follows should find it; the entity is tracked, so the changes from
            // Apply are written by SaveChangesAsync.
            await AssertBelongsAsync(context, draft.Id.Value, cancellationToken);
            entity = await context.BudgetRules.FirstAsync(rule => rule.Id == draft.Id.Value, cancellationToken);
            Apply(entity, validated);
            entity.UpdatedAt = now;
        }
        else
        {
            // CreatedAt is set only here, and the fields in this initializer are set again by
            // Apply.
            entity = new BudgetRule
            {
                UserId = userId,
                Kind = validated.Kind,
                Currency = validated.Currency,
                Frequency = validated.Frequency,
                Distribution = validated.Distribution,
                CreatedAt = now,
                UpdatedAt = now,
            };
            Apply(entity, validated);
            context.BudgetRules.Add(entity);
        }

        await context.SaveChangesAsync(cancellationToken);
        string categoryName = await context.FinancialCategories
            .Where(category => category.Id == entity.CategoryId)
            .Select(category => category.Name)
            .FirstAsync(cancellationToken);
        return Map(entity, categoryName);
    }

    public async Task DeleteAsync(long id, CancellationToken cancellationToken = default)
    {
        authorization.RequireEdit();
        await using BranotoDbContext context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        await AssertBelongsAsync(context, id, cancellationToken);
        BudgetRule entity = await context.BudgetRules.FirstAsync(rule => rule.Id == id, cancellationToken);
        context.BudgetRules.Remove(entity);
        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyDictionary<int, decimal>> ProjectedForMonthAsync(
        int year,
        int month,
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<BudgetRuleListItem> active = await ListAsync(activeOnly: true, cancellationToken);
        var result = new Dictionary<int, decimal>();
        foreach (BudgetRuleListItem rule in active)
        {
            // Year bounds are inclusive and a null year leaves that side open: a rule from 2024 to
            // 2025 counts for 2024 and 2025 and is skipped for 2023.
            if (rule.StartYear is > 0 && year < rule.StartYear.Value)
            {
                continue;
            }

            if (rule.EndYear is > 0 && year > rule.EndYear.Value)
            {
                continue;
            }

            decimal monthValue = RuleMonthValue(rule.MonthsMask, rule.Distribution, rule.Amount, month);
            // Rules that share a category are summed, and GetValueOrDefault starts the first one
            // from 0.
            result[rule.CategoryId] = result.GetValueOrDefault(rule.CategoryId) + monthValue;
        }

        return result;
    }

    /// <summary>
    /// Month is 1–12 and picks bit month−1, so March checks 1 &lt;&lt; 2 = 4. SPREAD12 ignores the
    /// mask: 1200 gives 100 in every month. EQUAL splits the amount over the scheduled months: mask
    /// 585 (January, April, July, October) and 1200 give 300 in those months and 0 in the rest. Any
    /// other mode gives the full amount in each scheduled month.
    /// </summary>
    public decimal RuleMonthValue(int monthsMask, string distribution, decimal amount, int month)
    {
        // A null distribution counts as FULL.
        string mode = (distribution ?? "FULL").Trim().ToUpperInvariant();
        int bit = 1 << month - 1;
        if (mode == "SPREAD12")
        {
            return amount / 12m;
        }

        bool inSchedule = (monthsMask & bit) != 0;
        if (!inSchedule)
        {
            return 0m;
        }

        if (mode == "EQUAL")
        {
            int count = BitCount12(monthsMask);
            // The zero check keeps an empty mask from dividing by zero.
            return count <= 0 ? 0m : amount / count;
        }

        return amount;
    }

    private static async Task AssertBelongsAsync(BranotoDbContext context, long ruleId, CancellationToken cancellationToken)
    {
        // A rule counts as found only when its id exists and its category id matches a category
        // row.
        bool exists = await (from rule in context.BudgetRules
                             join category in context.FinancialCategories on rule.CategoryId equals category.Id
                             where rule.Id == ruleId
                             select rule.Id)
            .AnyAsync(cancellationToken);
        if (!exists)
        {
            throw new FinanceValidationException("id", "Nie znaleziono reguły budżetowej.");
        }
    }

    private static async Task<ValidatedRule> ValidateAsync(
        BranotoDbContext context,
        BudgetRuleDraft draft,
        CancellationToken cancellationToken)
    {
        // A missing category is rejected under the "category_id" key.
        FinancialCategory category = await context.FinancialCategories
            .FirstOrDefaultAsync(row => row.Id == draft.CategoryId, cancellationToken)
            ?? throw new FinanceValidationException("category_id", "Nie znaleziono kategorii.");

        // Falls back to the category's own kind when the draft gives none or gives one not listed
        // in CategoryKinds.All.
        string kind = (draft.Kind ?? category.Kind).Trim().ToUpperInvariant();
        if (!CategoryKinds.All.Contains(kind, StringComparer.Ordinal))
        {
            kind = category.Kind.ToUpperInvariant();
        }

        decimal amount = draft.Amount;
        if (amount < 0m)
        {
            throw new FinanceValidationException("amount", "Kwota nie może być ujemna.");
        }

        // An unknown frequency silently becomes MONTHLY and an unknown distribution becomes FULL;
        // neither raises an error.
        string frequency = (draft.Frequency ?? "MONTHLY").Trim().ToUpperInvariant();
        if (!BudgetFrequencies.All.Contains(frequency, StringComparer.Ordinal))
        {
            frequency = "MONTHLY";
        }

        string distribution = (draft.Distribution ?? "FULL").Trim().ToUpperInvariant();
        if (!BudgetDistributions.All.Contains(distribution, StringComparer.Ordinal))
        {
            distribution = "FULL";
        }

        // A mask with no January–December bit, such as an explicit 0x1000 that masks to 0, is
        // rejected.
        int mask = ResolveMonthsMask(draft, frequency);
        if (mask <= 0)
        {
            throw new FinanceValidationException("months_mask", "Wybierz co najmniej jeden miesiąc.");
        }

        // A payment day of null or 0 means no day, and any other value outside 1–31 throws.
        int? paymentDay = NormalizePaymentDay(draft.PaymentDay);
        // Years outside 2000–2100 quietly become null, i.e. open-ended. The order check runs only
        // when both years remain.
        int? startYear = NullableYear(draft.StartYear);
        int? endYear = NullableYear(draft.EndYear);
        if (startYear.HasValue && endYear.HasValue && endYear < startYear)
        {
            throw new FinanceValidationException("end_year", "Rok końcowy nie może być wcześniejszy niż początkowy.");
        }

        // Null or any trimmed value that is not exactly three characters falls back to PLN.
        string currency = (draft.Currency ?? "PLN").Trim().ToUpperInvariant();
        if (currency.Length != 3)
        {
            currency = "PLN";
        }

        // The note is trimmed and cut to 255 characters, and an empty result is stored as null.
        string? note = draft.Note?.Trim();
        if (note?.Length > 255)
        {
            note = note[..255];
        }

        return new ValidatedRule(
            draft.CategoryId,
            kind,
            amount,
            currency,
            frequency,
            mask,
            distribution,
            paymentDay,
            startYear,
            endYear,
            string.IsNullOrEmpty(note) ? null : note,
            draft.IsActive);
    }

    /// <summary>
    /// An explicit mask wins over the frequency and is cut to the low 12 bits. The start month is
    /// clamped to 1–12 and defaults to January.
    /// </summary>
    private static int ResolveMonthsMask(BudgetRuleDraft draft, string frequency)
    {
        if (draft.MonthsMask.HasValue)
        {
            return draft.MonthsMask.Value & 0xFFF;
        }

        if (frequency == "MONTHLY")
        {
            return 0xFFF;
        }

        int start = Math.Max(1, Math.Min(12, draft.StartMonth ?? 1));
        // Takes four months three apart, wrapping past December: start 2 gives February, May,
        // August and November (mask 1170), and start 11 gives November, February, May and August.
        if (frequency == "QUARTERLY")
        {
            int mask = 0;
            int m = start;
            for (int i = 0; i < 4; i++)
            {
                mask |= 1 << ((m - 1) % 12);
                m += 3;
            }

            return mask & 0xFFF;
        }

        if (frequency == "YEARLY")
        {
            // Yearly sets one bit for the start month, so June gives 32.
            return (1 << (start - 1)) & 0xFFF;
        }

        // Any other frequency is scheduled in all twelve months.
        return 0xFFF;
    }

    private static int? NormalizePaymentDay(int? value)
    {
        if (!value.HasValue || value.Value == 0)
        {
            return null;
        }

        if (value < 1 || value > 31)
        {
            throw new FinanceValidationException("payment_day", "Dzień płatności musi mieścić się w zakresie 1–31.");
        }

        return value;
    }

    private static int? NullableYear(int? value)
    {
        if (!value.HasValue)
        {
            return null;
        }

        return value is < 2000 or > 2100 ? null : value;
    }

    /// <summary>
    /// Counts only the January–December bits, so higher bits never change an EQUAL split.
    /// </summary>
    private static int BitCount12(int mask)
    {
        var count = 0;
        for (var bit = 0; bit < 12; bit++)
        {
            if ((mask & (1 << bit)) != 0)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Copies every validated field and leaves UserId, CreatedAt and UpdatedAt to the caller.
    /// </summary>
    private static void Apply(BudgetRule entity, ValidatedRule validated)
    {
        entity.CategoryId = validated.CategoryId;
        entity.Kind = validated.Kind;
        entity.Amount = validated.Amount;
        entity.Currency = validated.Currency;
        entity.Frequency = validated.Frequency;
        entity.MonthsMask = validated.MonthsMask;
        entity.Distribution = validated.Distribution;
        entity.PaymentDay = validated.PaymentDay;
        entity.StartYear = validated.StartYear;
        entity.EndYear = validated.EndYear;
        entity.Note = validated.Note;
        entity.IsActive = validated.IsActive;
    }

    /// <summary>
    /// Kind is upper-cased on the way out, and the other strings are returned as stored.
    /// </summary>
    private static BudgetRuleListItem Map(BudgetRule rule, string categoryName) => new(
        rule.Id,
        rule.CategoryId,
        categoryName,
        rule.Kind.ToUpperInvariant(),
        rule.Amount,
        rule.Currency,
        rule.Frequency,
        rule.MonthsMask,
        rule.Distribution,
        rule.PaymentDay,
        rule.StartYear,
        rule.EndYear,
        rule.Note,
        rule.IsActive);

    private void EnsureScope()
    {
        if (accountScope.CurrentAccountId is null)
        {
            throw new InvalidOperationException("Brak wybranego konta organizacyjnego.");
        }
    }

    /// <summary>
    /// Carries normalized draft values from ValidateAsync to Apply so the entity is only touched
    /// after all checks pass.
    /// </summary>
    private sealed record ValidatedRule(
        int CategoryId,
        string Kind,
        decimal Amount,
        string Currency,
        string Frequency,
        int MonthsMask,
        string Distribution,
        int? PaymentDay,
        int? StartYear,
        int? EndYear,
        string? Note,
        bool IsActive);
}
