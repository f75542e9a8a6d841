/*
 * Switches the dashboard between wide and compact arrangements by width: load and every resize
 * recompute IsCompactLayout, and a rebuild runs both from that property's change callback and
 * directly afterward. The rebuild sets the KPI grid to four or two columns and re-lays the two
 * panel rows, side by side or stacked.
 */
using System.Windows;
using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>
/// Interaction logic for DashboardView.xaml
/// </summary>
public partial class DashboardView : UserControl
{
    /// <summary>
    /// Width below which the layout turns compact; exactly 980 still counts as wide.
    /// </summary>
    public const double CompactLayoutWidth = 980d;

    public static readonly DependencyProperty IsCompactLayoutProperty =
        DependencyProperty.Register(
            nameof(IsCompactLayout),
            typeof(bool),
            typeof(DashboardView),
            new PropertyMetadata(false, OnCompactLayoutChanged));

    public DashboardView()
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

    private static void OnCompactLayoutChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        if (d is DashboardView view)
            view.ApplyResponsiveLayout();
    }

    private void UpdateCompactLayout()
    {
        // A width of zero, as before the first layout pass, counts as wide; for example 800 is
        // compact and 1200 is wide. The direct call below is needed because the change callback
        // does not run when the value stays the same, such as on a load at full width.
        IsCompactLayout = ActualWidth > 0 && ActualWidth < CompactLayoutWidth;
        ApplyResponsiveLayout();
    }

    private void ApplyResponsiveLayout()
    {
        if (KpiGrid == null || MidRow == null || BottomRow == null)
            return;

        KpiGrid.Columns = IsCompactLayout ? 2 : 4;

        ApplyTwoColumnRow(MidRow, ChartPanel, MonthPanel, IsCompactLayout, chartFirst: true);
        ApplyTwoColumnRow(BottomRow, TransactionsPanel, PaymentsPanel, IsCompactLayout, chartFirst: true);
    }

    private static void ApplyTwoColumnRow(
        Grid row,
        FrameworkElement left,
        FrameworkElement right,
        bool compact,
        bool chartFirst)
    {
        // Definitions are cleared first so each rebuild starts from an empty grid instead of
        // adding to the previous layout's rows and columns.
        row.RowDefinitions.Clear();
        row.ColumnDefinitions.Clear();

        if (compact)
        {
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Grid.SetColumn(left, 0);
            Grid.SetRow(left, 0);

            Grid.SetColumn(right, 0);
            Grid.SetRow(right, 1);

            left.Margin = new Thickness(0, 0, 0, 12);
            right.Margin = new Thickness(0);
            return;
        }

        // Wide: the left panel takes 1.5 shares, so 1000 pixels split into 600 and 400. chartFirst
        // only changes the column order here, because the compact branch above always stacks left
        // over right.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        Grid.SetRow(left, 0);
        Grid.SetRow(right, 0);
        Grid.SetColumn(left, chartFirst ? 0 : 1);
        Grid.SetColumn(right, chartFirst ? 1 : 0);

        left.Margin = new Thickness(0, 0, 10, 0);
        right.Margin = new Thickness(0);
    }
}
