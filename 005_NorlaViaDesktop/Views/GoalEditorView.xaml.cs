/*
 * Moves keyboard focus in the goal editor to the field that the GoalsViewModel names in
 * FocusField. The view model is tracked through DataContextChanged, and its PropertyChanged is
 * watched for FocusField changes. On load, the field in FocusField gets focus, or "Name" if there
 * is none. ApplyFocusTarget maps each field name to a control and queues the focus call at Input
 * priority. Unloaded detaches from the view model and also removes the control's own
 * DataContextChanged and Unloaded handlers.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using NorlaVia.Desktop.Ui;
using NorlaVia.Desktop.ViewModels;

namespace NorlaVia.Desktop.Views;

public partial class GoalEditorView : UserControl
{
    /// <summary>
    /// The view model whose PropertyChanged this control is subscribed to, kept so the same handler
    /// can be removed when the DataContext changes or the control unloads.
    /// </summary>
    private GoalsViewModel? _viewModel;

    public GoalEditorView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Falls back to "Name" when there is no view model or FocusField is null. ApplyFocusTarget
        // queues again, so focus lands after two dispatcher passes.
        Dispatcher.BeginInvoke(() => ApplyFocusTarget(_viewModel?.FocusField ?? "Name"), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribes from the previous view model first; otherwise it would keep moving focus in
        // this control and keep holding a reference to it.
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        // Any DataContext that isn't a GoalsViewModel gives null, which leaves the control
        // unsubscribed.
        _viewModel = e.NewValue as GoalsViewModel;

        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel = null;
        }

        DataContextChanged -= OnDataContextChanged;
        Unloaded -= OnUnloaded;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(GoalsViewModel.FocusField))
        {
            ApplyFocusTarget(_viewModel?.FocusField);
        }
    }

    private void ApplyFocusTarget(string? field)
    {
        // A null or blank FocusField leaves focus where it is.
        if (string.IsNullOrWhiteSpace(field))
        {
            return;
        }

        // Input priority runs after pending higher-priority work such as data binding and layout,
        // so the target control is ready.
        Dispatcher.BeginInvoke(() =>
        {
            switch (field)
            {
                case "Name":
                    NameTextBox.Focus();
                    NameTextBox.SelectAll();
                    break;
                case "TargetAmount":
                    TargetAmountTextBox.Focus();
                    TargetAmountTextBox.SelectAll();
                    break;
                case "DueDate":
                    DueDatePicker.Focus();
                    break;
                // Picks the source combo that matches the current source kind.
                case "Source":
                    if (_viewModel?.IsPortfolioSource == true)
                    {
                        PortfolioSourceCombo.Focus();
                    }
                    else
                    {
                        AccountSourceCombo.Focus();
                    }
                    break;
                // "AllocationAmount" focuses the source kind combo. Unknown names match no case
                // and change nothing.
                case "AllocationAmount":
                    SourceKindCombo.Focus();
                    break;
            }
        }, System.Windows.Threading.DispatcherPriority.Input);
    }
}
