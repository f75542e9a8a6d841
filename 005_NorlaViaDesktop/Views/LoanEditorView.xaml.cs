/*
 * Moves keyboard focus in the loan editor to whichever field the LoansViewModel names in
 * FocusField, and toggles the optional extras panel. The view keeps its current view model in
 * _viewModel, subscribes to its PropertyChanged when the data context changes, and drops it on
 * unload. Both OnLoaded and each FocusField change go through ApplyFocusTarget, which defers the
 * actual focus call to Input priority on the dispatcher.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NorlaVia.Desktop.ViewModels;

namespace NorlaVia.Desktop.Views;

public partial class LoanEditorView : UserControl
{
    private LoansViewModel? _viewModel;
    /// <summary>
    /// Mirrors the visibility of ExtrasPanel. It starts false, so the panel is treated as collapsed
    /// until the first toggle.
    /// </summary>
    private bool _extrasExpanded;

    public LoanEditorView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Po załadowaniu ustaw fokus na zadane pole (domyślnie ProductName).
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            // Falls back to ProductName when there is no view model or FocusField is null.
            ApplyFocusTarget(_viewModel?.FocusField ?? "ProductName");
        }));
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribes from the stored view model rather than from e.OldValue, so the handler is
        // removed from the instance it was actually attached to.
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _viewModel = e.NewValue as LoansViewModel;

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
        if (e.PropertyName == nameof(LoansViewModel.FocusField))
        {
            ApplyFocusTarget(_viewModel?.FocusField);
        }
    }

    private void OnExtrasToggleClick(object sender, RoutedEventArgs e)
    {
        _extrasExpanded = !_extrasExpanded;
        ExtrasPanel.Visibility = _extrasExpanded ? Visibility.Visible : Visibility.Collapsed;
        // Fluent chevron down = E70D, up = E70E.
        ExtrasChevron.Text = _extrasExpanded ? "\uE70E" : "\uE70D";
    }

    private void ApplyFocusTarget(string? field)
    {
        // Null, empty or whitespace names do nothing. Unknown names reach the switch, match no
        // case and leave focus where it is.
        if (string.IsNullOrWhiteSpace(field))
        {
            return;
        }

        // Deferred to Input priority, so the focus request runs after the dispatcher work that is
        // currently in progress, such as a load or property change.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            switch (field)
            {
                case "ProductName":
                    ProductNameTextBox.Focus();
                    ProductNameTextBox.SelectAll();
                    break;
                case "BankName":
                    BankNameTextBox.Focus();
                    BankNameTextBox.SelectAll();
                    break;
                case "ContractNumber":
                    ContractNumberTextBox.Focus();
                    ContractNumberTextBox.SelectAll();
                    break;
                case "Amount":
                    AmountTextBox.Focus();
                    AmountTextBox.SelectAll();
                    break;
                case "Term":
                    TermTextBox.Focus();
                    TermTextBox.SelectAll();
                    break;
                case "InterestRate":
                    // Never focus when not visible.
                    if (InterestRateTextBox.IsVisible)
                    {
                        InterestRateTextBox.Focus();
                        InterestRateTextBox.SelectAll();
                    }
                    break;
                // The combo box and the date pickers only take focus, because there is no text to
                // select.
                case "Account":
                    AccountComboBox.Focus();
                    break;
                case "FirstDue":
                    FirstDueDatePicker.Focus();
                    break;
                case "Maturity":
                    MaturityDatePicker.Focus();
                    break;
                case "Signed":
                    // The signed date picker lives in the extras panel, so the panel is expanded
                    // first through the same toggle handler. This keeps _extrasExpanded and the
                    // chevron in step.
                    if (!_extrasExpanded)
                    {
                        OnExtrasToggleClick(this, new RoutedEventArgs());
                    }

                    SignedDatePicker.Focus();
                    break;
            }
        }));
    }
}
