/*
 * Immutable records: one transaction's date, amount, currency and optional payee, description and
 * category texts, plus a plain id-name option.
 */
namespace NorlaVia.Application.Planner;

public sealed record PlannerLinkedTransaction(
    long Id,
    DateOnly TransactionDate,
    decimal Amount,
    string Currency,
    string? Payee,
    string? Description,
    string? CategoryName);

public sealed record PlannerLinkOption(long Id, string Name);
