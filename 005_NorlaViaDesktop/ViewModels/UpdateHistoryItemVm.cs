/*
 * An immutable display row for one update-history entry, held entirely as text.
 */
namespace NorlaVia.Desktop.ViewModels;

public sealed record UpdateHistoryItemVm(
    string When,
    string Transition,
    string Status,
    string Tone);
