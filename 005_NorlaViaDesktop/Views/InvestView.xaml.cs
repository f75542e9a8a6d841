/*
 * Adapts the investments screen to its own width and to the view model's mode. Loaded and every
 * resize call UpdateCompactLayout, which sets IsCompactLayout and then runs ApplyResponsiveLayout.
 * A data-context swap, or a change to one of four view-model flags, also reruns
 * ApplyResponsiveLayout, so the KPI column count, the optional list headers and the main/sidebar
 * arrangement follow the latest width and mode. The other handlers send list double-clicks and row
 * menu buttons to the view model, and pass mouse-wheel scrolling from the lists to the page scroll
 * viewer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorlaVia.Desktop.Ui;
using NorlaVia.Desktop.ViewModels;

namespace NorlaVia.Desktop.Views;

/// <summary>
/// Inwestycje — lewa kolumna z listami pozycji + sidebar (PIT-38, kurs, placeholders).
/// Layout: KPI 3-cols, main+sidebar grid, sidebar 320px.
/// </summary>
public partial class InvestView : UserControl
{
    /// <summary>Próg szerokości widoku poniżej którego KPI 3‑col ściskają się a sidebar schodzi pod listę.</summary>
    public const double CompactLayoutWidth = 980;
    /// <summary>
    /// Below this width the KPI grid drops to a single column, whatever the layout or mode; for
    /// example, 700 gives 1 column.
    /// </summary>
    public const double NarrowKpiWidth = 720;
    /// <summary>
    /// At or above this width the cash, market, currency and Stooq headers are shown. For example,
    /// 850 hides them, and 850 is also compact.
    /// </summary>
    public const double WideListColumnsWidth = 900;

    /// <summary>
    /// Defaults to false. Each actual change of value reruns the responsive layout through
    /// OnCompactLayoutChanged.
    /// </summary>
    public static readonly DependencyProperty IsCompactLayoutProperty =
        DependencyProperty.Register(
            nameof(IsCompactLayout),
            typeof(bool),
            typeof(InvestView),
            new PropertyMetadata(false, OnCompactLayoutChanged));

    /// <summary>
    /// Has no change callback, because ApplyResponsiveLayout both sets it and applies it to the
    /// header visibilities itself. It defaults to true, so the wide headers show before the first
    /// measurement.
    /// </summary>
    public static readonly DependencyProperty ShowWideListColumnsProperty =
        DependencyProperty.Register(
            nameof(ShowWideListColumns),
            typeof(bool),
            typeof(InvestView),
            new PropertyMetadata(true));

    public InvestView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;

        // ActualWidth is 0 until the first layout pass, so both Loaded and every resize recompute
        // the compact flag.
        SizeChanged += (_, _) => UpdateCompactLayout();
        Loaded += (_, _) => UpdateCompactLayout();
    }

    public bool IsCompactLayout
    {
        get => (bool)GetValue(IsCompactLayoutProperty);
        set => SetValue(IsCompactLayoutProperty, value);
    }

    public bool ShowWideListColumns
    {
        get => (bool)GetValue(ShowWideListColumnsProperty);
        set => SetValue(ShowWideListColumnsProperty, value);
    }

    private static void OnCompactLayoutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is InvestView view)
        {
            view.ApplyResponsiveLayout();
        }
    }

    /// <summary>
    /// Moves the PropertyChanged subscription from the old view model to the new one, so the old
    /// one stops driving this view, then relayouts for the new mode.
    /// </summary>
    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is InvestViewModel old)
        {
            old.PropertyChanged -= ViewModelOnPropertyChanged;
        }

        if (e.NewValue is InvestViewModel vm)
        {
            vm.PropertyChanged += ViewModelOnPropertyChanged;
        }

        ApplyResponsiveLayout();
    }

    private void ViewModelOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these mode flags trigger a relayout; changes to any other property are ignored.
        if (e.PropertyName is nameof(InvestViewModel.IsOverviewMode)
            or nameof(InvestViewModel.IsPortfolioDetailMode)
            or nameof(InvestViewModel.ShowBondValueKpis)
            or nameof(InvestViewModel.ShowInstrumentsNetKpi))
        {
            ApplyResponsiveLayout();
        }
    }

    private void UpdateCompactLayout()
    {
        // A width of 0 (not yet measured) counts as wide. ApplyResponsiveLayout is also called
        // directly because the property callback runs only when the flag flips, and a width change
        // can alter the KPI count and headers without flipping it.
        IsCompactLayout = ActualWidth > 0 && ActualWidth < CompactLayoutWidth;
        ApplyResponsiveLayout();
    }

    private void ApplyResponsiveLayout()
    {
        // If any of these named elements is still missing, the whole relayout is skipped.
        if (KpiGrid is null || ContentRow is null || MainPanel is null || TaxPanel is null)
        {
            return;
        }

        // An unmeasured width of 0 keeps the wide columns visible; 1000 shows them and 850 hides
        // them.
        ShowWideListColumns = ActualWidth <= 0 || ActualWidth >= WideListColumnsWidth;

        if (PortfolioCashHeader is not null)
        {
            PortfolioCashHeader.Visibility = ShowWideListColumns ? Visibility.Visible : Visibility.Collapsed;
        }

        if (InstrumentMarketHeader is not null)
        {
            InstrumentMarketHeader.Visibility = ShowWideListColumns ? Visibility.Visible : Visibility.Collapsed;
        }

        if (InstrumentCurrencyHeader is not null)
        {
            InstrumentCurrencyHeader.Visibility = ShowWideListColumns ? Visibility.Visible : Visibility.Collapsed;
        }

        if (InstrumentStooqHeader is not null)
        {
            InstrumentStooqHeader.Visibility = ShowWideListColumns ? Visibility.Visible : Visibility.Collapsed;
        }

        if (DataContext is InvestViewModel vm)
        {
            // Example: 700 gives 1 column and 850 (compact) gives 2. At 1200, overview mode gives
            // 3; otherwise it is 4 when bond value KPIs are shown and 3 when they are not.
            // IsPortfolioDetailMode and ShowInstrumentsNetKpi trigger the relayout but do not
            // change the count.
            if (ActualWidth > 0 && ActualWidth < NarrowKpiWidth)
            {
                KpiGrid.Columns = 1;
            }
            else if (IsCompactLayout)
            {
                KpiGrid.Columns = 2;
            }
            else
            {
                KpiGrid.Columns = vm.IsOverviewMode ? 3 : vm.ShowBondValueKpis ? 4 : 3;
            }
        }
        else
        {
            // Without an InvestViewModel the same width thresholds apply, with 3 columns as the
            // wide default.
            KpiGrid.Columns = ActualWidth > 0 && ActualWidth < NarrowKpiWidth
                ? 1
                : (IsCompactLayout ? 2 : 3);
        }

        // Runs on every relayout, not only when the compact flag flips, so the content grid is
        // rebuilt each time.
        ApplySidebarRow(ContentRow, MainPanel, TaxPanel, IsCompactLayout, sidebarWidth: 320);
    }

    private static void ApplySidebarRow(
        Grid row,
        FrameworkElement main,
        FrameworkElement sidebar,
        bool compact,
        double sidebarWidth)
    {
        // Definitions are cleared first, so repeated calls rebuild from scratch instead of piling
        // up rows and columns.
        row.RowDefinitions.Clear();
        row.ColumnDefinitions.Clear();

        if (compact)
        {
            // Compact: one star column holds main on row 0 and the sidebar stacked below it, with
            // a 12-unit bottom margin on main as the gap.
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Grid.SetColumn(main, 0); Grid.SetRow(main, 0);
            Grid.SetColumn(sidebar, 0); Grid.SetRow(sidebar, 1);

            main.Margin = new Thickness(0, 0, 0, 12);
            sidebar.Margin = new Thickness(0);
            return;
        }

        // Wide: main takes the remaining width with a minimum of 320, and the sidebar gets
        // sidebarWidth with a minimum of 280. The 12-unit gap moves to main's right margin.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 320 });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(sidebarWidth), MinWidth = 280 });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        Grid.SetRow(main, 0); Grid.SetRow(sidebar, 0);
        Grid.SetColumn(main, 0); Grid.SetColumn(sidebar, 1);

        main.Margin = new Thickness(0, 0, 12, 0);
        sidebar.Margin = new Thickness(0);
    }

    /// <summary>
    /// Opens the detail for the currently selected portfolio, so it relies on the click having
    /// updated the selection. CanExecute decides whether a null or unsuitable selection is ignored.
    /// </summary>
    private void PortfolioList_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not InvestViewModel vm)
        {
            return;
        }

        var row = vm.SelectedPortfolio;
        if (vm.OpenPortfolioDetailCommand.CanExecute(row))
        {
            vm.OpenPortfolioDetailCommand.ExecuteAsync(row);
        }
    }

    /// <summary>
    /// Lewy klik na przycisk menu wiersza portfela.
    /// Ustaw selekcję zanim otworzy się menu akcji.
    /// </summary>
    private void PortfolioRowMoreMenu_OnClick(object sender, RoutedEventArgs e)
    {
        // The selection is set only when the button sits inside a portfolio row. The menu opens in
        // any case, with the button's own data context.
        if (sender is Button btn
            && DataContext is InvestViewModel vm
            && btn.DataContext is InvestViewModel.PortfolioRowVm row)
        {
            vm.SelectedPortfolio = row;
        }

        OpenButtonMenu(sender);
    }

    /// <summary>
    /// Same pattern as the portfolio row menu, but it sets SelectedPosition for position rows.
    /// </summary>
    private void PortfolioMoreMenu_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn
            && DataContext is InvestViewModel vm
            && btn.DataContext is InvestViewModel.PositionRowVm row)
        {
            vm.SelectedPosition = row;
        }

        OpenButtonMenu(sender);
    }

    private void OpenButtonMenu(object sender)
    {
        if (sender is not Button btn)
        {
            return;
        }

        // Passes the page view model, the clicked row's data context and 300 to ActionContextMenu.
        ActionContextMenu.OpenFromButton(btn, DataContext, btn.DataContext, 300);
    }

    /// <summary>
    /// ListBox wewnątrz ScrollViewer przechwytuje kółko — delegujemy do PageScrollViewer.
    /// </summary>
    private void InvestList_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Skips events that are already handled, and does nothing when the page scroll viewer is
        // absent.
        if (e.Handled || PageScrollViewer is null)
        {
            return;
        }

        // Marking the tunnelling preview event handled keeps the inner list from scrolling. A new
        // MouseWheel event with the same delta is then raised on PageScrollViewer, so the page
        // scrolls instead.
        e.Handled = true;
        var forward = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = MouseWheelEvent,
            Source = sender
        };
        PageScrollViewer.RaiseEvent(forward);
    }
}
