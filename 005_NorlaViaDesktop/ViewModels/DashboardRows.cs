namespace NorlaVia.Desktop.ViewModels;

/// <summary>
/// Read-only projection rows for the Dashboard panel's tables.
/// </summary>
public sealed record DashboardTransactionRow(
    string Date,
    string Type,
    string Amount,
    string Account,
    string Details,
    string Tone,
    string TypeGlyph);

/// <summary>
/// Payment row for the Dashboard tables. Every field is a string, so dates and amounts arrive
/// already formatted, as in DashboardTransactionRow.
/// </summary>
public sealed record DashboardPaymentRow(
    string Date,
    string Category,
    string Amount,
    string Badge,
    string BadgeTone,
    string AmountTone);

/// <summary>
/// View-model projection of a net-worth change for display inside the
/// Dynamics tile. Change and percent are carried as preformatted text so
/// the XAML binding stays straightforward.
/// </summary>
public sealed record NetWorthChangeRowVm(
    string Label,
    string ChangeText,
    string PercentText,
    bool HasPercent,
    string Tone);
