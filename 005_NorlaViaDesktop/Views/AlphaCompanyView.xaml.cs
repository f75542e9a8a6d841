using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>GPW Alpha → Karta spółki.</summary>
public partial class AlphaCompanyView : UserControl
{
    public AlphaCompanyView()
    {
        InitializeComponent();
    }
}
