using System.Windows;

namespace NorlaVia.Desktop.Views;

/// <summary>Okno edytora transakcji; DataContext = TransactionsViewModel (pola edytora i polecenia zapisu).</summary>
public partial class TransactionEditorWindow : Window
{
    public TransactionEditorWindow()
    {
        InitializeComponent();
    }
}
