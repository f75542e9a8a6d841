/*
 * A click on a row makes its InsuranceRowVm the view model's SelectedItem. A double-click also
 * runs EditCommand when it can execute.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorlaVia.Desktop.ViewModels;
using System.Runtime.CompilerServices;

namespace NorlaVia.Desktop.Views;

public partial class InsurancesView : UserControl
{
    public InsurancesView()
    {
        InitializeComponent();
    }

    private void OnRowClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not InsurancesViewModel viewModel)
        {
            return;
        }

        if (sender is FrameworkElement element && element.DataContext is InsuranceRowVm row)
        {
            viewModel.SelectedItem = row;

            // The row is selected on every click, so on a double-click it is already selected when
            // EditCommand runs. The command gets null as its parameter.
            if (e.ClickCount >= 2 && viewModel.EditCommand.CanExecute(null))
            {
                viewModel.EditCommand.Execute(null);
            }
        }
    }
}
