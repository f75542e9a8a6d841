/*
 * Declares a simplified review for one month, a what-if projection and trend points over a number
 * of months. WhatIfAsync has the same parameters and result type as
 * IFinanceInsightsEngine.WhatIfSimulateAsync, and its horizon defaults to one month.
 */
namespace NorlaVia.Application.Finance;

public interface IFinanceAnalysisService
{
    Task<FinanceAnalysisReview> SimplifiedReviewAsync(int year, int month, CancellationToken cancellationToken = default);

    Task<WhatIfResult> WhatIfAsync(
        decimal incomeChange,
        decimal expenseChange,
        decimal oneIncome,
        decimal oneExpense,
        int horizonMonths = 1,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AnalysisTrendPoint>> GetTrendsAsync(int months, CancellationToken cancellationToken = default);
}
