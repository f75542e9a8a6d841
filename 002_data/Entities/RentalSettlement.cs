/*
 * Holds one contract's settlement for a period stored as separate year and month numbers, with a
 * required status and a total amount.
 */
using System;

namespace NorlaVia.Domain.Entities;

public sealed class RentalSettlement
{
    public long Id { get; set; }
    public long ContractId { get; set; }
    public int PeriodYear { get; set; }
    public int PeriodMonth { get; set; }
    public required string Status { get; set; }
    public decimal TotalAmount { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
