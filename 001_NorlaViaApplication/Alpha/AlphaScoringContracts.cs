/*
 * Immutable positional records carrying per-company score results with contributions, ranking rows
 * with ticker and name, and a per-date batch summary.
 */
namespace NorlaVia.Application.Alpha;

/// <summary>
/// Record equality compares every field, but Contributions is compared by list reference, so two
/// results with equal contribution items in different list instances are unequal.
/// </summary>
public sealed record AlphaMomentumScoreResult(
    long CompanyId,
    DateOnly AsOfDate,
    bool HasScore,
    double ScoreValue,
    double Confidence,
    string Quality,
    string ExplanationJson,
    string ModelName,
    string ModelVersion,
    string RegistryStatus,
    long ModelRegistryId,
    DateTime AvailableAt,
    IReadOnlyList<AlphaScoreContribution> Contributions);

public sealed record AlphaMomentumRankingRow(
    long CompanyId,
    string Ticker,
    string Name,
    double ScoreValue,
    double Confidence,
    string Quality,
    string ExplanationJson);

/// <summary>
/// No constructor logic, so the counts are stored as given and are not checked.
/// </summary>
public sealed record AlphaScoringBatchResult(
    DateOnly AsOfDate,
    int CompaniesScored,
    int CompaniesMissing,
    string ModelVersion,
    string Message);
