/*
 * Puts the property, tenant, contract and settlement counts and the rent and settlement totals in
 * one record.
 */
namespace NorlaVia.Application.Rentals;

public sealed record RentalSummary(
    int PropertiesCount,
    int ActiveProperties,
    int TenantsCount,
    int ContractsCount,
    int ActiveContracts,
    decimal ActiveRentTotal,
    int SettlementsCount,
    int DraftSettlements,
    decimal SettlementsTotal);
