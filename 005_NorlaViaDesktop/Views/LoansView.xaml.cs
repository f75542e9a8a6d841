/*
 * Code-behind for a loans view that reflows its KPI grid by width and records which loan row a
 * button belongs to. The SizeChanged and Loaded events both recompute a compact flag. Both the
 * flag's change callback and the recompute itself set the grid to one column when compact and
 * three when wide. Both row button handlers set the view model's selected item from the clicked
 * row's source. The row menu handler then opens an action context menu for that button.
 */
using System.Windows;
using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

public partial class LoansView : UserControl
{
    /// <summary>
    /// Any width below this counts as compact. For example, 900 gives one KPI column, while 980 or
    /// wider gives three.
    /// </summary>
    public const double CompactLayoutWidth = 980;

    public static readonly DependencyProperty IsCompactLayoutProperty =
        DependencyProperty.Register(
            nameof(IsCompactLayout),
            typeof(bool),
            typeof(LoansView),
            new PropertyMetadata(false, OnCompactLayoutChanged));

    public LoansView()
    {
        InitializeComponent();
        SizeChanged += (_, _) => UpdateCompactLayout();
        Loaded += (_, _) => UpdateCompactLayout();
    }

    public bool IsCompactLayout
    {
        get => (bool)GetValue(IsCompactLayoutProperty);
        set => SetValue(IsCompactLayoutProperty, value);
    }

    private static void OnCompactLayoutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is LoansView view)
        {
            view.ApplyResponsiveLayout();
        }
    }

    private void UpdateCompactLayout()
    {
        // A zero ActualWidth, as before the first layout pass, counts as wide.
        // ApplyResponsiveLayout is also called directly because assigning an unchanged value
        // raises no change callback.
        IsCompactLayout = ActualWidth > 0 && ActualWidth < CompactLayoutWidth;
        ApplyResponsiveLayout();
    }

    private void ApplyResponsiveLayout()
    {
        // Skips the update when the named grid is not connected.
        if (KpiGrid is not null)
        {
            KpiGrid.Columns = IsCompactLayout ? 1 : 3;
        }
    }

    private void LoanRowMenu_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button button &&
            DataContext is ViewModels.LoansViewModel viewModel &&
            button.DataContext is ViewModels.LoanRow row)
        {
            // The selection is set before the menu opens, so the view model already points at the
            // clicked row's source while the menu is shown.
            viewModel.SelectedItem = row.Source;
        }

        OpenButtonMenu(sender);
    }

    private void LoanSelectBeforePayment_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button button &&
            DataContext is ViewModels.LoansViewModel viewModel &&
            button.DataContext is ViewModels.LoanRow row)
        {
            viewModel.SelectedItem = row.Source;
        }
    }

    private void OpenButtonMenu(object sender)
    {
        if (sender is not Button button)
        {
            return;
        }

        Ui.ActionContextMenu.OpenFromButton(button, DataContext, button.DataContext, 290);
    }
}
