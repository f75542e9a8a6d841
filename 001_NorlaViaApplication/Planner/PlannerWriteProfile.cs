/*
 * Input records for lists and categories that match the read items minus the open-task count; Id
 * may be null.
 */
namespace NorlaVia.Application.Planner;

public sealed record PlannerListDraft(
    long? Id,
    string Name,
    string Color,
    int SortOrder,
    bool IsArchived);

public sealed record PlannerCategoryDraft(
    long? Id,
    string Name,
    string Color,
    int SortOrder,
    bool IsArchived);
