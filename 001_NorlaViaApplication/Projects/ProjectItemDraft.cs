/*
 * Immutable record holding the editable fields of one project item, with optional amount, date,
 * category and completion time.
 */
namespace NorlaVia.Application.Projects;

public sealed record ProjectItemDraft(
    long? Id,
    string Type,
    string Name,
    decimal? PlannedAmount,
    DateOnly? PlannedDate,
    int? CategoryId,
    string Currency,
    int SortOrder,
    string? Note,
    string? Link,
    DateTime? CompletedAt);
