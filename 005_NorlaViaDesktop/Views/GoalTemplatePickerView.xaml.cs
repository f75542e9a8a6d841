/*
 * On load, puts focus on the age filter combo, or on the template list if the combo is absent. A
 * double-click on the template list runs the view model's ApplyTemplateCommand.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorlaVia.Desktop.ViewModels;
using System.Runtime.CompilerServices;

namespace NorlaVia.Desktop.Views;

public partial class GoalTemplatePickerView : UserControl
{
    public GoalTemplatePickerView()
    {
        InitializeComponent();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (AgeFilterComboBox is not null)
            {
                AgeFilterComboBox.Focus();
            }
            else
            {
                TemplatesListBox?.Focus();
            }
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void OnTemplatesListDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Nothing happens when the DataContext isn't a GoalsViewModel or the command reports it
        // can't run. The command gets null as its parameter.
        if (DataContext is GoalsViewModel viewModel &&
            viewModel.ApplyTemplateCommand.CanExecute(null))
        {
            viewModel.ApplyTemplateCommand.Execute(null);
        }
    }
}
