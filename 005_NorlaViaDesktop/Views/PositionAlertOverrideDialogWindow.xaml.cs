using System.Globalization;
using System.Windows;

namespace NorlaVia.Desktop.Views;

/// <summary>
/// Nadpisanie progu alertu strat dla jednej pozycji (Inwestycje → Alerty strat).
/// </summary>
public partial class PositionAlertOverrideDialogWindow : Window
{
    public enum DialogResultKind
    {
        Save,
        Clear
    }

    public PositionAlertOverrideDialogWindow()
    {
        InitializeComponent();
    }

    public DialogResultKind ResultKind { get; private set; }

    public bool AlertEnabled { get; private set; }

    public decimal? DropPct { get; private set; }

    public void Initialize(string symbol, string? instrumentName, decimal defaultDropPct, bool enabled, decimal? dropPct)
    {
        var pl = CultureInfo.GetCultureInfo("pl-PL");
        HeadlineText.Text = string.IsNullOrWhiteSpace(instrumentName) ? symbol : $"{symbol} · {instrumentName}";
        DefaultText.Text = $"Próg domyślny: {defaultDropPct.ToString("0.##", pl)}% spadku względem średniej ceny zakupu.";
        EnabledCheckBox.IsChecked = enabled;
        DropPctTextBox.Text = dropPct?.ToString("0.##", pl) ?? string.Empty;
    }

    private void OnSaveClicked(object sender, RoutedEventArgs e)
    {
        var text = DropPctTextBox.Text.Trim();
        decimal? dropPct = null;
        if (text.Length > 0)
        {
            if (!decimal.TryParse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed))
            {
                ErrorText.Text = "Podaj próg jako liczbę, np. 15 lub 12,5.";
                return;
            }

            dropPct = parsed;
        }

        AlertEnabled = EnabledCheckBox.IsChecked == true;
        DropPct = dropPct;
        ResultKind = DialogResultKind.Save;
        DialogResult = true;
    }

    private void OnClearClicked(object sender, RoutedEventArgs e)
    {
        ResultKind = DialogResultKind.Clear;
        DialogResult = true;
    }
}
