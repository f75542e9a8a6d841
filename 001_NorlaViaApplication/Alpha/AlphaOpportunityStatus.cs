namespace NorlaVia.Application.Alpha;

/// <summary>
/// Wejście do <see cref="Interfaces.IAlphaOpportunityStatusClassifier"/> (v2.5 §2.2).
/// </summary>
public sealed record AlphaOpportunityStatusInput(
    double? MomentumScore,
    double?  Confidence,
    string?  MomentumQuality,
    bool     IsLiquid,
    bool     IsHeld,
    bool     ThesisBreak = false);
