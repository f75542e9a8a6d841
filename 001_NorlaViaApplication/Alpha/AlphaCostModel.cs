namespace NorlaVia.Application.Alpha;

/// <summary>
/// Parametry modelu kosztu realizacji wraz z wartościami domyślnymi.
/// </summary>
public sealed record AlphaCostModelParams(
    double CommissionBps = 10.0,
    double CommissionMinPln = 5.0,
    double HalfSpreadBps = 15.0,
    double SlippageBps = 5.0,
    double IlliquidTurnover20dThresholdPln = 200_000.0,
    double ExtraHalfSpreadBps = 40.0,
    double StressMultiplier = 1.0);

/// <summary>
/// Wyjście modelu kosztu: cena potransakcyjna i opłata.
/// </summary>
public sealed record AlphaFillQuote(
    double RawPrice,
    double EffectivePrice,
    double Fee,
    double HalfSpreadUsedBps);
