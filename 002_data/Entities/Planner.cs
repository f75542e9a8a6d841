/*
 * Defines the planner's record types: lists, categories, tasks, task-to-transaction links, mail
 * settings and a mail log. All are plain settable properties with no behaviour. Each carries an
 * OrganizationAccountId, and every type except PlannerTaskTransaction also carries a UserId.
 */
namespace NorlaVia.Domain.Entities;

#region Models

public sealed class PlannerList
{
    public long Id { get; set; }
    public long OrganizationAccountId { get; set; }
    public int UserId { get; set; }
    public required string Name { get; set; }
    public string? Color { get; set; }
    public int SortOrder { get; set; }
    public bool IsArchived { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class PlannerCategory
{
    public long Id { get; set; }
    public long OrganizationAccountId { get; set; }
    public int UserId { get; set; }
    public required string Name { get; set; }
    public string? Color { get; set; }
    public int SortOrder { get; set; }
    public bool IsArchived { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class PlannerTask
{
    public long Id { get; set; }
    public long OrganizationAccountId { get; set; }
    public int UserId { get; set; }

    public required string Title { get; set; }

    /// <summary>
    /// Nullable, so a task need not belong to any list.
    /// </summary>
    public long? ListId { get; set; }

    /// <summary>
    /// CategoryId is a long while FinancialCategoryId is an int; the two are separate fields.
    /// </summary>
    public long? CategoryId { get; set; }
    public int? FinancialCategoryId { get; set; }
    public long? ProjectId { get; set; }
    public int? GoalId { get; set; }
    public long? AssetId { get; set; }

    public required string Priority { get; set; }

    /// <summary>
    /// DueDate and DueTime are separate nullable parts, and nothing here stops DueTime being set
    /// while DueDate is null.
    /// </summary>
    public DateOnly? DueDate { get; set; }
    public TimeOnly? DueTime { get; set; }

    public string? Note { get; set; }
    /// <summary>
    /// Stays null while no completion time is stored.
    /// </summary>
    public DateTime? CompletedAt { get; set; }

    /// <summary>
    /// RecurrenceKind is a required string. RecurrenceInterval is a non-nullable int that defaults
    /// to zero, while the weekday mask and end date are optional.
    /// </summary>
    public required string RecurrenceKind { get; set; }
    public int RecurrenceInterval { get; set; }
    public int? RecurrenceWeekdaysMask { get; set; }
    public DateOnly? RecurrenceEndDate { get; set; }
    public string? SeriesId { get; set; }
    public long? SpawnedFromTaskId { get; set; }

    public bool ReminderEnabled { get; set; }
    /// <summary>
    /// A nullable day count; null leaves the task with no reminder offset of its own.
    /// </summary>
    public int? ReminderDaysBefore { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class PlannerTaskTransaction
{
    public long Id { get; set; }
    public long TaskId { get; set; }
    public long TransactionId { get; set; }
    public long OrganizationAccountId { get; set; }
    public DateTime CreatedAt { get; set; }
}

public sealed class PlannerMailSettings
{
    public long Id { get; set; }
    public int UserId { get; set; }
    public long OrganizationAccountId { get; set; }

    public bool IsEnabled { get; set; }

    public required string Host { get; set; }
    public int Port { get; set; }
    public required string Security { get; set; }
    public string? Username { get; set; }
    public string? PasswordProtected { get; set; }
    public string? FromAddress { get; set; }
    public string? ToAddress { get; set; }

    public int DefaultDaysBefore { get; set; }
    public bool SendOnDueDate { get; set; }
    public bool SendOnceOverdue { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class PlannerMailLog
{
    public long Id { get; set; }
    public long TaskId { get; set; }
    /// <summary>
    /// Each row stores a TaskId, a DueDate and a Kind together with SentAt; this type declares no
    /// uniqueness rule among them.
    /// </summary>
    public DateOnly DueDate { get; set; }
    public required string Kind { get; set; }

    public int UserId { get; set; }
    public long OrganizationAccountId { get; set; }

    public DateTime SentAt { get; set; }
}
#endregion
