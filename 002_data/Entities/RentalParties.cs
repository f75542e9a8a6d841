/*
 * Entity classes for rental properties and their tenants. Each row carries both an
 * OrganizationAccountId and the UserId of the user it belongs to, and they are plain property bags
 * with no behaviour.
 */
namespace NorlaVia.Domain.Entities;

public sealed class RentalProperty
{
    public long Id { get; set; }
    public long OrganizationAccountId { get; set; }
    public int UserId { get; set; }
    public required string Name { get; set; }
    public string? Address { get; set; }
    /// <summary>
    /// This is nullable, so a property can be stored without a known floor area.
    /// </summary>
    public decimal? AreaM2 { get; set; }
    public string? Note { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class RentalTenant
{
    public long Id { get; set; }
    public long OrganizationAccountId { get; set; }
    public int UserId { get; set; }
    public required string TenantType { get; set; }
    public required string Name { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Address { get; set; }
    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
