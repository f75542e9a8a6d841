using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>Inwestycje → Kalkulatory: PPK, IKE, IKZE, OKI i emerytura.</summary>
public partial class CalculatorsView : UserControl
{
    public CalculatorsView()
    {
        InitializeComponent();
    }
}
