namespace NorlaVia.Application.Finance;

/// <summary>
/// Wynik health score z listą ulepszeń i recommendations.
/// </summary>
/// <param name="Balance">Saldo kont.</param>
/// <param name="MedianMonthlyExpense">Mediana miesięcznych wydatków.</param>
/// <param name="CushionMonths">Komfort finansowy w miesiącach.</param>
/// <param name="Label">Etykieta oceny.</param>
public sealed record HealthScoreResult(
    decimal Score,
    IReadOnlyList<string> Recommendations,
    decimal Balance,
    decimal MedianMonthlyExpense,
    decimal CushionMonths,
    string Label);

/// <summary>What-if runway scenario.</summary>
/// <param name="BalanceEom">bilans projektowany na koniec bieżącego miesiąca.</param>
/// <param name="RunwayMonths">pas bezpieczeństwa jako wielokrotność mediany wydatków.</param>
public sealed record WhatIfResult(
    decimal BalanceNow,
    IReadOnlyDictionary<int, decimal> BalanceAtMonth,
    IReadOnlyDictionary<int, decimal> RunwayAtMonth,
    int DaysLeft,
    decimal AvgDailyNet,
    decimal MedianMonthlyExpense,
    int HorizonMonths,
    decimal? BalanceEom,
    decimal? RunwayMonths);

/// <summary>Smart alert.</summary>
public sealed record SmartAlertItem(
    string Severity,
    string Type,
    string TitleKey,
    string MessageKey,
    IReadOnlyList<object>? MessageParams,
    string ActionKey);
