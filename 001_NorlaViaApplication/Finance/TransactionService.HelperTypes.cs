/*
 * Immutable records carry one page of transactions with its summary and paging counts, plus the
 * lookup lists for a transaction form.
 */
namespace NorlaVia.Application.Finance;

public sealed record TransactionListResult(
    IReadOnlyList<TransactionListItem> Items,
    TransactionListSummary Summary,
    int Page,
    int PerPage,
    int TotalCount);

public sealed record TransactionLookupOption(
    int Id,
    string Name,
    string? Extra = null);

/// <summary>
/// Types is a plain string list, while the other three lists hold Id and Name options.
/// </summary>
public sealed record TransactionFormOptions(
    IReadOnlyList<TransactionLookupOption> Accounts,
    IReadOnlyList<TransactionLookupOption> Portfolios,
    IReadOnlyList<TransactionLookupOption> Categories,
    IReadOnlyList<string> Types);
