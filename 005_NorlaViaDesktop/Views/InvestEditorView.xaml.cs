using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>Okno edycji zakładki Inwestycje: portfel, instrument, transakcja, dywidenda, gotówka, wycena, zdarzenie obligacji (DataContext = InvestViewModel).</summary>
public partial class InvestEditorView : UserControl
{
    public InvestEditorView()
    {
        InitializeComponent();
    }
}
