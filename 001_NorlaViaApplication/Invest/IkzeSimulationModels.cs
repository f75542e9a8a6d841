/*
 * Immutable positional input record with the IKE input's fields plus PitPct and ExitTaxPct.
 */
namespace NorlaVia.Application.Invest;

public sealed record IkzeSimulationInput(
    int Years,
    decimal UsePct,
    decimal LimitBase,
    decimal LimitIndexPct,
    decimal ReturnPct,
    decimal PitPct,
    decimal ExitTaxPct,
    decimal BelkaPct);
