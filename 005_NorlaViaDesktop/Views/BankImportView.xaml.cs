using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>Konfiguracja → Import transakcji: wybór pliku i konta, podgląd wierszy, zapis.</summary>
public partial class BankImportView : UserControl
{
    public BankImportView()
    {
        InitializeComponent();
    }
}
