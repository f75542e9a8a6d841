using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>Okno edycji karty płatniczej (DataContext = AccountsViewModel).</summary>
public partial class AccountCardEditorView : UserControl
{
    public AccountCardEditorView()
    {
        InitializeComponent();
    }
}
