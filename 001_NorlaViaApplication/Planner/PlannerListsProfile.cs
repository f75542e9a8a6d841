/*
 * Two identically shaped read records for lists and categories, each adding an open-task count to
 * name, colour, ordering and archive fields.
 */
namespace NorlaVia.Application.Planner;

public sealed record PlannerListItem(
    long Id,
    string Name,
    string Color,
    int SortOrder,
    bool IsArchived,
    int OpenTaskCount);

public sealed record PlannerCategoryItem(
    long Id,
    string Name,
    string Color,
    int SortOrder,
    bool IsArchived,
    int OpenTaskCount);
