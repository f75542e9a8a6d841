using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>Okno pozycji budżetu (DataContext = BudgetsViewModel).</summary>
public partial class BudgetItemEditorView : UserControl
{
    public BudgetItemEditorView()
    {
        InitializeComponent();
    }
}
