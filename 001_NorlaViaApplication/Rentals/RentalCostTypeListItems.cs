/*
 * List row for a cost type, adding a KindLabel and ContractCostsCount.
 */
namespace NorlaVia.Application.Rentals;

public sealed record RentalCostTypeListItem(
    long Id,
    string Name,
    string Kind,
    string KindLabel,
    string Unit,
    bool IsEnabled,
    int SortOrder,
    int ContractCostsCount);
