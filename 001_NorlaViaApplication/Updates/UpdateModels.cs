/*
 * Models for reporting an update run. A progress snapshot turns step counts into a clamped
 * fraction and maps known step keys to Polish labels. A mutable report collects status, paths,
 * timing, failure details, per-step results and warnings.
 */
using System.Text.Json.Serialization;

namespace NorlaVia.Application.Updates;

public sealed record UpdateProgress(
    string Step,
    string DisplayName,
    string StatusText,
    int CurrentStep,
    int TotalSteps,
    bool IsIndeterminate = false,
    bool IsFinished = false,
    bool IsFailed = false)
{
    /// <summary>
    /// For example, 3 of 4 gives 0.75 and 5 of 4 clamps to 1.0; a TotalSteps of zero or less gives
    /// 0 instead of dividing.
    /// </summary>
    public double Fraction => TotalSteps > 0 ? Math.Clamp((double)CurrentStep / TotalSteps, 0.0, 1.0) : 0;

    /// <summary>
    /// Unknown step keys fall back to the key itself, so a new step still shows something.
    /// </summary>
    public static string GetDisplayName(string step) => step switch
    {
        "download_package" => "Pobieranie aktualizacji",
        "starting" => "Przygotowanie",
        "validate_package" => "Weryfikacja paczki",
        "precheck" => "Sprawdzanie środowiska",
        "backup_database" => "Kopia zapasowa bazy",
        "stage_package" => "Rozpakowywanie paczki",
        "dry_run_migrations" => "Test migracji (dry-run)",
        "wait_for_application" => "Oczekiwanie na zamknięcie aplikacji",
        "backup_files" => "Kopia zapasowa plików",
        "deploy_files" => "Instalacja plików",
        "migrate_database" => "Migracja bazy danych",
        "verify" => "Weryfikacja instalacji",
        "rollback" => "Przywracanie poprzedniej wersji",
        "completed" => "Zakończono",
        _ => step
    };
}

public sealed class UpdateExecutionReport
{
    public required string RunId { get; init; }
    /// <summary>
    /// Status and the finish and failure fields are settable as the run progresses, while the start
    /// context is fixed at creation.
    /// </summary>
    public required UpdateExecutionStatus Status { get; set; }
    public required string VersionBefore { get; init; }
    public string? VersionAfter { get; set; }
    public required string PackagePath { get; init; }
    public required string ApplicationDirectory { get; init; }
    public required string DatabasePath { get; init; }
    public required string BackupDirectory { get; init; }
    public required DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset? FinishedAt { get; set; }
    public string? FailureStep { get; set; }
    public string? FailureMessage { get; set; }
    public bool RollbackExecuted { get; set; }
    /// <summary>
    /// Each report gets its own lists with no setter, so callers append to them rather than replace
    /// them.
    /// </summary>
    public IList<UpdateStepResult> Steps { get; } = new List<UpdateStepResult>();
    public IList<string> Warnings { get; } = new List<string>();
}
