/*
 * Bundles the choice lists a loan form offers: loan and installment types, accounts and expense
 * categories.
 */
namespace NorlaVia.Application.Finance;

public sealed record LoanFormOptions(
    IReadOnlyList<string> LoanTypes,
    IReadOnlyList<string> InstallmentTypes,
    IReadOnlyList<TransactionLookupOption> Accounts,
    IReadOnlyList<TransactionLookupOption> ExpenseCategories);
