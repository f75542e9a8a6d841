/*
 * Immutable record holding one stored rental cost type, identified by Id.
 */
namespace NorlaVia.Application.Rentals;

public sealed record RentalCostTypeDetail(
    long Id,
    string Name,
    string Kind,
    string Unit,
    bool IsEnabled,
    int SortOrder);
