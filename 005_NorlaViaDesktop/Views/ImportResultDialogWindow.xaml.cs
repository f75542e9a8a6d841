/*
 * Shows an import result from Model, which is the window's DataContext, and records the user's
 * choice in ChosenAction. The close button, Escape and the view-transactions button each set
 * ChosenAction, set DialogResult to true and close the window. Callers therefore tell the choices
 * apart through ChosenAction, not DialogResult. Dragging the title bar with the left button moves
 * the window.
 */
using System.Windows;
using System.Windows.Input;
using NorlaVia.Desktop.Ui;

namespace NorlaVia.Desktop.Views;

public partial class ImportResultDialogWindow : Window
{
    public ImportResultDialogWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The getter casts DataContext, so a DataContext of another type throws InvalidCastException.
    /// </summary>
    public ImportResultDialogModel Model
    {
        get => (ImportResultDialogModel)DataContext;
        set => DataContext = value;
    }

    /// <summary>
    /// Keeps its default value if the window closes without using a button or Escape.
    /// </summary>
    public ImportResultDialogAction ChosenAction { get; private set; }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Domyślna akcja = "Zamknij".
        CloseButton.Focus();
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        ChosenAction = ImportResultDialogAction.Close;
        DialogResult = true;
        Close();
    }

    private void OnViewTransactionsClicked(object sender, RoutedEventArgs e)
    {
        ChosenAction = ImportResultDialogAction.ViewTransactions;
        DialogResult = true;
        Close();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            ChosenAction = ImportResultDialogAction.Close;
            DialogResult = true;
            Close();
            // Marking the key handled stops Escape from reaching other handlers.
            e.Handled = true;
        }
    }

    private void OnTitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove only works while the left button is pressed, so other buttons are ignored.
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }
}
