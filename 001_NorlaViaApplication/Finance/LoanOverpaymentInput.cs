/*
 * Immutable value holding one loan overpayment's date, amount and mode text.
 */
using System;

namespace NorlaVia.Application.Finance
{
    public sealed record LoanOverpaymentInput(DateOnly Date, decimal Amount, string Mode);
}
