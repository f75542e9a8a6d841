/*
 * Declares finance metrics: the current balance, a health score, smart alerts and a what-if
 * simulation. Alerts are computed against thresholds the caller passes in, and the simulation
 * takes incomeChange, expenseChange, oneIncome and oneExpense amounts over a horizon that defaults
 * to one month.
 */
namespace NorlaVia.Application.Finance;

public interface IFinanceInsightsEngine
{
    Task<decimal> BalanceNowAsync(CancellationToken cancellationToken = default);

    Task<HealthScoreResult> HealthScoreAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SmartAlertItem>> SmartAlertsAsync(FinanceAlertSettingsDto thresholds, CancellationToken cancellationToken = default);

    Task<WhatIfResult> WhatIfSimulateAsync(
        decimal incomeChange,
        decimal expenseChange,
        decimal oneIncome,
        decimal oneExpense,
        int horizonMonths = 1,
        CancellationToken cancellationToken = default);
}
