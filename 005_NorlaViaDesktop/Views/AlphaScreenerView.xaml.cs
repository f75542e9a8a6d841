using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>GPW Alpha → Skaner spółek.</summary>
public partial class AlphaScreenerView : UserControl
{
    public AlphaScreenerView()
    {
        InitializeComponent();
    }
}
