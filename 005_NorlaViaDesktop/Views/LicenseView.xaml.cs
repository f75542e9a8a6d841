/*
 * Lets the user pick one existing license file, with .json offered first in the filter, and stores
 * its path in the LicensePanelViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using NorlaVia.Desktop.Ui;
using NorlaVia.Desktop.ViewModels;
using Microsoft.Win32;

namespace NorlaVia.Desktop.Views;

/// <summary>
/// Licencja — wybór pliku licencji.
/// </summary>
public partial class LicenseView : UserControl
{
    public LicenseView()
    {
        InitializeComponent();
    }

    private void BrowseLicenseFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Wybierz plik licencji NorlaVia",
            Filter = "Plik licencji (*.json)|*.json|Wszystkie pliki (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false,
        };

        var ok = dialog.ShowDialog();
        // The main window is activated again after the dialog whether or not a file was chosen. A
        // null or false dialog result counts as cancel and leaves FilePath unchanged.
        WindowOwner.Activate(WindowOwner.ResolveMain());
        if (!ok.GetValueOrDefault() || DataContext is not LicensePanelViewModel viewModel)
        {
            return;
        }

        viewModel.FilePath = dialog.FileName;
    }
}
