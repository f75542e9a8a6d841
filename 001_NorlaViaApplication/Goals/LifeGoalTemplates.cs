/*
 * Records describing life-goal templates and the lookup tables that label their age groups,
 * horizons, categories and priorities.
 */
namespace NorlaVia.Application.Goals;

public sealed record LifeGoalTemplateItem(
    string Id,
    string Name,
    string Description,
    string AgeGroup,
    string Horizon,
    string Category,
    string PriorityDefault,
    System.Text.Json.JsonElement? CostEstimatePln,
    System.Text.Json.JsonElement? TriggerTags,
    bool Repeatable);

public sealed record LifeGoalTemplateMeta(
    IReadOnlyDictionary<string, string> AgeGroups,
    IReadOnlyDictionary<string, string> Horizons,
    IReadOnlyDictionary<string, string> Categories,
    IReadOnlyDictionary<string, string> Priorities);
