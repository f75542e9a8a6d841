/*
 * Declares two immutable records: one holding an asset's editable fields, one a flattened row of
 * an item's values.
 */
namespace NorlaVia.Application.Assets;

/// <summary>
/// Record equality compares PfAccountIds by reference, so two drafts with equal ID lists in
/// different instances are not equal.
/// </summary>
public sealed record AssetDraft(
    long? Id,
    string Name,
    string AssetType,
    string? VehicleKind,
    string? Description,
    string Currency,
    decimal? EstimatedValue,
    DateOnly? ValueDate,
    DateOnly? PurchaseDate,
    decimal? PurchaseValue,
    long? LoanId,
    bool IsActive,
    int SortOrder,
    string? Address,
    string? City,
    string? PostalCode,
    string? LandRegister,
    decimal? AreaSqm,
    int? RoomsCount,
    string? Floor,
    bool? HasParking,
    string? RegistrationNumber,
    string? VehicleCardNumber,
    IReadOnlyList<int> PfAccountIds);

/// <summary>
/// LoanOutstanding may be null, while EstimatedValue and NetValue always carry a number.
/// </summary>
public sealed record WealthItem(
    long Id,
    string Kind,
    string Name,
    string AssetType,
    string TypeLabel,
    decimal EstimatedValue,
    decimal NetValue,
    decimal? LoanOutstanding,
    string Currency,
    bool IsActive);
