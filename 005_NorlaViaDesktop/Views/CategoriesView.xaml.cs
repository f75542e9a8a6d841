using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>Konfiguracja → Kategorie: drzewo kategorii z filtrami.</summary>
public partial class CategoriesView : UserControl
{
    public CategoriesView()
    {
        InitializeComponent();
    }
}
