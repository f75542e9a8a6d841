/*
 * Builds the detail view of a planner task and supplies the helpers the planner operations share:
 * picker option lists, reference checks, input normalization, amount-query parsing and
 * mail-settings mapping. MapDetailAsync works on a context the caller passes in. The option-list
 * methods open and dispose their own context from the factory. ValidateRefsAsync and RequireName
 * report bad input as PlannerValidationException carrying the offending field name. Session and
 * account guards throw InvalidOperationException when no user or organization account is selected.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;
using NorlaVia.Application.Finance;
using System.Threading;
using System.Net.Http.Json;
using System.Text.Json;
using NorlaVia.Application.Goals;
using NorlaVia.Application.Planner;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Finance;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using MailKit;

namespace NorlaVia.Infrastructure.Planner;

public sealed partial class PlannerService : IPlannerService
{
    /// <summary>
    /// Resolves each referenced name with its own no-tracking query, so a missing list, category,
    /// project, goal or asset just yields null. Linked transactions are loaded in three steps:
    /// first the link rows, then the transactions, then only the category names they need. Item
    /// amounts are rounded to two places, while the total is converted to base currency from the
    /// unrounded amounts.
    /// </summary>
    private async Task<PlannerTaskDetail> MapDetailAsync(
        BranotoDbContext context,
        PlannerTask task,
        CancellationToken cancellationToken)
    {
        var listName = await context.PlannerLists.AsNoTracking()
            .Where(list => list.Id == task.ListId).Select(list => list.Name)
            .FirstOrDefaultAsync(cancellationToken);
        string? categoryName = null;
        if (task.CategoryId is { } cid)
        {
            categoryName = await context.PlannerCategories.AsNoTracking()
                .Where(category => category.Id == cid).Select(category => category.Name)
                .FirstOrDefaultAsync(cancellationToken);
        }

        var links = await context.PlannerTaskTransactions.AsNoTracking()
            .Where(link => link.TaskId == task.Id).ToListAsync(cancellationToken);
        var txnIds = links.Select(link => link.TransactionId).ToList();
        // With no linked transactions, the database query is skipped and an empty list is used
        // instead.
        var txnRows = txnIds.Count == 0
            ? new List<FinancialTransaction>()
            : await context.FinancialTransactions.AsNoTracking()
                .Where(txn => txnIds.Contains(txn.Id))
                .ToListAsync(cancellationToken);
        // Distinct ids keep the category lookup to one row per category. A transaction whose
        // category row is gone gets a null category name through GetValueOrDefault.
        var txnCategoryIds = txnRows.Where(txn => txn.CategoryId != null).Select(txn => txn.CategoryId!.Value)
            .Distinct().ToList();
        var txnCategoryNames = txnCategoryIds.Count == 0
            ? new Dictionary<int, string>()
            : await context.FinancialCategories.AsNoTracking().Where(category => txnCategoryIds.Contains(category.Id))
                .ToDictionaryAsync(category => category.Id, category => category.Name, cancellationToken);
        // Newest transactions come first, and the id breaks ties between transactions on the same
        // date.
        var linkedTransactions = txnRows.Select(txn => new PlannerLinkedTransaction(
                txn.Id, txn.TransactionDate, Round(txn.Amount), txn.Currency, txn.Payee, txn.Description,
                txn.CategoryId is { } txnCategoryId
                    ? txnCategoryNames.GetValueOrDefault(txnCategoryId)
                    : null))
            .OrderByDescending(item => item.TransactionDate).ThenByDescending(item => item.Id).ToList();
        var baseCurrency = fxConverter.BaseCurrency();
        // Each transaction is passed with its own currency and date, so the converter can use the
        // right rate per row. An empty list is passed when nothing is linked.
        var linkedTotal = (await fxConverter.SumToBaseAsync(
            txnRows.Select(txn => new FxAmountRow<long>(txn.Id, txn.Currency, txn.TransactionDate, txn.Amount)).ToList(),
            cancellationToken)).Total;

        string? financialCategoryName = null;
        decimal? budgetPlanned = null, budgetActual = null;
        string? budgetCurrency = null;
        if (task.FinancialCategoryId is { } financialCategoryId)
        {
            financialCategoryName = await context.FinancialCategories.AsNoTracking()
                .Where(category => category.Id == financialCategoryId).Select(category => category.Name)
                .FirstOrDefaultAsync(cancellationToken);
            // The budget month follows the task's due date. An undated task uses the current local
            // month from the injected time provider.
            var month = task.DueDate ?? DateOnly.FromDateTime(timeProvider.GetLocalNow().DateTime);
            try
            {
                // When the view has no row for this category, or the call throws, all three budget
                // values stay null.
                var view = await budgetService.GetMonthViewAsync(month.Year, month.Month, cancellationToken);
                if (view.Grid.FirstOrDefault(row => row.CategoryId == financialCategoryId) is { } budgetRow)
                {
                    (budgetPlanned, budgetActual, budgetCurrency) = (budgetRow.Planned, budgetRow.Actual, view.Currency);
                }
            }
            catch
            {
                // Budżet jest tylko informacją przy sprawie: jego błąd nie blokuje odczytu sprawy.
            }
        }

        var projectName = task.ProjectId is { } projectId
            ? await context.Projects.AsNoTracking().Where(project => project.Id == projectId)
                .Select(project => project.Name).FirstOrDefaultAsync(cancellationToken)
            : null;
        var goalName = task.GoalId is { } goalId
            ? await context.PortfolioGoals.AsNoTracking().Where(goal => goal.Id == goalId)
                .Select(goal => goal.Name).FirstOrDefaultAsync(cancellationToken)
            : null;
        var assetName = task.AssetId is { } assetId
            ? await context.Assets.AsNoTracking().Where(asset => asset.Id == assetId)
                .Select(asset => asset.Name).FirstOrDefaultAsync(cancellationToken)
            : null;

        // A missing list gives an empty list name rather than null, unlike the other names, which
        // stay nullable.
        return new PlannerTaskDetail(
            task.Id, task.Title, task.ListId, listName ?? string.Empty, task.CategoryId, categoryName,
            task.FinancialCategoryId, financialCategoryName, task.Priority, task.DueDate, task.Note, task.CompletedAt,
            task.RecurrenceKind, task.RecurrenceInterval, task.RecurrenceWeekdaysMask, task.SeriesId, task.SpawnedFromTaskId,
            task.ReminderEnabled, task.ReminderDaysBefore, linkedTransactions, linkedTotal, budgetPlanned, budgetActual,
            budgetCurrency, task.DueTime, task.RecurrenceEndDate, task.ProjectId, projectName, task.GoalId, goalName,
            task.AssetId, assetName, baseCurrency);
    }

    /// <summary>
    /// Lists only EXPENSE categories, ordered by SortOrder and then by name. ValidateRefsAsync
    /// applies the same Kind filter, so any option picked here passes validation.
    /// </summary>
    private async Task<IReadOnlyList<PlannerFinancialCategoryOption>> ListFinancialCategoriesAsync(
        CancellationToken cancellationToken)
    {
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await context.FinancialCategories.AsNoTracking()
            .Where(category => category.Kind == "EXPENSE")
            .OrderBy(category => category.SortOrder)
            .ThenBy(category => category.Name)
            .Select(category => new PlannerFinancialCategoryOption(category.Id, category.Name))
            .ToListAsync(cancellationToken);
    }

    private async Task<IReadOnlyList<PlannerLinkOption>> ListProjectOptionsAsync(CancellationToken cancellationToken)
    {
        var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Wrapping the context with ConfigureAwait(false) lets its async disposal also continue
        // without the captured synchronization context.
        await using var contextDisposable = context.ConfigureAwait(false);
        // Ordering by a boolean descending puts projects with status ACTIVE first (true sorts
        // above false), then sorts each group by name.
        return await context.Projects.AsNoTracking().OrderByDescending(project => project.Status == "ACTIVE")
            .ThenBy(project => project.Name).Select(project => new PlannerLinkOption(project.Id, project.Name))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<PlannerLinkOption>> ListGoalOptionsAsync(CancellationToken cancellationToken)
    {
        var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        await using var contextDisposable = context.ConfigureAwait(false);
        // Active goals map to 0 and sort ahead of all others, then by name.
        return await context.PortfolioGoals.AsNoTracking().OrderBy(goal => goal.Status == GoalStatuses.Active ? 0 : 1)
            .ThenBy(goal => goal.Name)
            .Select(goal => new PlannerLinkOption(goal.Id, goal.Name)).ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<PlannerLinkOption>> ListAssetOptionsAsync(CancellationToken cancellationToken)
    {
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await context.Assets.AsNoTracking().OrderBy(asset => asset.Name)
            .Select(asset => new PlannerLinkOption(asset.Id, asset.Name)).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// A null id is skipped, so only supplied references are checked. The checks run in a fixed
    /// order, and the first missing row throws, so the caller sees one failing field at a time.
    /// </summary>
    private static async Task ValidateRefsAsync(
        BranotoDbContext context,
        long? listId,
        long? categoryId,
        int? financialCategoryId,
        long? projectId,
        int? goalId,
        long? assetId,
        CancellationToken cancellationToken)
    {
        if (listId is { } lid && !await context.PlannerLists.AnyAsync(list => list.Id == lid, cancellationToken))
        {
            throw new PlannerValidationException("listId", "Wybrana lista nie istnieje.");
        }

        if (categoryId is { } cid &&
            !await context.PlannerCategories.AnyAsync(category => category.Id == cid, cancellationToken))
        {
            throw new PlannerValidationException("categoryId", "Wybrana kategoria nie istnieje.");
        }

        // A financial category must exist and must also be of kind EXPENSE; an income category
        // with a valid id is rejected.
        if (financialCategoryId is { } fid &&
            !await context.FinancialCategories.AnyAsync(
                category => category.Id == fid && category.Kind == "EXPENSE", cancellationToken))
        {
            throw new PlannerValidationException("financialCategoryId", "Wybrana kategoria budżetowa nie istnieje.");
        }

        if (projectId is { } pid && !await context.Projects.AnyAsync(project => project.Id == pid, cancellationToken))
        {
            throw new PlannerValidationException("projectId", "Wybrany projekt nie istnieje.");
        }

        if (goalId is { } gid &&
            !await context.PortfolioGoals.AnyAsync(goal => goal.Id == gid, cancellationToken))
        {
            throw new PlannerValidationException("goalId", "Wybrany cel nie istnieje.");
        }

        if (assetId is { } aid && !await context.Assets.AnyAsync(asset => asset.Id == aid, cancellationToken))
        {
            throw new PlannerValidationException("assetId", "Wybrany składnik majątku nie istnieje.");
        }
    }

    /// <summary>
    /// Uses a precompiled warning delegate with event id 5101 for failed SMTP sends, avoiding
    /// template parsing on every log call.
    /// </summary>
    private static readonly Action<ILogger, Exception?> LogMailFailure = LoggerMessage.Define(
        LogLevel.Warning, new EventId(5101, nameof(PlannerService)),
        "Nie udało się wysłać wiadomości Planera SMTP.");

    private void EnsureSchemaReady()
    {
    }

    private AuthenticatedUser EnsureSession() =>
        userSession.CurrentUser ?? throw new InvalidOperationException("Brak aktywnej sesji użytkownika.");

    private long RequireAccountId() =>
        accountScope.CurrentAccountId ?? throw new InvalidOperationException("Brak wybranego konta organizacji.");

    /// <summary>
    /// Null, empty or whitespace-only input throws under the given field name; otherwise the
    /// trimmed text is returned.
    /// </summary>
    private static string RequireName(string? value, string field)
    {
        var trimmed = value?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
        {
            throw new PlannerValidationException(field, "Nazwa jest wymagana.");
        }

        return trimmed;
    }

    /// <summary>
    /// Turns whitespace-only input into null and otherwise returns the trimmed text.
    /// </summary>
    private static string? TrimOrNull(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Parses a user-typed amount in Polish or English notation. Ordinary and non-breaking spaces
    /// are removed. When both separators appear, the one that comes last is the decimal mark:
    /// "1.234,56" and "1,234.56" both give 1234.56. A lone comma is always treated as a decimal
    /// mark, so "1,234" gives 1.234. A leading sign is dropped, so "-50" yields 50. wholeUnits
    /// reports whether the text had no separator at all.
    /// </summary>
    private static bool TryParseAmountQuery(string text, out decimal amount, out bool wholeUnits)
    {
        amount = 0;
        wholeUnits = false;
        var normalized = text.Trim()
            .Replace("\u00A0", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal);
        if (normalized.Length == 0)
        {
            return false;
        }

        if (normalized[0] is '+' or '-')
        {
            normalized = normalized[1..];
        }
        // A bare sign, or any character other than a digit, comma or dot, rejects the query.
        if (normalized.Length == 0 || !normalized.All(character => char.IsDigit(character) || character is ',' or '.'))
        {
            return false;
        }

        var hasComma = normalized.Contains(',');
        var hasDot = normalized.Contains('.');
        wholeUnits = !hasComma && !hasDot;
        if (hasComma && hasDot)
        {
            if (normalized.LastIndexOf(',') > normalized.LastIndexOf('.'))
            {
                // The comma is last, so dots are thousands separators and are dropped, and the
                // comma becomes the invariant decimal point.
                normalized = normalized.Replace(".", string.Empty, StringComparison.Ordinal).Replace(',', '.');
            }
            else
            {
                normalized = normalized.Replace(",", string.Empty, StringComparison.Ordinal);
            }
            wholeUnits = false;
        }
        else if (hasComma)
        {
            normalized = normalized.Replace(',', '.');
        }

        // Several dots left after normalization, as in "1,2,3", make TryParse fail, so the method
        // returns false.
        return decimal.TryParse(
                   normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out amount)
               && amount >= 0;
    }

    /// <summary>
    /// Formats the due date as yyyy-MM-dd and appends HH:mm only when a time is set.
    /// </summary>
    private static string FormatDue(DateOnly due, TimeOnly? time) =>
        time is { } value ? $"{due:yyyy-MM-dd} {value:HH:mm}" : $"{due:yyyy-MM-dd}";

    /// <summary>
    /// Null becomes NONE. The value is trimmed and upper-cased, so " high " becomes "HIGH" if that
    /// key is in PlannerPriorities.All; any unknown value falls back to NONE.
    /// </summary>
    private static string NormalizePriority(string? value)
    {
        var key = (value ?? "NONE").Trim().ToUpperInvariant();
        return PlannerPriorities.All.Contains(key, StringComparer.Ordinal)
            ? key
            : "NONE";
    }

    /// <summary>
    /// Follows the same rules as NormalizePriority, using PlannerRecurrenceKinds.All with NONE as
    /// the fallback.
    /// </summary>
    private static string NormalizeRecurrence(string? value)
    {
        var key = (value ?? "NONE").Trim().ToUpperInvariant();
        return PlannerRecurrenceKinds.All.Contains(key, StringComparer.Ordinal)
            ? key
            : "NONE";
    }

    /// <summary>
    /// Null or unknown values fall back to STARTTLS; other values are trimmed and upper-cased
    /// before the lookup.
    /// </summary>
    private static string NormalizeMailSecurity(string? value)
    {
        var key = (value ?? "STARTTLS").Trim().ToUpperInvariant();
        return PlannerMailSecurities.All.Contains(key, StringComparer.Ordinal)
            ? key
            : "STARTTLS";
    }

    /// <summary>
    /// The stored password is never exposed; the view only gets a flag saying whether a protected
    /// password exists.
    /// </summary>
    private static PlannerMailSettingsView MapMailView(PlannerMailSettings row) =>
        new(
            row.IsEnabled,
            row.Host,
            row.Port,
            row.Security,
            row.Username,
            !string.IsNullOrEmpty(row.PasswordProtected),
            row.FromAddress,
            row.ToAddress,
            row.DefaultDaysBefore,
            row.SendOnDueDate,
            row.SendOnceOverdue);

    /// <summary>
    /// Sending needs a host, a port from 1 to 65535, and both addresses. IsEnabled and the
    /// credentials are not part of this check.
    /// </summary>
    private static bool IsMailConfigured(PlannerMailSettings settings) =>
        !string.IsNullOrWhiteSpace(settings.Host)
        && settings.Port is > 0 and <= 65535
        && !string.IsNullOrWhiteSpace(settings.FromAddress)
        && !string.IsNullOrWhiteSpace(settings.ToAddress);

    /// <summary>
    /// Rounds midpoints away from zero at two decimals: 2.345 becomes 2.35 and -2.345 becomes
    /// -2.35, not the banker's 2.34.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
