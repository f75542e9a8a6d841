namespace NorlaVia.Application.Alpha;

/// <summary>
/// Wynik Monte Carlo equity.
///
/// PTarget*    — P(wartość portfela > target) dla 30k/50k/100k.
/// PBelow*     — P(wartość portfela < limit) dla 15k/10k/5k.
/// PRuin       — P(wartość portfela < 0) — twarde zejście do zera.
/// ParamsHash  — SHA-256 z (NPaths, Seed, WishfulMu, max_ruin_probability_limit) dla idempotencji.
/// MaxRuinProbabilityLimit — kopia warstwy config (alpha.monte_carlo.max_ruin_probability_limit).
/// WarnRuinAboveLimit      — true gdy PRuin &gt; limit.
/// </summary>
public sealed record AlphaMonteCarloResult(
    long RunId,
    int NPaths,
    int Seed,
    string ParamsHash,
    double PTarget30k,
    double PTarget50k,
    double PTarget100k,
    double PBelow15k,
    double PBelow10k,
    double PBelow5k,
    double PRuin,
    double MaxRuinProbabilityLimit,
    bool WarnRuinAboveLimit,
    string Message);
