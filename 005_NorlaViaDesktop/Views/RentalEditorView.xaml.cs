using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>Okno edycji wynajmu: lokal, najemca, umowa z kosztami, typ kosztu, rozliczenie (DataContext = RentalsViewModel).</summary>
public partial class RentalEditorView : UserControl
{
    public RentalEditorView()
    {
        InitializeComponent();
    }
}
