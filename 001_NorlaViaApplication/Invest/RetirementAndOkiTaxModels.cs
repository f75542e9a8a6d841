/*
 * Declares immutable positional records that carry the inputs and results of a retirement
 * simulation and an Oki asset tax calculation, with no logic of their own.
 */
using System.Collections.Generic;

namespace NorlaVia.Application.Invest;

/// <summary>
/// Withdrawal is declared nullable, so any reader must handle a result without it.
/// </summary>
public sealed record RetirementSimulationResult(
    bool Valid,
    int YearsToRetirement,
    int MonthsLife,
    decimal TotalNeed,
    decimal FromPortfoliosAtRetirement,
    decimal Shortfall,
    decimal MonthlySave,
    bool Surplus,
    IReadOnlyList<RetirementBreakdownRow> Breakdown,
    decimal BreakdownCurrentSum,
    decimal BreakdownAfterTaxSum,
    decimal BreakdownValueSum,
    RetirementWithdrawalSummary? Withdrawal,
    IReadOnlyList<CalculatorChartPoint> Chart);

/// <summary>
/// Nothing here validates the rates or limits, so negative or out-of-range values pass through
/// unchanged.
/// </summary>
public sealed record OkiAssetTaxInput(
    decimal AvgInvestQualifying,
    decimal AvgSavings,
    decimal AvgNonQualifying,
    decimal AssetTaxRatePct,
    decimal InvestmentLimit,
    decimal SavingsLimit);

public sealed record OkiAssetTaxResult(
    decimal ExemptSavings,
    decimal ExemptInvest,
    decimal TaxableBase,
    decimal Tax,
    decimal RatePct);
