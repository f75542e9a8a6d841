namespace NorlaVia.Application.Insurance;

/// <summary>
/// Szczegóły ubezpieczenia oraz lista transakcji powiązanych z jego polisą.
/// </summary>
public sealed record InsuranceDetail(
    long Id,
    string Name,
    string InsuranceType,
    string InsurerName,
    string PolicyNumber,
    DateOnly? StartDate,
    DateOnly? EndDate,
    decimal? PremiumAmount,
    string Currency,
    long? AssetId,
    string? AssetName,
    bool ReminderEnabled,
    bool IsActive,
    string Note,
    IReadOnlyList<InsuranceLinkedTransaction> LinkedTransactions);
