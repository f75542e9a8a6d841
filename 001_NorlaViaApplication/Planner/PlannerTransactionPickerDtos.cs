/*
 * Immutable positional record holding one transaction's identifier, date, amount, currency, payee,
 * description and category name.
 */
namespace NorlaVia.Application.Planner;

public sealed record PlannerTransactionCandidate(
    long Id,
    DateOnly TransactionDate,
    decimal Amount,
    string Currency,
    string Payee,
    string Description,
    string CategoryName);
