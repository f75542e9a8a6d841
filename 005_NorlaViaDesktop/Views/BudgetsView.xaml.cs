using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>Finanse → Budżet miesięczny: plan i wykonanie przychodów i wydatków.</summary>
public partial class BudgetsView : UserControl
{
    public BudgetsView()
    {
        InitializeComponent();
    }
}
