using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>Projekty: lista projektów z budżetem i postępem planu.</summary>
public partial class ProjectsView : UserControl
{
    public ProjectsView()
    {
        InitializeComponent();
    }
}
