/*
 * Describes how one cost type is charged under a contract: a required method, an optional rate or
 * fixed fee, an application window from AppliesFrom, and an optional initial meter reading.
 */
using System;

namespace NorlaVia.Domain.Entities;

public sealed class RentalContractCost
{
    public long Id { get; set; }
    public long ContractId { get; set; }
    public long CostTypeId { get; set; }
    /// <summary>
    /// Method and Payable are required members, so every object initializer must set them.
    /// </summary>
    public required string Method { get; set; }
    public decimal? Rate { get; set; }
    public decimal? FixedFee { get; set; }
    public DateOnly AppliesFrom { get; set; }
    public DateOnly? AppliesTo { get; set; }
    public required string Payable { get; set; }
    public bool IncludeInInvoice { get; set; }
    public string? Note { get; set; }
    public decimal? MeterInitialReading { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
