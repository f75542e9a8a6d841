using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>Okno edycji składnika majątku (DataContext = AssetsViewModel).</summary>
public partial class AssetEditorView : UserControl
{
    public AssetEditorView()
    {
        InitializeComponent();
    }
}
