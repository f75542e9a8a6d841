/*
 * Immutable summary of a loan simulation: starting balance, month count, interest, principal and
 * overpayment totals, an optional end date, and its schedule rows.
 */
using System;
using System.Collections.Generic;

namespace NorlaVia.Application.Finance
{
    /// <summary>
    /// InterestMethod defaults to "MONTHLY" when omitted.
    /// </summary>
    public sealed record LoanSimulation(
        decimal OutstandingStart,
        int Months,
        decimal TotalInterest,
        decimal TotalPrincipal,
        decimal TotalOverpayment,
        DateOnly? EndDate,
        int PaymentDay,
        string InstallmentType,
        IReadOnlyList<LoanScheduleRow> Schedule,
        string InterestMethod = "MONTHLY");
}
