/*
 * Same cost type fields as the detail record, except Id may be null.
 */
namespace NorlaVia.Application.Rentals;

public sealed record RentalCostTypeDraft(
    long? Id,
    string Name,
    string Kind,
    string Unit,
    bool IsEnabled,
    int SortOrder);
