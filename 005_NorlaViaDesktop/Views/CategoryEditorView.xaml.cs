using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>Okno edycji kategorii (DataContext = CategoriesViewModel).</summary>
public partial class CategoryEditorView : UserControl
{
    public CategoryEditorView()
    {
        InitializeComponent();
    }
}
