/*
 * Immutable summary row for one rental contract, holding both a raw status and its display label,
 * rent with currency, and dates.
 */
namespace NorlaVia.Application.Rentals;

public sealed record RentalContractListItem(
    long Id,
    string ContractNo,
    string PropertyName,
    string TenantName,
    string Status,
    string StatusLabel,
    decimal RentAmount,
    string Currency,
    DateOnly DateStart,
    DateOnly? DateEnd,
    bool IsIndefinite,
    int PaymentDay);
