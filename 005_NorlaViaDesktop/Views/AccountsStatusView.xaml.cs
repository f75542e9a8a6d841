using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>Finanse → Stan kont: konta, karty kredytowe i kredyty z historią konta.</summary>
public partial class AccountsStatusView : UserControl
{
    public AccountsStatusView()
    {
        InitializeComponent();
    }
}
