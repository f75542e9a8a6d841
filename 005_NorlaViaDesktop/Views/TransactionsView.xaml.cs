using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>Finanse → Transakcje: lista z filtrami; edycja w <see cref="TransactionEditorWindow"/>.</summary>
public partial class TransactionsView : UserControl
{
    public TransactionsView()
    {
        InitializeComponent();
    }
}
