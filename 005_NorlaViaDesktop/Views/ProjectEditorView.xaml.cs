using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>Okno edycji projektu z planem, transakcjami i zadaniami (DataContext = ProjectsViewModel).</summary>
public partial class ProjectEditorView : UserControl
{
    public ProjectEditorView()
    {
        InitializeComponent();
    }
}
