using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>Okno ustawień alertów strat pozycji (DataContext = InvestViewModel).</summary>
public partial class InvestPositionAlertSettingsView : UserControl
{
    public InvestPositionAlertSettingsView()
    {
        InitializeComponent();
    }
}
