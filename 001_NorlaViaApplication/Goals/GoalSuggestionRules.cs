namespace NorlaVia.Application.Goals;

/// <summary>Sugestia „co dalej” z celu.</summary>
public sealed record GoalSuggestion(
    string Level,
    string Title,
    string Text,
    GoalSuggestionCta Cta);

/// <summary>Akcja w sugestii.</summary>
public sealed record GoalSuggestionCta(
    string Label,
    string Action,
    int? GoalId = null,
    decimal? Amount = null);
