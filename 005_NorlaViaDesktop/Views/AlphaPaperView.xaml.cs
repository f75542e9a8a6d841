using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>GPW Alpha → Portfel papierowy: pozycje i zlecenia.</summary>
public partial class AlphaPaperView : UserControl
{
    public AlphaPaperView()
    {
        InitializeComponent();
    }
}
