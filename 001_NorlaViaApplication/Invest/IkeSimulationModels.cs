/*
 * Immutable positional records carry a simulation's inputs, one row per year, and the final
 * totals.
 */
namespace NorlaVia.Application.Invest;

public sealed record IkeSimulationInput(
    int Years,
    decimal UsePct,
    decimal LimitBase,
    decimal LimitIndexPct,
    decimal ReturnPct,
    decimal BelkaPct);

public sealed record IkeSimulationYearRow(
    int Year,
    decimal Limit,
    decimal Contrib,
    decimal IkeBalance,
    decimal TaxableBalance);

/// <summary>
/// Rows is typed as a read-only list, but record equality compares that list by reference, so two
/// results with equal rows in different lists are unequal.
/// </summary>
public sealed record IkeSimulationResult(
    IReadOnlyList<IkeSimulationYearRow> Rows,
    decimal Contrib,
    decimal IkeBalance,
    decimal IkeNet,
    decimal TaxableBalance,
    decimal BelkaTax,
    decimal TaxableNet,
    decimal Diff,
    bool WorthIt);
