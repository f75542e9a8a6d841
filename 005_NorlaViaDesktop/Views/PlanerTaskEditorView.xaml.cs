/*
 * Code-behind for a task editor view that starts the transaction search of its PlanerViewModel
 * when Enter is pressed in the search box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorlaVia.Desktop.ViewModels;

namespace NorlaVia.Desktop.Views;

public partial class PlanerTaskEditorView : UserControl
{
    public PlanerTaskEditorView()
    {
        InitializeComponent();
    }

    private void TxnSearch_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not PlanerViewModel vm)
        {
            return;
        }

        // Enter is marked handled even when the command cannot execute, so the key goes no
        // further. The search task is not awaited.
        e.Handled = true;
        if (vm.SearchTransactionsCommand.CanExecute(null))
        {
            _ = vm.SearchTransactionsCommand.ExecuteAsync(null);
        }
    }
}
