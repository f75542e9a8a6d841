/*
 * Holds the string keys of two catalog features as shared constants.
 */
namespace NorlaVia.Infrastructure.Alpha.Scoring;

internal static class AlphaFeatureCatalogNames
{
 public const string Ma50 = "ma_50";
 public const string Ma200 = "ma_200";
}
