/*
 * Positional records carrying daily price bars, computed features and computation summaries; the
 * generic wrapper pairs any item list with feed metadata.
 */
namespace NorlaVia.Application.Alpha;

public sealed record AlphaFeedListResult<T>(
    IReadOnlyList<T> Items,
    AlphaFeedMeta Meta);

/// <summary>
/// AdjClose and Volume are nullable, so a bar may omit either.
/// </summary>
public sealed record AlphaBarPoint(
    DateOnly BarDate,
    double Open,
    double High,
    double Low,
    double Close,
    double? AdjClose,
    double? Volume,
    DateTime AvailableAt);

public sealed record AlphaComputedFeature(
    string FeatureName,
    double? FeatureValue,
    DateTime AvailableAt,
    string Quality,
    double? Confidence);

public sealed record AlphaFeatureComputeResult(
    long CompanyId,
    DateOnly AsOfDate,
    int FeaturesUpserted,
    int FeaturesMissing,
    string ModelVersion,
    string Message);
