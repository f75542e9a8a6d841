/*
 * An asynchronous database check returns a record of availability, a message and missing table
 * names, built through a success factory and a failure factory.
 */
namespace NorlaVia.Application.Abstractions;

public interface IDatabaseProbe
{
    Task<DatabaseProbeResult> CheckAsync(CancellationToken cancellationToken = default);
}

public sealed record DatabaseProbeResult(
    bool IsAvailable,
    string Message,
    IReadOnlyCollection<string> MissingTables)
{
    public static DatabaseProbeResult Available()
    {
        return new DatabaseProbeResult(
            true,
            "Baza danych jest dostępna i ma wymagany schemat.",
            Array.Empty<string>());
    }

    public static DatabaseProbeResult Unavailable(
        string message,
        IReadOnlyCollection<string>? missingTables = null)
    {
        // A null list is replaced by an empty array, so callers can enumerate MissingTables
        // without a null check.
        return new DatabaseProbeResult(false, message, missingTables ?? Array.Empty<string>());
    }
}
