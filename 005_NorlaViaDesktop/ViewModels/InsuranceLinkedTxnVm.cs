/*
 * Immutable display row for a linked transaction, every field preformatted as text.
 */
namespace NorlaVia.Desktop.ViewModels;

public sealed record InsuranceLinkedTxnVm(string Date, string Type, string Category, string AmountText);
