using System.Data;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Persistence;

/// <summary>
/// Idempotent DDL for the planner (planner_* tables), for databases created before the module.
/// Column names follow the EF mapping of <see cref="BranotoDbContext"/>.
/// </summary>
internal static class PlanerSchema
{
    /// <summary>
    /// One multi-statement command, relying on the provider to run each statement in order. Every
    /// statement is IF NOT EXISTS, so reruns are no-ops and never add columns to tables that
    /// already exist.
    /// </summary>
    public static async Task EnsureAsync(BranotoDbContext context, CancellationToken cancellationToken = default)
    {
        var connection = context.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
        }

        await using var create = connection.CreateCommand();
        // No foreign keys or unique keys are declared here. Cleanup falls to the service, for
        // example UncompleteTaskAsync removing planner_mail_logs rows before deleting a task, and
        // so does one-send-per-reminder, through the lookup in TrySendReminderAsync.
        // password_protected holds only SecretProtector output.
        create.CommandText = """
            CREATE TABLE IF NOT EXISTS planner_lists (
                id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                account_id INTEGER NOT NULL,
                user_id INTEGER NOT NULL,
                name TEXT NOT NULL,
                color TEXT NULL,
                sort_order INTEGER NOT NULL DEFAULT 0,
                is_archived INTEGER NOT NULL DEFAULT 0,
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS planner_categories (
                id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                account_id INTEGER NOT NULL,
                user_id INTEGER NOT NULL,
                name TEXT NOT NULL,
                color TEXT NULL,
                sort_order INTEGER NOT NULL DEFAULT 0,
                is_archived INTEGER NOT NULL DEFAULT 0,
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS planner_tasks (
                id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                account_id INTEGER NOT NULL,
                user_id INTEGER NOT NULL,
                title TEXT NOT NULL,
                list_id INTEGER NULL,
                category_id INTEGER NULL,
                financial_category_id INTEGER NULL,
                project_id INTEGER NULL,
                goal_id INTEGER NULL,
                asset_id INTEGER NULL,
                priority TEXT NOT NULL,
                due_date TEXT NULL,
                due_time TEXT NULL,
                note TEXT NULL,
                completed_at TEXT NULL,
                recurrence_kind TEXT NOT NULL,
                recurrence_interval INTEGER NOT NULL DEFAULT 1,
                recurrence_weekdays_mask INTEGER NULL,
                recurrence_end_date TEXT NULL,
                series_id TEXT NULL,
                spawned_from_task_id INTEGER NULL,
                reminder_enabled INTEGER NOT NULL DEFAULT 0,
                reminder_days_before INTEGER NULL,
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS planner_task_transactions (
                id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                task_id INTEGER NOT NULL,
                transaction_id INTEGER NOT NULL,
                account_id INTEGER NOT NULL,
                created_at TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS planner_mail_settings (
                id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                user_id INTEGER NOT NULL,
                account_id INTEGER NOT NULL,
                is_enabled INTEGER NOT NULL DEFAULT 0,
                host TEXT NOT NULL,
                port INTEGER NOT NULL,
                security TEXT NOT NULL,
                username TEXT NULL,
                password_protected TEXT NULL,
                from_address TEXT NULL,
                to_address TEXT NULL,
                default_days_before INTEGER NOT NULL DEFAULT 0,
                send_on_due_date INTEGER NOT NULL DEFAULT 0,
                send_once_overdue INTEGER NOT NULL DEFAULT 0,
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS planner_mail_logs (
                id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                task_id INTEGER NOT NULL,
                due_date TEXT NOT NULL,
                kind TEXT NOT NULL,
                user_id INTEGER NOT NULL,
                account_id INTEGER NOT NULL,
                sent_at TEXT NOT NULL
            );
            """;
        await create.ExecuteNonQueryAsync(cancellationToken);
    }
}
