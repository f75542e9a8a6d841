namespace NorlaVia.Application.Rentals;

/// <summary>
/// Read-side projection of a rental contract cost line. Money fields are nullable decimals
/// (null meaning "not applicable for this payable" rather than zero).
/// </summary>
public sealed record RentalContractCostDetail(
    long Id,
    long CostTypeId,
    string CostTypeName,
    string Method,
    decimal? Rate,
    decimal? FixedFee,
    DateOnly AppliesFrom,
    DateOnly? AppliesTo,
    string Payable,
    bool IncludeInInvoice,
    decimal? MeterInitialReading,
    string? Note);

/// <summary>
/// Draft of a line being created or edited on the rental-contract form. Money fields are nullable
/// decimals (null = not applicable for this payable kind). AppliesFrom is the start of the
/// rule's validity interval; null AppliesTo means open-ended. <see cref="Id"/> is null when
/// adding a new line.
/// </summary>
public sealed record RentalContractCostDraft(
    long? Id,
    long CostTypeId,
    string Method,
    decimal? Rate,
    decimal? FixedFee,
    DateOnly AppliesFrom,
    DateOnly? AppliesTo,
    string Payable,
    bool IncludeInInvoice,
    decimal? MeterInitialReading,
    string? Note);
