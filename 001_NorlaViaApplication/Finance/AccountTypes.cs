/*
 * Defines the fixed string codes for the supported account types and card sub-types, and lists
 * each set in an All collection in declaration order.
 */
namespace NorlaVia.Application.Finance;

/// <summary>
/// Wspierany typ rachunku. Zbior wartosci trzymamy w jednym miejscu kodu.
/// </summary>
public static class FinancialAccountTypes
{
    public const string Cash = "CASH";
    public const string Bank = "BANK";
    public const string Card = "CARD";
    public const string Savings = "SAVINGS";
    public const string Loan = "LOAN";
    public const string Other = "OTHER";

    /// <summary>
    /// Lists every account code above, so a new constant must also be added here for code that
    /// enumerates All to see it.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Cash, Bank, Card, Savings, Loan, Other
    ];
}

/// <summary>Pod-typ karty.</summary>
public static class AccountCardTypes
{
    public const string Debit = "DEBIT";
    public const string Credit = "CREDIT";
    public const string Prepaid = "PREPAID";

    public static readonly IReadOnlyList<string> All =
    [
        Debit, Credit, Prepaid
    ];
}
