namespace NorlaVia.Application.Configuration;

public sealed class PriceImportOptions
{
    public const string SectionName = "Prices";

    public bool Enabled { get; init; } = true;
    /// <summary>
    /// Held as text, so its format is not checked here.
    /// </summary>
    public string ScheduleTime { get; init; } = "07:00";
    public string? ApiKey { get; init; }
    /// <summary>
    /// 24 * 60 * 60 = 86400 seconds, one day.
    /// </summary>
    public int CacheTtlSeconds { get; init; } = 24 * 60 * 60;
    public string Scope { get; init; } = "used";
    public int MaxRetries { get; init; } = 3;
    public int StooqTimeoutSeconds { get; init; } = 15;
    /// <summary>
    /// Bazowe opóźnienie retry (ms).
    /// </summary>
    public int RetryDelayMs { get; init; } = 500;
    /// <summary>
    /// Minimalne odstępy (ms) między kolejnymi zapytaniami.
    /// </summary>
    public int RequestDelayMs { get; init; } = 200;
}
