namespace NorlaVia.Application.Alpha;

/// <summary>
/// Wejście klasyfikatora statusu okazji (<see cref="IAlphaOpportunityStatusService"/>).
/// </summary>
public sealed record AlphaOpportunityStatusInput(
    double? MomentumScore,
    double?  Confidence,
    string?  MomentumQuality,
    bool     IsLiquid,
    bool     IsHeld,
    bool     ThesisBreak = false);
