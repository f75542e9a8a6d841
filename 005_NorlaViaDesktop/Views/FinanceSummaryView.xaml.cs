/*
 * Toggles the finance summary's KPI grid between four columns and two when the view is narrower
 * than 980 pixels, recomputing on load and on every resize; both the flag's change callback and
 * the recompute apply the column count.
 */
using System.Windows;
using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>
/// Interaction logic for FinanceSummaryView.xaml
/// </summary>
public partial class FinanceSummaryView : UserControl
{
    public const double CompactLayoutWidth = 980d;

    public static readonly DependencyProperty IsCompactLayoutProperty =
        DependencyProperty.Register(
            nameof(IsCompactLayout),
            typeof(bool),
            typeof(FinanceSummaryView),
            new PropertyMetadata(false, OnCompactLayoutChanged));

    public FinanceSummaryView()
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
        if (d is FinanceSummaryView view)
            view.ApplyResponsiveLayout();
    }

    private void UpdateCompactLayout()
    {
        // Zero width before the first layout pass counts as wide; the direct call that follows
        // still applies four columns on a load where the flag stays false and its callback never
        // runs.
        IsCompactLayout = ActualWidth > 0 && ActualWidth < CompactLayoutWidth;
        ApplyResponsiveLayout();
    }

    private void ApplyResponsiveLayout()
    {
        if (KpiGrid == null)
            return;

        KpiGrid.Columns = IsCompactLayout ? 2 : 4;
    }
}
