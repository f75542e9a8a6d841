/*
 * Builds the accounts status view: a snapshot of account balances, card availability and active
 * loans, and a dated transaction history for one account. The snapshot takes one list from the
 * financial account service, splits it into non-card and card rows, and accumulates per-currency
 * sums alongside totals in the organisation currency. Loans are included only when the loan
 * service reports its schema as ready. History resolves a date range, then delegates filtering to
 * the transaction service.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Application.Security;

namespace NorlaVia.Infrastructure.Finance;

public sealed class AccountsStatusService(
    IFinancialAccountService accountService,
    ILoanService loanService,
    ITransactionService transactionService,
    IAccountContext accountContext,
    TimeProvider timeProvider) : IAccountsStatusService
{
    private readonly IFinancialAccountService _accountService = accountService;
    private readonly ILoanService _loanService = loanService;
    private readonly ITransactionService _transactionService = transactionService;
    private readonly IAccountContext _accountContext = accountContext;
    private readonly TimeProvider _timeProvider = timeProvider;

    public async Task<AccountsStatusSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        var accounts = await _accountService.ListAsync(cancellationToken);
        // The organisation currency is resolved before the rows are built because loan rows are
        // labelled with it.
        var orgCurrency = ResolveOrgCurrency(accounts);

        var pfRows = accounts.Where(row => !IsCard(row.Type))
            .Select(row => new AccountsStatusPfRow(
                row.Id,
                row.Name,
                row.Type,
                row.Currency,
                row.Balance,
                row.BalanceOrg,
                row.FxEffectiveDate,
                row.IsActive))
            .ToList();

        // Keys are upper-cased and the dictionary ignores case, so pln and PLN merge into one
        // entry; breakdown sums stay in each account's own currency and are not rounded.
        var pfBreakdown = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        decimal pfTotalOrg = 0;
        foreach (var row in pfRows)
        {
            var key = row.Currency.ToUpperInvariant();
            pfBreakdown[key] = pfBreakdown.GetValueOrDefault(key) + row.Balance;
            // The total adds balances already expressed in the organisation currency, so accounts
            // in mixed currencies can be summed.
            pfTotalOrg += row.BalanceOrg;
        }

        // Rows whose type is CARD, in any letter case, go here; all others went to the non-card
        // list.
        var cardRows = accounts.Where(row => IsCard(row.Type))
            .Select(row => new AccountsStatusCardRow(
                row.Id,
                row.Name,
                row.Currency,
                row.EffectiveCreditLimit,
                row.Balance,
                row.BalanceOrg,
                row.FxEffectiveDate,
                row.IsActive))
            .ToList();

        var cardBreakdown = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        decimal cardTotalOrg = 0;
        foreach (var row in cardRows)
        {
            var key = row.Currency.ToUpperInvariant();
            // Cards contribute their available amount rather than their balance to both the
            // breakdown and the total.
            cardBreakdown[key] = cardBreakdown.GetValueOrDefault(key) + row.Available;
            cardTotalOrg += row.AvailableOrg;
        }

        var loanRows = new List<AccountsStatusLoanRow>();
        // When the loan schema is not ready, the snapshot carries an empty loan list and a loan
        // total of 0.
        if (await _loanService.IsSchemaReadyAsync(cancellationToken))
        {
            var loans = await _loanService.ListAsync(cancellationToken);
            // Inactive loans are dropped, and each outstanding amount is tagged with the
            // organisation currency without any conversion.
            loanRows = loans
                .Where(loan => loan.IsActive)
                .Select(loan => new AccountsStatusLoanRow(
                    loan.Id,
                    loan.ProductName,
                    loan.Outstanding,
                    orgCurrency))
                .ToList();
        }

        // Only the three totals are rounded; row values pass through as received.
        return new AccountsStatusSnapshot(
            orgCurrency,
            pfRows,
            RoundMoney(pfTotalOrg),
            pfBreakdown,
            cardRows,
            RoundMoney(cardTotalOrg),
            cardBreakdown,
            loanRows,
            RoundMoney(loanRows.Sum(loan => loan.Outstanding)));
    }

    public async Task<AccountsStatusHistoryResult> GetHistoryAsync(
        int financialAccountId,
        DateOnly? dateFrom = null,
        DateOnly? dateTo = null,
        CancellationToken cancellationToken = default)
    {
        var account = await _accountService.GetAsync(financialAccountId, cancellationToken)
            ?? throw new FinanceValidationException("id", "Konto nie istnieje.");

        // Today comes from the injected time provider's local clock, so the default range follows
        // its local time zone rather than UTC.
        var today = DateOnly.FromDateTime(_timeProvider.GetLocalNow().DateTime);
        // Defaults give the first day of the current month through today.
        var from = dateFrom ?? new DateOnly(today.Year, today.Month, 1);
        var to = dateTo ?? today;
        // A reversed range is swapped rather than rejected, so a from after to still returns the
        // days between them.
        if (from > to)
        {
            (from, to) = (to, from);
        }

        // Only the date range and account id are set on the filters; other filters keep their
        // defaults.
        var result = await _transactionService.ListAsync(
            new TransactionListFilters(DateFrom: from, DateTo: to, FinancialAccountId: financialAccountId),
            cancellationToken);

        var items = result.Items.Select(item => new AccountsStatusHistoryItem(
            item.Id,
            item.TransactionDate,
            item.Type,
            item.Amount,
            item.Currency,
            item.CategoryName,
            item.Payee,
            item.Description)).ToList();

        return new AccountsStatusHistoryResult(
            account.Id,
            account.Name,
            account.Currency,
            from,
            to,
            items);
    }

    /// <summary>
    /// Prefers the first listed account's organisation currency, then the current context's base
    /// currency, then PLN; each choice is upper-cased.
    /// </summary>
    private string ResolveOrgCurrency(IReadOnlyList<FinancialAccountListItem> accounts)
    {
        if (accounts.Count > 0 && !string.IsNullOrWhiteSpace(accounts[0].OrgCurrency))
        {
            return accounts[0].OrgCurrency.ToUpperInvariant();
        }

        var current = _accountContext.Current;
        if (current is not null && !string.IsNullOrWhiteSpace(current.BaseCurrency))
        {
            return current.BaseCurrency.ToUpperInvariant();
        }

        return "PLN";
    }

    private static bool IsCard(string type) =>
        string.Equals(type, "CARD", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rounds to cents with halves away from zero, so 10.005 becomes 10.01 and -10.005 becomes
    /// -10.01.
    /// </summary>
    private static decimal RoundMoney(decimal value) =>
        decimal.Round(value, 2, MidpointRounding.AwayFromZero);
}
