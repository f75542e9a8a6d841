using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>Finanse → Konta i karty: lista kont i kart wybranego konta.</summary>
public partial class AccountsView : UserControl
{
    public AccountsView()
    {
        InitializeComponent();
    }
}
