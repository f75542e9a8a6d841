/*
 * Records a lease linking an organization account, user, property and tenant, with term dates,
 * status, rent in a named currency, a payment day and optional deposit details.
 */
using System;

namespace NorlaVia.Domain.Entities;

public sealed class RentalLease
{
    public long Id { get; set; }
    public long OrganizationAccountId { get; set; }
    public int UserId { get; set; }
    public long PropertyId { get; set; }
    public long TenantId { get; set; }
    public string? ContractNo { get; set; }
    public DateOnly? DateSigned { get; set; }
    public DateOnly DateStart { get; set; }
    public DateOnly? DateEnd { get; set; }
    public bool IsIndefinite { get; set; }
    /// <summary>
    /// Status and Currency are required members, so every object initializer must set them.
    /// </summary>
    public required string Status { get; set; }
    public decimal RentAmount { get; set; }
    public required string Currency { get; set; }
    public int PaymentDay { get; set; }
    public decimal? DepositAmount { get; set; }
    public bool DepositPaid { get; set; }
    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
