/*
 * Immutable positional records that carry rental data: an overview wrapping a summary, property
 * list rows and details, a property draft, asset options and tenant list rows. Being records,
 * instances compare by value.
 */
namespace NorlaVia.Application.Rentals;

public sealed record RentalOverview(
    RentalSummary Summary);

public sealed record RentalPropertyListItem(
    long Id,
    string Name,
    string? Address,
    decimal? AreaM2,
    bool IsActive,
    int ContractsCount,
    int ActiveContractsCount);

public sealed record RentalPropertyDetail(
    long Id,
    string Name,
    string? Address,
    decimal? AreaM2,
    string? Note,
    bool IsActive);

/// <summary>
/// Unlike the detail record, the draft has a nullable Id and an extra nullable AssetId.
/// </summary>
public sealed record RentalPropertyDraft(
    long? Id,
    string Name,
    string? Address,
    decimal? AreaM2,
    string? Note,
    bool IsActive,
    long? AssetId);

public sealed record RentalAssetOption(
    long Id,
    string Label);

public sealed record RentalTenantListItem(
    long Id,
    string TenantType,
    string TypeLabel,
    string Name,
    string? Email,
    string? Phone,
    int ContractsCount,
    int ActiveContractsCount);
