/*
 * Loan simulation view; the constructor only builds its XAML.
 */
using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

public partial class LoanSimulationView : UserControl
{
    public LoanSimulationView()
    {
        InitializeComponent();
    }
}
