/*
 * Code-behind for the updates panel, whose browse button lets the user pick one existing .zip
 * update package and stores its path on the panel's view model.
 */
using System.Windows;
using System.Windows.Controls;
using NorlaVia.Desktop.Ui;
using NorlaVia.Desktop.ViewModels;
using Microsoft.Win32;

namespace NorlaVia.Desktop.Views;

public partial class UpdatesView : UserControl
{
    public UpdatesView()
    {
        InitializeComponent();
    }

    private void BrowseUpdatePackage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Wybierz paczkę aktualizacji NorlaVia",
            Filter = "Paczka aktualizacji (*.zip)|*.zip",
            CheckFileExists = true,
            Multiselect = false,
        };

        var result = dialog.ShowDialog();
        // This runs whether the file dialog was confirmed or cancelled.
        WindowOwner.Activate(WindowOwner.ResolveMain());
        // ShowDialog returns a nullable bool and only true means a file was chosen. The path is
        // dropped if DataContext is not an UpdatePanelViewModel.
        if (result == true && DataContext is UpdatePanelViewModel model)
        {
            model.PackagePath = dialog.FileName;
        }
    }
}
