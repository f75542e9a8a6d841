using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>GPW Alpha → Backtest strategii.</summary>
public partial class AlphaBacktestView : UserControl
{
    public AlphaBacktestView()
    {
        InitializeComponent();
    }
}
