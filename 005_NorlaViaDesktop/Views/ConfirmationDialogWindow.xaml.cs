using System.Windows;

namespace NorlaVia.Desktop.Views;

/// <summary>
/// Wspólne okno potwierdzenia (<see cref="Ui.ConfirmDialog"/>): model wypełniany przed ShowDialog.
/// </summary>
public partial class ConfirmationDialogWindow : Window
{
    public ConfirmationDialogWindow()
    {
        InitializeComponent();
    }

    public ConfirmationDialogModel Model { get; } = new();

    public bool Confirmed { get; private set; }

    protected override void OnSourceInitialized(EventArgs e)
    {
        // Model nie zgłasza zmian: wiązania czytają go, gdy jest już wypełniony.
        DataContext = Model;
        base.OnSourceInitialized(e);
    }

    private void OnConfirmClicked(object sender, RoutedEventArgs e)
    {
        Confirmed = true;
        DialogResult = true;
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        Confirmed = false;
        DialogResult = false;
    }
}
