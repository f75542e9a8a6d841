using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>GPW Alpha → Dziennik decyzji z post-mortem.</summary>
public partial class AlphaJournalView : UserControl
{
    public AlphaJournalView()
    {
        InitializeComponent();
    }
}
