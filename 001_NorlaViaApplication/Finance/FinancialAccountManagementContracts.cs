/*
 * Declares two immutable positional records for financial accounts: a read-side row for listing
 * and an input shape for creating or editing an account.
 */
namespace NorlaVia.Application.Finance;

/// <summary>
/// Alongside the stored settings, this row carries Balance, BalanceOrg with OrgCurrency and
/// FxEffectiveDate, and an EffectiveCreditLimit separate from CreditLimit. Because it is a record,
/// equality compares all of these values.
/// </summary>
public sealed record FinancialAccountListItem(
    int Id,
    string Name,
    string Type,
    string Currency,
    decimal OpeningBalance,
    decimal CreditLimit,
    decimal EffectiveCreditLimit,
    decimal Balance,
    decimal BalanceOrg,
    string OrgCurrency,
    string FxEffectiveDate,
    bool IsActive,
    bool IncludeInCashflow,
    bool IsDefault,
    string? BankAccountNumber,
    string? BankUrl,
    bool LoginSecuritySms,
    bool LoginSecurityApp,
    string? Note);

/// <summary>
/// Id and Currency are nullable here. Unlike the list item, this record has no balance or
/// conversion fields, only OpeningBalance and CreditLimit.
/// </summary>
public sealed record FinancialAccountDraft(
    int? Id,
    string Name,
    string Type,
    string? Currency,
    string? BankAccountNumber,
    string? BankUrl,
    bool LoginSecuritySms,
    bool LoginSecurityApp,
    decimal OpeningBalance,
    decimal CreditLimit,
    bool IsActive,
    bool IncludeInCashflow,
    bool IsDefault,
    string? Note);
