/*
 * Immutable records carry rental settlement data: a settlement for one contract and period with
 * its line items, quantity inputs per cost type for the calculation, and id-and-text pairs for
 * option lists.
 */
namespace NorlaVia.Application.Rentals;

/// <summary>
/// CostTypeId, RateSnapshot and Quantity are nullable, so an item may carry only a label and its
/// Amount.
/// </summary>
public sealed record RentalSettlementItemDetail(
    long Id,
    long? CostTypeId,
    string Label,
    string MethodSnapshot,
    decimal? RateSnapshot,
    decimal? Quantity,
    decimal Amount,
    string? Note);


public sealed record RentalSettlementDetail(
    long Id,
    long ContractId,
    int PeriodYear,
    int PeriodMonth,
    string Status,
    decimal TotalAmount,
    decimal RentAmount,
    decimal RentTax,
    decimal RentNet,
    IReadOnlyList<RentalSettlementItemDetail> Items);

/// <summary>Quantity input needed for the backend settlement calculation.</summary>
public sealed record RentalSettlementQuantityInput(
    long CostTypeId,
    string Label,
    string Method,
    string Unit,
    decimal? Rate,
    decimal? PreviousMeterReading,
    decimal? CurrentValue);

public sealed record RentalNamedOption(long Id, string Name);
public sealed record RentalContractOption(long Id, string Label);
