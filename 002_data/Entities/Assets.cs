/*
 * Holds owned assets and links them to financial accounts: Asset keeps general value and purchase
 * data plus optional property and vehicle details, and AssetPfAccount pairs an asset's long Id
 * with a FinancialAccount's int Id.
 */
namespace NorlaVia.Domain.Entities;

public sealed class Asset
{
    public long Id { get; set; }
    public long OrganizationAccountId { get; set; }
    public int UserId { get; set; }
    public required string Name { get; set; }
    public required string AssetType { get; set; }
    public string? VehicleKind { get; set; }
    public string? Description { get; set; }
    public required string Currency { get; set; }
    /// <summary>
    /// Estimated and purchase values are nullable decimals, each with its own optional date, so an
    /// asset can be recorded before any valuation.
    /// </summary>
    public decimal? EstimatedValue { get; set; }
    public DateOnly? ValueDate { get; set; }
    public DateOnly? PurchaseDate { get; set; }
    public decimal? PurchaseValue { get; set; }
    public long? LoanId { get; set; }
    public long? RentalPropertyId { get; set; }
    public bool IsActive { get; set; }
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// All property and vehicle detail fields are nullable, letting one class cover every asset
    /// type.
    /// </summary>
    public decimal? AreaSqm { get; set; }
    public int? RoomsCount { get; set; }
    public string? Floor { get; set; }
    public bool? HasParking { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? PostalCode { get; set; }
    public string? LandRegister { get; set; }
    public string? RegistrationNumber { get; set; }
    public string? VehicleCardNumber { get; set; }
}

public sealed class AssetPfAccount
{
    public long Id { get; set; }
    public long AssetId { get; set; }
    public int FinancialAccountId { get; set; }
    public DateTime CreatedAt { get; set; }
}
