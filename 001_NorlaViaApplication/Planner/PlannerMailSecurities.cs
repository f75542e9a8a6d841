namespace NorlaVia.Application.Planner;

/// <summary>Zabezpieczenie połączenia SMTP poczty planisty.</summary>
public static class PlannerMailSecurities
{
    /// <summary>
    /// The three accepted upper-case security codes.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = ["NONE", "STARTTLS", "SSL"];
}
