/*
 * Assembles the full detail record for one planner task. It looks up display names for each
 * optional reference the task carries, loads the transactions linked to the task with their
 * category names, and totals them in the base currency through the FX aggregator. When the task
 * has a financial category, it also reads that category's planned and actual figures from the
 * budget month view. Every query runs without tracking on the caller's context and is awaited
 * before the next starts, since one EF Core context cannot run overlapping operations.
 */
using System.Data.Common;
using NorlaVia.Application.Common;
using NorlaVia.Application.Finance;
using NorlaVia.Application.Planner;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Finance;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Planner;

public sealed partial class PlannerService : IPlannerService
{
    /// <summary>
    /// Each name stays null when its id is null or when no row with that id exists, because
    /// FirstOrDefaultAsync on a projected string yields null for an empty result.
    /// </summary>
    private async Task<PlannerTaskDetail> BuildTaskDetailAsync(AppDbContext context, PlannerTask task, CancellationToken cancellationToken)
    {
        // Resolve denormalised labels for single-task responses.
        string? listName = null;
        if (task.ListId is { } listId)
        {
            listName = await context.PlannerLists.AsNoTracking()
                .Where(list => list.Id == listId)
                .Select(list => list.Name)
                .FirstOrDefaultAsync(cancellationToken);
        }

        string? categoryName = null;
        if (task.CategoryId is { } categoryId)
        {
            categoryName = await context.PlannerCategories.AsNoTracking()
                .Where(category => category.Id == categoryId)
                .Select(category => category.Name)
                .FirstOrDefaultAsync(cancellationToken);
        }

        string? financialCategoryName = null;
        if (task.FinancialCategoryId is { } financialId)
        {
            financialCategoryName = await context.FinancialCategories.AsNoTracking()
                .Where(category => category.Id == financialId)
                .Select(category => category.Name)
                .FirstOrDefaultAsync(cancellationToken);
        }

        string? projectName = null;
        if (task.ProjectId is { } projectId)
        {
            projectName = await context.Projects.AsNoTracking()
                .Where(project => project.Id == projectId)
                .Select(project => project.Name)
                .FirstOrDefaultAsync(cancellationToken);
        }

        string? goalName = null;
        if (task.GoalId is { } goalId)
        {
            goalName = await context.PortfolioGoals.AsNoTracking()
                .Where(goal => goal.Id == goalId)
                .Select(goal => goal.Name)
                .FirstOrDefaultAsync(cancellationToken);
        }

        string? assetName = null;
        if (task.AssetId is { } assetId)
        {
            assetName = await context.Assets.AsNoTracking()
                .Where(asset => asset.Id == assetId)
                .Select(asset => asset.Name)
                .FirstOrDefaultAsync(cancellationToken);
        }

        // Load linked transactions (denormalised display fields).
        var linkIds = await context.PlannerTaskTransactions
            .AsNoTracking()
            .Where(link => link.TaskId == task.Id)
            .Select(link => link.TransactionId)
            .ToListAsync(cancellationToken);
        // Starting from an empty list means a task with no links still gets a zero-row sum below
        // and an empty linked collection rather than null.
        IReadOnlyList<PlannerLinkedTransaction> linked = new List<PlannerLinkedTransaction>();
        if (linkIds.Count > 0)
        {
            // Transactions come back newest first, and the linked list keeps that order because
            // the projection below preserves it.
            var txns = await context.FinancialTransactions
                .AsNoTracking()
                .Where(txn => linkIds.Contains(txn.Id))
                .OrderByDescending(txn => txn.TransactionDate)
                .ToListAsync(cancellationToken);
            // Distinct ids let all category names load in one query. When no transaction has a
            // category, the empty dictionary skips the database call.
            var txnCategoryIds = txns.Where(t => t.CategoryId.HasValue).Select(t => t.CategoryId!.Value).Distinct().ToList();
            var txnCategoryNames = txnCategoryIds.Count == 0
                ? new Dictionary<int, string>()
                : await context.FinancialCategories.AsNoTracking()
                    .Where(category => txnCategoryIds.Contains(category.Id))
                    .ToDictionaryAsync(category => category.Id, category => category.Name, cancellationToken);
            // The category label uses the name from the category table when the id resolves, and
            // otherwise falls back to the transaction's own category text.
            linked = txns.Select(txn =>
            {
                // Currency is taken from the counterpart's original currency, then the
                // transaction's original currency, then its plain currency. For example, with no
                // counterpart and no original currency, the transaction's currency is used.
                var counterpart = txn.InternalTransferCounterpart;
                return new PlannerLinkedTransaction(
                    txn.Id,
                    txn.TransactionDate,
                    txn.Description,
                    txn.Category,
                    txn.CategoryId,
                    txn.CategoryId is { } cid && txnCategoryNames.TryGetValue(cid, out var cname) ? cname : txn.Category,
                    txn.Kind,
                    txn.TransactionType,
                    txn.Amount,
                    counterpart?.OriginalCurrency ?? txn.OriginalCurrency ?? txn.Currency,
                    counterpart?.OriginalAmount ?? txn.OriginalAmount,
                    txn.ExchangeRateToBase,
                    txn.GrossBaseAmount,
                    txn.TransferFromCurrency,
                    txn.TransferToCurrency,
                    txn.CounterpartyAssetId,
                    txn.TransferAssetQuantity,
                    txn.ExchangeAssetQuantity);
            }).ToList();
        }

        // The base code is also passed into the detail record, so a reader of linkedTotal knows
        // which currency it is in.
        var baseCode = _fxAggregator.BaseCurrency();
        // Each row carries the amount, original currency, original amount and rate, so the
        // aggregator can convert it. Only the Total of the result is kept.
        var linkedTotal = (await _fxAggregator.SumAsync(
            linked.Select(x => new FxAmountRow<int>(x.Amount, x.OriginalCurrency, x.OriginalAmount, x.ExchangeRateToBase)).ToList(),
            baseCode, cancellationToken)).Total;
        decimal? plannedAmount = null, actualAmount = null;
        string? currency = null;
        if (task.FinancialCategoryId is { } bcat)
        {
            // The budget month comes from the due date, or from today's local date when there is
            // none. A task due in March reads that year's March view.
            var localDate = task.DueDate ?? DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);
            // Any exception here, including cancellation raised inside the budget call, is
            // swallowed. planned, actual and currency then stay null.
            try
            {
                var view = await _budgetService.GetMonthViewAsync(localDate.Year, localDate.Month, cancellationToken);
                // If the month grid has no row for this category, all three budget fields stay
                // null together.
                var budgetRow = view.Grid.FirstOrDefault(r => r.CategoryId == bcat);
                if (budgetRow is not null)
                {
                    plannedAmount = budgetRow.Planned;
                    actualAmount = budgetRow.Actual;
                    currency = view.Currency;
                }
            }
            catch { /* budget lookups are informational; never fail the task response */ }
        }

        // The arguments are positional, so their order must match the PlannerTaskDetail
        // constructor exactly.
        return new PlannerTaskDetail(
            task.Id, task.Title, task.ListId, listName, task.CategoryId, categoryName, task.FinancialCategoryId, financialCategoryName,
            task.Priority, task.DueDate, task.Note, task.CompletedAt,
            task.RecurrenceKind, task.RecurrenceInterval, task.RecurrenceWeekdaysMask, task.SeriesId, task.SpawnedFromTaskId,
            task.ReminderEnabled, task.ReminderDaysBefore, linked, linkedTotal, plannedAmount, actualAmount, currency,
            task.DueTime, task.RecurrenceEndDate, task.ProjectId, projectName, task.GoalId, goalName, task.AssetId, assetName,
            baseCode);
    }
}
