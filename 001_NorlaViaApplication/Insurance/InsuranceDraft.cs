namespace NorlaVia.Application.Insurance;

/// <summary>
/// Dane formularza ubezpieczenia.
/// </summary>
public sealed record InsuranceDraft(
    long? Id,
    string Name,
    string InsuranceType,
    string InsurerName,
    string PolicyNumber,
    DateOnly? StartDate,
    DateOnly? EndDate,
    decimal? PremiumAmount,
    string Currency,
    long? AssetId,
    bool ReminderEnabled,
    bool IsActive,
    string Note);
