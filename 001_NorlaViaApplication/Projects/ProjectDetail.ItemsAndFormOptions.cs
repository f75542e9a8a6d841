using NorlaVia.Domain.Entities;

namespace NorlaVia.Application.Projects;

// ── linked transactions ───────────────────────────────────────────────

public sealed record ProjectLinkedTransaction(
    long Id,
    DateOnly TransactionDate,
    string Type,
    decimal Amount,
    string Currency,
    string? Payee,
    string? Description,
    string? CategoryName);

// ── item detail (includes Note/Link) ──────────────────────────────────

public sealed record ProjectItemDetail(
    long Id,
    string Type,
    string Name,
    decimal? PlannedAmount,
    DateOnly? PlannedDate,
    int? CategoryId,
    string? CategoryName,
    string Currency,
    int SortOrder,
    string? Note,
    string? Link,
    DateTime? CompletedAt);

// ── form options (lookup data) ────────────────────────────────────────

public sealed record ProjectFormOptions(
    IReadOnlyList<string> Statuses,
    IReadOnlyList<string> ItemTypes,
    IReadOnlyList<ProjectCurrencyOption> Currencies,
    IReadOnlyList<ProjectCategoryOption> Categories,
    IReadOnlyList<ProjectTemplateOption> Templates,
    string DefaultCurrency);
