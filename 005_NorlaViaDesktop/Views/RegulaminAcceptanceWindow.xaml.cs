using System.Windows;
using NorlaVia.Desktop.ViewModels;

namespace NorlaVia.Desktop.Views;

/// <summary>
/// Rejestracja / akceptacja Regulaminu przy starcie: okno zamyka się z wynikiem true po udanej akceptacji.
/// </summary>
public partial class RegulaminAcceptanceWindow : Window
{
    public RegulaminAcceptanceWindow(RegulaminAcceptanceViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.AcceptedSuccessfully += OnAcceptedSuccessfully;
        Closed += (_, _) => viewModel.AcceptedSuccessfully -= OnAcceptedSuccessfully;
    }

    private void OnAcceptedSuccessfully()
    {
        DialogResult = true;
    }

    private void OnDeclineClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
