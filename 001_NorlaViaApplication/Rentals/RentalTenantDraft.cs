/*
 * Tenant fields matching RentalTenantDetail, except that Id here may be null.
 */
namespace NorlaVia.Application.Rentals;

public sealed record RentalTenantDraft(
    long? Id,
    string TenantType,
    string Name,
    string? Email,
    string? Phone,
    string? Address,
    string? Note);
