using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>Konfiguracja → Reguły budżetowe: lista reguł cyklicznych.</summary>
public partial class BudgetRulesView : UserControl
{
    public BudgetRulesView()
    {
        InitializeComponent();
    }
}
