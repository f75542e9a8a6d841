using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>Wynajem: lokale, najemcy, umowy, rozliczenia i typy kosztów (zakładki).</summary>
public partial class RentalsView : UserControl
{
    public RentalsView()
    {
        InitializeComponent();
    }
}
