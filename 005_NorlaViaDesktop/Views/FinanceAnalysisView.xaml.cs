/*
 * Reflows the finance analysis screen between wide and compact arrangements by width, on load and
 * on every resize: the computed IsCompactLayout flag drives a rebuild, both through its change
 * callback and through a direct call. The rebuild sets the KPI grid's column count and re-lays
 * three content rows, each with its own helper: two equal panels, a main panel with a fixed-width
 * sidebar, and a fixed-width form beside its result. In compact mode every helper stacks its pair
 * in one full-width column.
 */
using System.Windows;
using System.Windows.Controls;

namespace NorlaVia.Desktop.Views;

/// <summary>
/// Interaction logic for FinanceAnalysisView.xaml
/// </summary>
public partial class FinanceAnalysisView : UserControl
{
    /// <summary>
    /// Threshold below which the layout turns compact; 980 itself is still wide.
    /// </summary>
    public const double CompactLayoutWidth = 980d;

    public static readonly DependencyProperty IsCompactLayoutProperty =
        DependencyProperty.Register(
            nameof(IsCompactLayout),
            typeof(bool),
            typeof(FinanceAnalysisView),
            new PropertyMetadata(false, OnCompactLayoutChanged));

    public FinanceAnalysisView()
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
        if (d is FinanceAnalysisView view)
            view.ApplyResponsiveLayout();
    }

    private void UpdateCompactLayout()
    {
        // Zero width before the first layout pass counts as wide; the direct call below covers a
        // load where the flag keeps its default and no change callback fires.
        IsCompactLayout = ActualWidth > 0 && ActualWidth < CompactLayoutWidth;
        ApplyResponsiveLayout();
    }

    private void ApplyResponsiveLayout()
    {
        // Each row is checked separately, so a part that is not yet available only skips its own
        // row; the KPI grid gets five columns when wide and two when compact.
        if (SituationKpiGrid != null)
            SituationKpiGrid.Columns = IsCompactLayout ? 2 : 5;

        if (TrendsContentRow != null && TrendsPanel != null && CategoriesPanel != null)
            ApplyTwoColumnRow(TrendsContentRow, TrendsPanel, CategoriesPanel, IsCompactLayout);

        if (AlertsContentRow != null && AlertsPanel != null && ThresholdsPanel != null)
            ApplySidebarRow(AlertsContentRow, AlertsPanel, ThresholdsPanel, IsCompactLayout, 320);

        if (WhatIfContentRow != null && WhatIfFormPanel != null && WhatIfResultPanel != null)
            ApplyFormResultRow(WhatIfContentRow, WhatIfFormPanel, WhatIfResultPanel, IsCompactLayout, 340);
    }

    /// <summary>
    /// Wide: the form takes a fixed column of formWidth (340 here) and the result fills the rest,
    /// with at least 320; the 12-pixel left margin on the result keeps the two apart.
    /// </summary>
    private static void ApplyFormResultRow(
        Grid row,
        FrameworkElement form,
        FrameworkElement result,
        bool compact,
        double formWidth)
    {
        // Old definitions are cleared first because each call rebuilds the grid from scratch;
        // without this, repeated resizes would pile up rows and columns.
        row.RowDefinitions.Clear();
        row.ColumnDefinitions.Clear();

        if (compact)
        {
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Grid.SetColumn(form, 0);
            Grid.SetRow(form, 0);

            Grid.SetColumn(result, 0);
            Grid.SetRow(result, 1);

            // Compact: the form sits above the result with a 12-pixel gap under it.
            form.Margin = new Thickness(0, 0, 0, 12);
            result.Margin = new Thickness(0);
            return;
        }

        row.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(formWidth),
            MinWidth = 300
        });
        row.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star),
            MinWidth = 320
        });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        Grid.SetRow(form, 0);
        Grid.SetRow(result, 0);
        Grid.SetColumn(form, 0);
        Grid.SetColumn(result, 1);

        form.Margin = new Thickness(0);
        result.Margin = new Thickness(12, 0, 0, 0);
    }

    /// <summary>
    /// Mirror of the form layout: the main panel fills the remaining space with at least 320, and
    /// the sidebar keeps a fixed width (320 here), so the wide mode asks for at least 640 pixels
    /// across both columns.
    /// </summary>
    private static void ApplySidebarRow(
        Grid row,
        FrameworkElement main,
        FrameworkElement sidebar,
        bool compact,
        double sidebarWidth)
    {
        row.RowDefinitions.Clear();
        row.ColumnDefinitions.Clear();

        if (compact)
        {
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Grid.SetColumn(main, 0);
            Grid.SetRow(main, 0);

            Grid.SetColumn(sidebar, 0);
            Grid.SetRow(sidebar, 1);

            main.Margin = new Thickness(0, 0, 0, 12);
            sidebar.Margin = new Thickness(0);
            return;
        }

        row.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star),
            MinWidth = 320
        });
        row.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(sidebarWidth),
            MinWidth = 280
        });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        Grid.SetRow(main, 0);
        Grid.SetRow(sidebar, 0);
        Grid.SetColumn(main, 0);
        Grid.SetColumn(sidebar, 1);

        main.Margin = new Thickness(0, 0, 12, 0);
        sidebar.Margin = new Thickness(0);
    }

    /// <summary>
    /// leftFirst swaps the panels' order in both modes, setting the stacking order when compact and
    /// the column order when wide, and the 12-pixel gap always goes on whichever panel comes first.
    /// Wide columns split the width evenly, so 900 pixels gives 450 each, with minimums of 320 on
    /// the first column and 280 on the second.
    /// </summary>
    private static void ApplyTwoColumnRow(
        Grid row,
        FrameworkElement left,
        FrameworkElement right,
        bool compact,
        bool leftFirst = true)
    {
        row.RowDefinitions.Clear();
        row.ColumnDefinitions.Clear();

        if (compact)
        {
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var first = leftFirst ? left : right;
            var second = leftFirst ? right : left;

            Grid.SetColumn(first, 0);
            Grid.SetRow(first, 0);

            Grid.SetColumn(second, 0);
            Grid.SetRow(second, 1);

            first.Margin = new Thickness(0, 0, 0, 12);
            second.Margin = new Thickness(0);
            return;
        }

        row.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star),
            MinWidth = 320
        });
        row.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star),
            MinWidth = 280
        });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        Grid.SetRow(left, 0);
        Grid.SetRow(right, 0);
        Grid.SetColumn(left, leftFirst ? 0 : 1);
        Grid.SetColumn(right, leftFirst ? 1 : 0);

        left.Margin = leftFirst ? new Thickness(0, 0, 12, 0) : new Thickness(0);
        right.Margin = leftFirst ? new Thickness(0) : new Thickness(0, 0, 12, 0);
    }
}
