namespace NorlaVia.Application.Alpha;

// -------------------------------------------------------------------------
// Response DTOs
// -------------------------------------------------------------------------

/// <summary>
/// Wynik pojedynczej oceny alpha opportunity.
/// </summary>
public sealed record AlphaOpportunityStatusResult(
    long CompanyId,
    DateOnly AsOfDate,
    string Status,
    string RuleVersion,
    string? ReasonJson);

/// <summary>
/// Wynik batch oceny.
/// </summary>
public sealed record AlphaOpportunityBatchResult(
    DateOnly AsOfDate,
    int CompaniesEvaluated,
    string RuleVersion,
    string Message);
