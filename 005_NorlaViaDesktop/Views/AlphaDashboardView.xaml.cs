using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>GPW Alpha → Pulpit: synchronizacja, notowania, cechy, oceny, Monte Carlo.</summary>
public partial class AlphaDashboardView : UserControl
{
    public AlphaDashboardView()
    {
        InitializeComponent();
    }
}
