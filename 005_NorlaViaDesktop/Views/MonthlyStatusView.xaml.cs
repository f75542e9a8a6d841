/*
 * Code-behind for a monthly status view that reflows two grids by width. Below 980 units, the KPI
 * grid uses two columns instead of five and the detail grid uses one instead of four. SizeChanged
 * and Loaded recompute the compact flag, and both the flag's change callback and the recompute
 * apply the column counts.
 */
using System.Windows;
using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

public partial class MonthlyStatusView : UserControl
{
    public const double CompactLayoutWidth = 980;

    public static readonly DependencyProperty IsCompactLayoutProperty =
        DependencyProperty.Register(
            nameof(IsCompactLayout),
            typeof(bool),
            typeof(MonthlyStatusView),
            new PropertyMetadata(false, OnCompactLayoutChanged));

    public MonthlyStatusView()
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
        if (d is MonthlyStatusView view)
        {
            view.ApplyResponsiveLayout();
        }
    }

    private void UpdateCompactLayout()
    {
        // A zero width before layout counts as wide. For example, a width of 700 gives 2 KPI
        // columns and 1 detail column, while 1200 gives 5 and 4.
        IsCompactLayout = ActualWidth > 0 && ActualWidth < CompactLayoutWidth;
        ApplyResponsiveLayout();
    }

    private void ApplyResponsiveLayout()
    {
        if (KpiGrid is not null)
        {
            KpiGrid.Columns = IsCompactLayout ? 2 : 5;
        }

        if (DetailGrid is not null)
        {
            DetailGrid.Columns = IsCompactLayout ? 1 : 4;
        }
    }
}
