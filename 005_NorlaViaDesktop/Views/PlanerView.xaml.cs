/*
 * Code-behind for PlanerView that only loads the content defined in its XAML.
 */
using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

public partial class PlanerView : UserControl
{
    public PlanerView()
    {
        InitializeComponent();
    }
}
