/*
 * Immutable records for an IKZE simulation: a per-year row of limit, contribution, refund,
 * out-of-pocket cost and both balances, and a result with those rows, totals, taxes, net values
 * and a WorthIt flag.
 */
namespace NorlaVia.Application.Invest;

public sealed record IkzeSimulationYearRow(
    int Year,
    decimal Limit,
    decimal Contrib,
    decimal Refund,
    decimal OutOfPocket,
    decimal IkzeBalance,
    decimal TaxableBalance);

public sealed record IkzeSimulationResult(
    IReadOnlyList<IkzeSimulationYearRow> Rows,
    decimal Contrib,
    decimal Refund,
    decimal OutOfPocket,
    decimal IkzeBalance,
    decimal TaxableBalance,
    decimal IkzeTax,
    decimal IkzeNet,
    decimal BelkaTax,
    decimal TaxableNet,
    decimal Diff,
    bool WorthIt);

/// <summary>
/// Pairs the IKE and IKZE limits with the tax year they apply to.
/// </summary>
public sealed record TaxWrapperDefaults(
    int TaxYear,
    decimal IkeLimit,
    decimal IkzeLimit);
