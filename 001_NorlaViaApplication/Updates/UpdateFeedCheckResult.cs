/*
 * Outcomes of an update feed check, from skipped or unconfigured through to launched.
 */
namespace NorlaVia.Application.Updates;

public enum UpdateFeedCheckResult
{
    Skipped,
    FeedNotConfigured,
    UpToDate,
    Declined,
    Failed,
    Launched
}
