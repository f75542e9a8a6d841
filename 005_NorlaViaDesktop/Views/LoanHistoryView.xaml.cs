/*
 * Loan history view with no code beyond building its XAML.
 */
using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

public partial class LoanHistoryView : UserControl
{
    public LoanHistoryView()
    {
        InitializeComponent();
    }
}
