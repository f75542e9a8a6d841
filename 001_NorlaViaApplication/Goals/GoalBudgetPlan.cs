/*
 * Immutable records that carry a goal's budget plan for display: monthly plan items, plan metadata
 * and selectable categories, bundled with the goal in one view.
 */
using System;
using System.Collections.Generic;

namespace NorlaVia.Application.Goals;

/// <summary>
/// One planned amount for a category in a given year and month, with its spending figures
/// alongside.
/// </summary>
public sealed record GoalBudgetPlanItem(
    long Id,
    int CategoryId,
    int Year,
    int Month,
    decimal PlannedAmount,
    string Currency,
    DateOnly? PaymentDate,
    string PlanMode,
    decimal SpentAmount,
    decimal Diff,
    bool IsPaid);

/// <summary>
/// Only IsContributionGoal is required; every other field defaults to null when omitted.
/// </summary>
public sealed record GoalBudgetPlanMeta(
    bool IsContributionGoal,
    int? TaxYear = null,
    int? PortfolioId = null,
    string? PortfolioType = null,
    string? LimitType = null,
    decimal? Limit = null,
    decimal? Used = null,
    decimal? Remaining = null,
    int? EndMonth = null);

public sealed record GoalBudgetPlanCategoryOption(
    int Id,
    string Name,
    string Kind);

public sealed record GoalBudgetPlanView(
    IReadOnlyList<GoalBudgetPlanItem> Items,
    GoalBudgetPlanMeta Meta,
    IReadOnlyList<GoalBudgetPlanCategoryOption> Categories,
    GoalDetail Goal);
