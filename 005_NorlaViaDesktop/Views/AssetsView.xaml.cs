using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>Majątek: rejestr składników z wartością netto i strukturą.</summary>
public partial class AssetsView : UserControl
{
    public AssetsView()
    {
        InitializeComponent();
    }
}
