/*
 * Declares the planner. Lists and categories can be archived or deleted, and tasks are filtered by
 * a filter string plus optional list, category and priority sets. Tasks can be completed and
 * uncompleted and linked to financial transactions. Mail reminders have settings, a test send and
 * a due reminder run. PlannerMailLogKinds holds three uppercase kind strings.
 */
namespace NorlaVia.Application.Planner;

public interface IPlannerService
{
    Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default);

    Task<PlannerFormOptions> GetFormOptionsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// includeArchived defaults to false for both lists and categories.
    /// </summary>
    Task<IReadOnlyList<PlannerListItem>> ListListsAsync(bool includeArchived = false, CancellationToken cancellationToken = default);

    Task<PlannerListItem> SaveListAsync(PlannerListDraft draft, CancellationToken cancellationToken = default);

    /// <summary>
    /// One call covers both directions through the archived flag, and ArchiveCategoryAsync works
    /// the same way.
    /// </summary>
    Task ArchiveListAsync(long id, bool archived, CancellationToken cancellationToken = default);

    Task DeleteListAsync(long id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PlannerCategoryItem>> ListCategoriesAsync(bool includeArchived = false, CancellationToken cancellationToken = default);

    Task<PlannerCategoryItem> SaveCategoryAsync(PlannerCategoryDraft draft, CancellationToken cancellationToken = default);

    Task ArchiveCategoryAsync(long id, bool archived, CancellationToken cancellationToken = default);

    Task DeleteCategoryAsync(long id, CancellationToken cancellationToken = default);

    /// <summary>
    /// filter is required, while the three narrowing collections are nullable and default to null.
    /// List and category ids are long, and priorities are strings.
    /// </summary>
    Task<IReadOnlyList<PlannerTaskListItem>> ListTasksAsync(
        string filter,
        IReadOnlyCollection< long >? listIds = null,
        IReadOnlyCollection<long>? categoryIds = null,
        IReadOnlyCollection<string>? priorities = null,
        CancellationToken cancellationToken = default);

    Task<PlannerTaskDetail?> GetTaskAsync(long id, CancellationToken cancellationToken = default);

    Task<PlannerTaskDetail> SaveTaskAsync(PlannerTaskDraft draft, CancellationToken cancellationToken = default);

    Task DeleteTaskAsync(long id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Completion and its undo each return a result type rather than no value.
    /// </summary>
    Task<PlannerCompleteResult> CompleteTaskAsync(long id, CancellationToken cancellationToken = default);

    Task<PlannerUncompleteResult> UncompleteTaskAsync(long id, CancellationToken cancellationToken = default);

    /// <summary>
    /// A link is keyed by a long task id and a long transaction id, and UnlinkTransactionAsync
    /// takes the same pair.
    /// </summary>
    Task LinkTransactionAsync(long taskId, long transactionId, CancellationToken cancellationToken = default);

    Task UnlinkTransactionAsync(long taskId, long transactionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// financialCategoryId is an int named for financial categories, unlike the long planner
    /// category ids.
    /// </summary>
    Task<IReadOnlyList<PlannerTransactionCandidate>> SearchTransactionsAsync(
        string query,
        int? financialCategoryId = null,
        CancellationToken cancellationToken = default);

    Task<PlannerMailSettingsView> GetMailSettingsAsync(CancellationToken cancellationToken = default);

    Task<PlannerMailSettingsView> SaveMailSettingsAsync(PlannerMailSettingsDraft draft, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a tuple of a success flag and a message, so a failed test send is reported as a
    /// value.
    /// </summary>
    Task<(bool Success, string Message)> SendTestMailAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The reminder run returns an int.
    /// </summary>
    Task<int> ProcessDueRemindersAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// ON_DUE contains an underscore, so compare against these fields rather than retyping the strings.
/// </summary>
public static class PlannerMailLogKinds
{
    public const string Before = "BEFORE";
    public const string OnDue = "ON_DUE";
    public const string Overdue = "OVERDUE";
}
