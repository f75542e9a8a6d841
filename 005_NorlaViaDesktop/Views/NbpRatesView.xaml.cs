/*
 * Code-behind for NbpRatesView that only loads the content defined in its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

public partial class NbpRatesView : UserControl
{
    public NbpRatesView()
    {
        InitializeComponent();
    }
}
