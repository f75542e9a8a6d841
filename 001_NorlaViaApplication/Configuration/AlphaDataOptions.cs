/*
 * Settings bound from the AlphaData section for a market-data provider: base URL, API key,
 * exchange code, request pacing and timeout.
 */
namespace NorlaVia.Application.Configuration;

public sealed class AlphaDataOptions
{
    public const string SectionName = "AlphaData";

    public string Provider { get; init; } = "eodhd";
    public string BaseUrl { get; init; } = "https://eodhd.com/api/";
    public string? ApiKey { get; init; }
    public string ExchangeCode { get; init; } = "WAR";
    public int RateLimitPerMinute { get; init; } = 60;
    public int RequestDelayMs { get; init; } = 200;
    public int TimeoutSeconds { get; init; } = 30;

    /// <summary>
    /// Null, empty or whitespace-only keys all count as absent.
    /// </summary>
    public bool HasApiKey => !string.IsNullOrWhiteSpace(ApiKey);
}
