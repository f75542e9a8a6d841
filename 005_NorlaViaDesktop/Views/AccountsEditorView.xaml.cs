using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>Okno edycji konta (DataContext = AccountsViewModel).</summary>
public partial class AccountsEditorView : UserControl
{
    public AccountsEditorView()
    {
        InitializeComponent();
    }
}
