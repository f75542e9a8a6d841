/*
 * Manages an organization's financial accounts: listing, fetching, saving and deleting them
 * through a fresh database context per call, each call first running
 * PfAccountsSchema.EnsureIsDefaultColumnAsync. Every returned account goes through MapAsync, which
 * fetches its balance from the balance service and, when its currency differs from the
 * organization's base currency, converts that balance with the rates service. SaveAsync runs input
 * through Validate and Apply, and when the saved account is default it clears the flag on all
 * others in the same save. Reads require a selected organization account; writes require edit
 * rights from the authorization service.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using NorlaVia.Application.Finance;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Finance;

public sealed class FinancialAccountService : IFinancialAccountService
{
    /// <summary>
    /// Matches exactly three uppercase ASCII letters; NormalizeCurrency upper-cases its input
    /// before testing, so lowercase codes still pass.
    /// </summary>
    private static readonly Regex CurrencyPattern = new("^[A-Z]{3}$", RegexOptions.Compiled);

    private readonly IDbContextFactory<BranotoDbContext> _dbContextFactory;
    private readonly IAccountBalanceService _balanceService;
    private readonly INbpRatesService _nbpRatesService;
    private readonly IAccountScope _accountScope;
    private readonly IAccountContext _accountContext;
    private readonly TimeProvider _timeProvider;
    private readonly IAuthorizationService _authorization;

    public FinancialAccountService(
        IDbContextFactory<BranotoDbContext> dbContextFactory,
        IAccountBalanceService balanceService,
        INbpRatesService nbpRatesService,
        IAccountScope accountScope,
        IAccountContext accountContext,
        TimeProvider timeProvider,
        IAuthorizationService authorization)
    {
        _dbContextFactory = dbContextFactory;
        _balanceService = balanceService;
        _nbpRatesService = nbpRatesService;
        _accountScope = accountScope;
        _accountContext = accountContext;
        _timeProvider = timeProvider;
        _authorization = authorization;
    }

    /// <summary>
    /// Sorts the default account first, then active before inactive, then by ascending Id. Accounts
    /// are mapped one at a time, so each one triggers its own balance lookup and possibly a rate
    /// conversion.
    /// </summary>
    public async Task<IReadOnlyList<FinancialAccountListItem>> ListAsync(CancellationToken cancellationToken = default)
    {
        EnsureScope();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        await PfAccountsSchema.EnsureIsDefaultColumnAsync(context, cancellationToken);
        // The organization's base currency falls back to PLN when no current context or base
        // currency is set.
        var orgCurrency = NormalizeCurrency(_accountContext.Current?.BaseCurrency ?? "PLN");
        var accounts = await context.FinancialAccounts
            .OrderByDescending(account => account.IsDefault)
            .ThenByDescending(account => account.IsActive)
            .ThenBy(account => account.Id)
            .ToListAsync(cancellationToken);

        var result = new List<FinancialAccountListItem>(accounts.Count);
        foreach (var account in accounts)
        {
            result.Add(await MapAsync(account, orgCurrency, cancellationToken));
        }

        return result;
    }

    /// <summary>
    /// Returns null rather than throwing when no account has the given id.
    /// </summary>
    public async Task<FinancialAccountListItem?> GetAsync(int id, CancellationToken cancellationToken = default)
    {
        EnsureScope();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        await PfAccountsSchema.EnsureIsDefaultColumnAsync(context, cancellationToken);
        var account = await context.FinancialAccounts.FirstOrDefaultAsync(row => row.Id == id, cancellationToken);
        if (account is null)
        {
            return null;
        }

        var orgCurrency = NormalizeCurrency(_accountContext.Current?.BaseCurrency ?? "PLN");
        return await MapAsync(account, orgCurrency, cancellationToken);
    }

    /// <summary>
    /// Creates an account when draft.Id is null, zero or negative, and updates the matching row
    /// when it is positive. An unknown positive id raises a validation error on the "id" field.
    /// </summary>
    public async Task<FinancialAccountListItem> SaveAsync(FinancialAccountDraft draft, CancellationToken cancellationToken = default)
    {
        var editor = _authorization.RequireEdit();
        var userId = editor.User.Id;
        var orgId = _accountScope.CurrentAccountId!.Value;
        var validated = Validate(draft);
        var now = DateTime.UtcNow;

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        await PfAccountsSchema.EnsureIsDefaultColumnAsync(context, cancellationToken);

        FinancialAccount entity;
        if (draft.Id is > 0)
        {
            var existing = await context.FinancialAccounts.FirstOrDefaultAsync(row => row.Id == draft.Id.Value, cancellationToken);
            entity = existing ?? throw new FinanceValidationException("id", "Nie znaleziono konta.");
            Apply(entity, validated);
            entity.UpdatedAt = now;
        }
        else
        {
            // Name, Type and Currency are set here and again by Apply. UserId,
            // OrganizationAccountId and CreatedAt are set only on creation, so later updates keep
            // the original owner and creation time.
            entity = new FinancialAccount
            {
                Name = validated.Name,
                Type = validated.Type,
                Currency = validated.Currency,
                UserId = userId,
                OrganizationAccountId = orgId,
                CreatedAt = now,
                UpdatedAt = now
            };
            Apply(entity, validated);
            context.FinancialAccounts.Add(entity);
        }

        // Clearing other defaults before SaveChangesAsync puts the new default and the cleared
        // flags into a single save.
        if (entity.IsDefault)
        {
            await ClearOtherDefaultsAsync(context, entity, cancellationToken);
        }

        await context.SaveChangesAsync(cancellationToken);
        var orgCurrency = NormalizeCurrency(_accountContext.Current?.BaseCurrency ?? "PLN");
        return await MapAsync(entity, orgCurrency, cancellationToken);
    }

    /// <summary>
    /// Refuses deletion while any transaction uses the account as source or destination, or any
    /// category names it as its default account. Linked cards are removed along with the account.
    /// </summary>
    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        await PfAccountsSchema.EnsureIsDefaultColumnAsync(context, cancellationToken);

        var existing = await context.FinancialAccounts.FirstOrDefaultAsync(row => row.Id == id, cancellationToken);
        var entity = existing ?? throw new FinanceValidationException("id", "Nie znaleziono konta.");

        if (await context.FinancialTransactions.AnyAsync(
                txn => txn.FinancialAccountId == id || txn.DestinationFinancialAccountId == id,
                cancellationToken))
        {
            throw new FinanceValidationException("id", "Konto jest używane w transakcjach.");
        }

        if (await context.FinancialCategories.AnyAsync(category => category.DefaultFinancialAccountId == id, cancellationToken))
        {
            throw new FinanceValidationException("id", "Konto jest ustawione jako domyślne w kategoriach.");
        }

        var cards = await context.AccountCards.Where(card => card.FinancialAccountId == id).ToListAsync(cancellationToken);
        context.AccountCards.RemoveRange(cards);
        context.FinancialAccounts.Remove(entity);

        try
        {
            await context.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException)
        {
            throw new FinanceValidationException("id", "Nie można usunąć konta — jest używane w innych danych.");
        }
    }

    /// <summary>
    /// Builds the list item shown to callers. The balance comes from the balance service, not from
    /// OpeningBalance.
    /// </summary>
    private async Task<FinancialAccountListItem> MapAsync(FinancialAccount account, string orgCurrency, CancellationToken cancellationToken)
    {
        var balance = await _balanceService.GetBalanceAsync(account.Id, cancellationToken);
        var currency = NormalizeCurrency(account.Currency);
        var creditLimit = Math.Max(0m, account.CreditLimit ?? 0m);
        // When a positive credit limit is set, it is used. Otherwise a positive opening balance
        // stands in for the limit. For example, limit null and opening 500 gives 500, limit 1000
        // gives 1000, and limit null with opening -200 gives 0.
        var effectiveCreditLimit = creditLimit > 0m ? creditLimit : Math.Max(0m, account.OpeningBalance);

        var convertedBalance = balance;
        string? fxEffectiveDate = null;
        // For same-currency accounts the balance is left unconverted, and today's local date is
        // reported as the effective date.
        if (currency == orgCurrency)
        {
            fxEffectiveDate = DateOnly.FromDateTime(_timeProvider.GetLocalNow().DateTime)
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        else
        {
            try
            {
                // Asks for the rate one day before today's local date, as given by the injected
                // TimeProvider.
                var rateDate = DateOnly.FromDateTime(_timeProvider.GetLocalNow().DateTime).AddDays(-1);
                var converted = await _nbpRatesService.ConvertAmountAsync(balance, currency, orgCurrency, rateDate, cancellationToken);
                convertedBalance = converted.Amount;
                fxEffectiveDate = converted.EffectiveDate;
            }
            catch (Exception)
            {
                convertedBalance = balance;
            }
        }

        return new FinancialAccountListItem(
            account.Id,
            account.Name,
            account.Type.ToUpperInvariant(),
            currency,
            account.OpeningBalance,
            creditLimit,
            effectiveCreditLimit,
            balance,
            convertedBalance,
            orgCurrency,
            fxEffectiveDate,
            account.IsActive,
            account.IncludeInCashflow,
            account.IsDefault,
            account.BankAccountNumber,
            account.BankUrl,
            account.LoginSecuritySms,
            account.LoginSecurityApp,
            account.Note);
    }

    /// <summary>
    /// Returns normalized values or throws FinanceValidationException naming the bad field. Only an
    /// empty name or one longer than 80 characters is rejected; every other field is coerced.
    /// </summary>
    private static ValidatedAccount Validate(FinancialAccountDraft draft)
    {
        var name = draft.Name?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(name))
        {
            throw new FinanceValidationException("name", "Wymagana nazwa.");
        }

        if (name.Length > 80)
        {
            throw new FinanceValidationException("name", "Nazwa może mieć maks. 80 znaków.");
        }

        // An unknown or missing type becomes OTHER instead of failing. For example, " card "
        // becomes "CARD" and is kept only if FinancialAccountTypes.All contains it.
        var type = (draft.Type ?? "OTHER").Trim().ToUpperInvariant();
        if (!FinancialAccountTypes.All.Contains(type, StringComparer.Ordinal))
        {
            type = "OTHER";
        }

        var currency = NormalizeCurrency(draft.Currency);
        // An inactive account can never be default: IsDefault true with IsActive false yields
        // false.
        var isDefault = draft.IsDefault && draft.IsActive;

        return new ValidatedAccount(
            name,
            type,
            currency,
            Truncate(draft.BankAccountNumber, 34) ?? string.Empty,
            Truncate(draft.BankUrl, 255) ?? string.Empty,
            draft.LoginSecuritySms,
            draft.LoginSecurityApp,
            draft.OpeningBalance,
            Math.Max(0m, draft.CreditLimit),
            draft.IsActive,
            draft.IncludeInCashflow,
            isDefault,
            Truncate(draft.Note, 255) ?? string.Empty);
    }

    /// <summary>
    /// Copies every validated field onto the entity but leaves Id, ownership and timestamps alone,
    /// so SaveAsync sets UpdatedAt itself.
    /// </summary>
    private static void Apply(FinancialAccount entity, ValidatedAccount validated)
    {
        entity.Name = validated.Name;
        entity.Type = validated.Type;
        entity.Currency = validated.Currency;
        entity.BankAccountNumber = validated.BankAccountNumber;
        entity.BankUrl = validated.BankUrl;
        entity.LoginSecuritySms = validated.LoginSecuritySms;
        entity.LoginSecurityApp = validated.LoginSecurityApp;
        entity.OpeningBalance = validated.OpeningBalance;
        entity.CreditLimit = validated.CreditLimit;
        entity.IsActive = validated.IsActive;
        entity.IncludeInCashflow = validated.IncludeInCashflow;
        entity.IsDefault = validated.IsDefault;
        entity.Note = validated.Note;
    }

    /// <summary>
    /// Queries all default accounts other than the given one and sets IsDefault false on each. A
    /// new entity's Id is still 0 before saving, so in that case every existing default is cleared.
    /// The changes are saved by the caller.
    /// </summary>
    private static async Task ClearOtherDefaultsAsync(BranotoDbContext context, FinancialAccount entity, CancellationToken cancellationToken)
    {
        var others = await context.FinancialAccounts
            .Where(account => account.IsDefault && account.Id != entity.Id)
            .ToListAsync(cancellationToken);
        foreach (var other in others)
        {
            other.IsDefault = false;
            // Gives the cleared accounts the same UpdatedAt timestamp as the saved entity.
            other.UpdatedAt = entity.UpdatedAt;
        }
    }

    /// <summary>
    /// Maps null, blank or malformed codes to PLN. For example, " eur " becomes "EUR", while "EURO"
    /// or "E1R" become "PLN".
    /// </summary>
    private static string NormalizeCurrency(string? currency)
    {
        var normalized = (currency ?? "PLN").Trim().ToUpperInvariant();
        return CurrencyPattern.IsMatch(normalized) ? normalized : "PLN";
    }

    /// <summary>
    /// Returns null or empty input unchanged; otherwise trims first, then cuts to maxLength. For
    /// example, "  abc  " with a limit of 2 gives "ab".
    /// </summary>
    private static string? Truncate(string? value, int maxLength)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        var trimmed = value.Trim();
        return trimmed.Length > maxLength ? trimmed.Substring(0, maxLength) : trimmed;
    }

    /// <summary>
    /// Guards the read paths: ListAsync and GetAsync throw InvalidOperationException when no
    /// organization account is selected.
    /// </summary>
    private void EnsureScope()
    {
        if (!_accountScope.CurrentAccountId.HasValue)
        {
            throw new InvalidOperationException("Brak wybranego konta organizacyjnego.");
        }
    }

    /// <summary>
    /// Holds the output of Validate, so Apply and the create path read only normalized values.
    /// </summary>
    private sealed record ValidatedAccount(
        string Name,
        string Type,
        string Currency,
        string BankAccountNumber,
        string BankUrl,
        bool LoginSecuritySms,
        bool LoginSecurityApp,
        decimal OpeningBalance,
        decimal CreditLimit,
        bool IsActive,
        bool IncludeInCashflow,
        bool IsDefault,
        string Note);
}
