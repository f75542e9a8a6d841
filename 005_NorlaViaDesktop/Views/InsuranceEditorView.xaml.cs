/*
 * Moves keyboard focus in the insurance editor to the field that the InsurancesViewModel names in
 * FocusField. The view model is tracked through DataContextChanged, and its PropertyChanged is
 * watched for FocusField changes. ApplyFocusTarget focuses the matching control directly. Any
 * other value, including null, focuses the name box. On load the focus call is queued at Input
 * priority.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using NorlaVia.Desktop.Ui;
using NorlaVia.Desktop.ViewModels;

namespace NorlaVia.Desktop.Views;

public partial class InsuranceEditorView : UserControl
{
    /// <summary>
    /// The view model whose PropertyChanged this control is subscribed to, kept so the handler can
    /// be removed later.
    /// </summary>
    private InsurancesViewModel? _viewModel;

    public InsuranceEditorView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Queued at Input priority so focus is set after pending binding and layout work. The
        // "Name" fallback reaches the default branch.
        Dispatcher.BeginInvoke(() => ApplyFocusTarget(_viewModel?.FocusField ?? "Name"), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        // Any DataContext that isn't an InsurancesViewModel gives null, which leaves the control
        // unsubscribed.
        _viewModel = e.NewValue as InsurancesViewModel;

        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    /// <summary>
    /// Detaches only from the view model. The constructor's handlers stay attached, so a later
    /// DataContext change subscribes again.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel = null;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(InsurancesViewModel.FocusField))
        {
            ApplyFocusTarget(_viewModel?.FocusField);
        }
    }

    private void ApplyFocusTarget(string? field)
    {
        // Runs at once, not through the dispatcher. Null, "Name" and any unlisted value all focus
        // NameTextBox, so clearing FocusField to null moves focus to the name box.
        switch (field)
        {
            case "Insurer":
                InsurerTextBox.Focus();
                break;
            case "Type":
                TypeCombo.Focus();
                break;
            case "Premium":
                PremiumTextBox.Focus();
                break;
            case "EndDate":
                EndDatePicker.Focus();
                break;
            default:
                NameTextBox.Focus();
                break;
        }
    }
}
