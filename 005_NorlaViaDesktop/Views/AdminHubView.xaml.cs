using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>
/// Administracja: jedna strona z sekcjami (organizacja, bezpieczeństwo, backup, audyt,
/// powiadomienia, diagnostyka, limity, konfiguracja początkowa) według <c>Section</c> view modelu.
/// </summary>
public partial class AdminHubView : UserControl
{
    public AdminHubView()
    {
        InitializeComponent();
    }
}
