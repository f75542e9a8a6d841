/*
 * Settlement list row with contract, property and tenant names, period and status each paired with
 * a label, and total.
 */
namespace NorlaVia.Application.Rentals;

public sealed record RentalSettlementListItem(
    long Id,
    long ContractId,
    string ContractNo,
    string PropertyName,
    string TenantName,
    int PeriodYear,
    int PeriodMonth,
    string PeriodLabel,
    string Status,
    string StatusLabel,
    decimal TotalAmount);
