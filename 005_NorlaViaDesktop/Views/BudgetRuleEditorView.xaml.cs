using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>Okno reguły budżetowej (DataContext = BudgetRulesViewModel).</summary>
public partial class BudgetRuleEditorView : UserControl
{
    public BudgetRuleEditorView()
    {
        InitializeComponent();
    }
}
