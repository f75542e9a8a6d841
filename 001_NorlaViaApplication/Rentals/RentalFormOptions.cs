/*
 * Immutable records that bundle code lists, named entities, active contracts, enabled cost types,
 * unlinked assets and a default currency string into one value.
 */
namespace NorlaVia.Application.Rentals;

public sealed record RentalFormOptions(
    IReadOnlyList<string> ContractStatuses,
    IReadOnlyList<string> TenantTypes,
    IReadOnlyList<string> CostKinds,
    IReadOnlyList<string> CostMethods,
    IReadOnlyList<string> SettlementStatuses,
    IReadOnlyList<RentalNamedOption> Properties,
    IReadOnlyList<RentalNamedOption> Tenants,
    IReadOnlyList<RentalContractOption> ActiveContracts,
    IReadOnlyList<RentalCostTypeOption> EnabledCostTypes,
    IReadOnlyList<RentalAssetOption> UnlinkedAssets,
    string DefaultCurrency);

/// <summary>
/// Kind is a plain string, so nothing here limits it to the CostKinds values.
/// </summary>
public sealed record RentalCostTypeOption(long Id, string Name, string Kind);
