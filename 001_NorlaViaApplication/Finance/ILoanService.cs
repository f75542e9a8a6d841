/*
 * Declares loan management: the loan record itself, the rate and holiday entries added and deleted
 * under it, its payments, and a simulation as of a date. Each child entry is addressed by both the
 * loan id and its own id, and a schema readiness check sits alongside the other calls.
 */
namespace NorlaVia.Application.Finance;

/// <summary>Kredyty: umowy, oprocentowanie, wakacje kredytowe, spłaty i symulacja nadpłat.</summary>
public interface ILoanService
{
    Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default);

    Task<LoanFormOptions> GetFormOptionsAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<LoanListItem>> ListAsync(CancellationToken cancellationToken = default);

    Task<LoanDetail?> GetAsync(long id, CancellationToken cancellationToken = default);

    Task<LoanDetail> SaveAsync(LoanDraft draft, CancellationToken cancellationToken = default);

    Task DeleteAsync(long id, CancellationToken cancellationToken = default);

    Task AddRateAsync(long loanId, LoanRateDraft draft, CancellationToken cancellationToken = default);

    Task DeleteRateAsync(long loanId, long rateId, CancellationToken cancellationToken = default);

    Task AddHolidayAsync(long loanId, LoanHolidayDraft draft, CancellationToken cancellationToken = default);

    Task DeleteHolidayAsync(long loanId, long holidayId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The payments result is nullable, unlike the list of loans.
    /// </summary>
    Task<LoanPaymentsResult?> ListPaymentsAsync(long loanId, CancellationToken cancellationToken = default);

    Task SavePaymentAsync(LoanPaymentDraft draft, CancellationToken cancellationToken = default);

    /// <summary>
    /// The interest method defaults to the string MONTHLY and overpayments to null, so a plain call
    /// simulates without any overpayment input.
    /// </summary>
    Task<LoanSimulation> SimulateAsync(
        long loanId,
        DateOnly asOf,
        string interestMethod = "MONTHLY",
        IReadOnlyList<LoanOverpaymentInput>? overpayments = null,
        CancellationToken cancellationToken = default);
}
