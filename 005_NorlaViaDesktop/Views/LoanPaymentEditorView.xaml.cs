/*
 * Loan payment editor view; the constructor only builds its XAML.
 */
using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

public partial class LoanPaymentEditorView : UserControl
{
    public LoanPaymentEditorView()
    {
        InitializeComponent();
    }
}
