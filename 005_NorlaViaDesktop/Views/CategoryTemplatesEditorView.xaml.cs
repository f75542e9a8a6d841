using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>Okno wyboru szablonów kategorii (DataContext = CategoriesViewModel).</summary>
public partial class CategoryTemplatesEditorView : UserControl
{
    public CategoryTemplatesEditorView()
    {
        InitializeComponent();
    }
}
