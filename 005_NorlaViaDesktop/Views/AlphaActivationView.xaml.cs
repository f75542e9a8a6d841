using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>GPW Alpha → Aktywacja: stan bramki licencji „gpw_alpha”.</summary>
public partial class AlphaActivationView : UserControl
{
    public AlphaActivationView()
    {
        InitializeComponent();
    }
}
