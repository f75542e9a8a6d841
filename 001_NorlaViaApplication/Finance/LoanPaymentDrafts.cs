/*
 * Holds the inputs for one payment against a loan, keeping principal and interest as separate
 * amounts.
 */
namespace NorlaVia.Application.Finance;

public sealed record LoanPaymentDraft(
    long LoanId,
    DateOnly TransactionDate,
    int FinancialAccountId,
    string PaymentKind,
    decimal PrincipalAmount,
    decimal InterestAmount,
    string Payee,
    string Description);
