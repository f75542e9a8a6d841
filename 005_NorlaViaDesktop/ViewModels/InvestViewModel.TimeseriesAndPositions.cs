/*
 * Loads and shapes the data behind the investment screen: value-history chart series with their
 * summary metrics, position rows with percentage shares, performance rows, bond import batches
 * with KPI rows, and the instrument list for the transaction editor. Each loader awaits
 * `_investService`, then refills the bound collections and properties. On empty results or errors,
 * the loaders put placeholder text such as "—" in place of the data. `OpenNewAsync` resets the
 * editor fields for the selected tab and opens the editor window, or runs that tab's action
 * directly.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Invest;
using WpfApplication = System.Windows.Application;

namespace NorlaVia.Desktop.ViewModels;

public sealed partial class InvestViewModel : ObservableObject
{
    /// <summary>
    /// Nominal is summed over bond positions, and a bond with no `CurrentValue` counts at its
    /// nominal. Example: nominals 1000 and 500, current values 1020 and missing, gives nominal
    /// 1500, current 1520, and the hint "1 z 2". With no bonds, both totals are 0 and the first
    /// hint is used.
    /// </summary>
    private void UpdateBondValueKpis()
    {
        // When the KPIs are hidden, they are reset to dashes so earlier values are not left
        // showing.
        if (!ShowBondValueKpis)
        {
            ClearBondValueKpis();
            return;
        }

        var bonds = Positions.Where(p => p.IsBond).ToList();
        var nominal = bonds.Sum(p => p.NominalValue);
        var missingTh = bonds.Count(p => !p.CurrentValue.HasValue);
        var current = bonds.Sum(p => p.CurrentValue ?? p.NominalValue);

        BondNominalKpi = Money(nominal);
        BondCurrentKpi = Money(current);
        // Three cases: no value missing, every value missing, or some missing, with the count
        // shown.
        BondCurrentHint = missingTh == 0
            ? "z naliczonymi odsetkami"
            : missingTh == bonds.Count
                ? "brak odsetek — użyj „Odśwież odsetki”"
                : $"brak odsetek dla {missingTh} z {bonds.Count} — odśwież odsetki";
    }

    private void ClearBondValueKpis()
    {
        BondNominalKpi = "—";
        BondCurrentKpi = "—";
        BondCurrentHint = string.Empty;
    }

    /// <summary>
    /// Only applies in portfolio detail mode. If the current tab index is not visible, it falls
    /// back to `DefaultDetailTabIndex`.
    /// </summary>
    private void EnsureValidDetailTab()
    {
        if (!IsPortfolioDetailMode)
            return;

        if (!IsTabVisible(SelectedTabIndex))
            SelectedTabIndex = DefaultDetailTabIndex;
    }

    /// <summary>
    /// Raises change notifications for every tab-visibility property and related header or action
    /// flag, so bound views re-read them together.
    /// </summary>
    private void NotifyTabVisibility()
    {
        OnPropertyChanged(nameof(ShowPortfoliosOrPositionsTab));
        OnPropertyChanged(nameof(ShowTabPositions));
        OnPropertyChanged(nameof(ShowTabInstruments));
        OnPropertyChanged(nameof(ShowTabLossAlerts));
        OnPropertyChanged(nameof(ShowTabTransactions));
        OnPropertyChanged(nameof(ShowTabDividends));
        OnPropertyChanged(nameof(ShowTabCash));
        OnPropertyChanged(nameof(ShowTabValuations));
        OnPropertyChanged(nameof(ShowTabBondEvents));
        OnPropertyChanged(nameof(ShowTabBondImport));
        OnPropertyChanged(nameof(ShowTabBondKpi));
        OnPropertyChanged(nameof(ShowTabPerformance));
        OnPropertyChanged(nameof(ShowTabRentability));
        OnPropertyChanged(nameof(PortfoliosTabHeader));
        OnPropertyChanged(nameof(ShowBondPositionActions));
        OnPropertyChanged(nameof(ShowEmptyPositionLossAlerts));
    }

    /// <summary>
    /// Takes one of two paths. Outside detail mode with `IsAccountTimeseries` set, it loads the
    /// account-wide series; otherwise it loads the selected portfolio's series. The range defaults
    /// to "365" when none is selected. Any exception is shown through `ClearTimeseries`, with its
    /// message as the summary.
    /// </summary>
    private async Task LoadTimeseriesAsync()
    {
        try
        {
            var rangeValue = SelectedTimeseriesRange?.Value ?? "365";
            if (!IsPortfolioDetailMode && IsAccountTimeseries)
            {
                var account = await _investService.GetAccountTimeseriesAsync(rangeValue);
                // An empty date list means there is nothing to chart; this check also guards the
                // `[0]` and `[^1]` indexing below.
                if (account.Dates.Count == 0)
                {
                    ClearTimeseries(
                        "Brak danych w wybranym zakresie.",
                        "Historia pojawi się po zapisaniu wycen i odświeżeniu kursów.");
                    return;
                }

                // Values are converted from decimal to double for the chart, and labels are built
                // per date, so the three lists line up index by index.
                NavSeries = account.TotalNav.Select(v => (double)v).ToList();
                PlSeries = account.TotalPl.Select(v => (double)v).ToList();
                TimeseriesLabels = account.Dates.Select(d => InvestCashNoteFormatter.FormatPolishDate(d)).ToList();

                // Metrics compare the first and last points: start NAV, end NAV and end P/L over
                // the number of dates.
                var navStart = account.TotalNav[0];
                var navEnd = account.TotalNav[^1];
                var plEnd = account.TotalPl[^1];
                ApplyTimeseriesMetrics(navStart, navEnd, plEnd, account.Dates.Count, $"Konto · {account.Datasets.Count} portfeli");
                return;
            }

            if (SelectedPortfolio == null)
            {
                ClearTimeseries(
                    "Wybierz portfel.",
                    "Wybierz portfel, aby zobaczyć historię wartości.");
                return;
            }

            // Same flow for a single portfolio, with the series taken from `Points` instead of
            // parallel lists.
            var ts = await _investService.GetTimeseriesAsync(SelectedPortfolio.Id, rangeValue);
            if (ts.Points.Count == 0)
            {
                ClearTimeseries(
                    "Brak danych w wybranym zakresie.",
                    "Historia pojawi się po zapisaniu wycen i odświeżeniu kursów w wybranym zakresie.");
                return;
            }

            NavSeries = ts.Points.Select(p => (double)p.Nav).ToList();
            PlSeries = ts.Points.Select(p => (double)p.Pl).ToList();
            TimeseriesLabels = ts.Points.Select(p => InvestCashNoteFormatter.FormatPolishDate(p.Date)).ToList();

            // `Points` is known to be non-empty here, so first and last exist; with one point,
            // start and end are the same.
            var start = ts.Points[0];
            var end = ts.Points[^1];
            ApplyTimeseriesMetrics(
                start.Nav,
                end.Nav,
                end.Pl,
                ts.Points.Count,
                SelectedPortfolio.Name);
        }
        catch (Exception ex)
        {
            ClearTimeseries(
                ex.Message,
                "Nie udało się wczytać historii wartości portfela.");
        }
    }

    /// <summary>
    /// Resets every series, metric text and tone together, so the view never mixes old and new
    /// values. A blank or null `emptyMessage` falls back to `summary`.
    /// </summary>
    private void ClearTimeseries(string summary, string? emptyMessage = null)
    {
        TimeseriesSummary = summary;
        NavSeries = [];
        PlSeries = [];
        TimeseriesLabels = [];
        TimeseriesPortfolioValueText = "—";
        TimeseriesValueChangeText = "—";
        TimeseriesPlText = "—";
        TimeseriesValueChangeTone = "neutral";
        TimeseriesPlTone = "neutral";
        HasTimeseriesData = false;
        TimeseriesEmptyMessage = string.IsNullOrWhiteSpace(emptyMessage)
            ? summary
            : emptyMessage;
    }

    /// <summary>
    /// Only positive values get a "+" prefix, so 12.5 becomes "+" followed by `Money(12.5)`; zero
    /// and negative values are passed through `Money` unchanged.
    /// </summary>
    private static string SignedMoney(decimal value)
        => (value > 0 ? "+" : string.Empty) + Money(value);

    /// <summary>
    /// Positions are cleared first so old rows disappear even if loading fails. Bond portfolios get
    /// bond rows wired to the selection callback; other portfolios take rows from the portfolio
    /// detail.
    /// </summary>
    private async Task LoadPositionsAsync()
    {
        Positions.Clear();
        // With no portfolio, only the summary is updated; this return happens before the try, so
        // the finally block does not run.
        if (SelectedPortfolio == null)
        {
            UpdatePositionsSummary();
            return;
        }
        try
        {
            if (SelectedPortfolio.IsBond)
            {
                var bonds = await _investService.ListBondPositionsAsync(SelectedPortfolio.Id);
                foreach (var row in bonds)
                {
                    var posRow = new PositionRowVm(row)
                    {
                        SelectionChanged = NotifyBondPositionSelectionChanged
                    };
                    Positions.Add(posRow);
                }
                // This return is inside the try, so the finally block still recomputes shares,
                // badges and summaries for bond rows.
                return;
            }

            var detail = await _investService.GetPortfolioAsync(SelectedPortfolio.Id);
            if (detail != null)
            {
                foreach (var p in detail.Positions)
                    Positions.Add(new PositionRowVm(p));
            }
        }
        catch
        {
            /* ignore */
        }
        finally
        {
            // Runs on every path through the try, whether success, bond return or error, so
            // derived values and command states match the rebuilt list.
            ApplyPositionShares();
            ApplyPositionAlertBadges();
            UpdatePositionsSummary();
            NotifyBondPositionSelectionChanged();
            EditPositionAlertCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(ShowPositionAlertActions));
        }
    }

    /// <summary>
    /// Each share is the row value divided by the total of all known values, times 100. Example:
    /// values 300 and 100 give 75 and 25. Rows without a value count as 0 in the total and get a
    /// null share, as do all rows when the total is not positive.
    /// </summary>
    private void ApplyPositionShares()
    {
        var totalValue = Positions.Sum(p => p.ValueAmount ?? 0m);
        foreach (var row in Positions)
        {
            var share = row.ValueAmount.HasValue && totalValue > 0
                ? row.ValueAmount.Value / totalValue * 100m
                : (decimal?)null;
            row.SetShare(share);
        }
    }

    /// <summary>
    /// The collection is cleared even when loading is skipped for a missing portfolio or a hidden
    /// rentability tab.
    /// </summary>
    private async Task LoadPerformanceAsync()
    {
        PerformanceRows.Clear();
        if (SelectedPortfolio == null || !ShowTabRentability)
            return;
        try
        {
            var data = await _investService.ListPortfolioPerformanceAsync(SelectedPortfolio.Id);
            foreach (var r in data)
            {
                PerformanceRows.Add(new PerformanceRowVm(r));
            }

            RefreshVisiblePerformanceRows();
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// Batches and KPIs are loaded one after another. If the KPI call fails, the batches already
    /// added stay and the KPI rows stay empty.
    /// </summary>
    private async Task LoadBondBatchesAndKpiAsync(int portfolioId)
    {
        BondImportBatches.Clear();
        BondKpiRows.Clear();
        try
        {
            var batches = await _investService.ListBondImportBatchesAsync(portfolioId);
            foreach (var b in batches)
                BondImportBatches.Add(new BondImportBatchRowVm(b));

            var kpi = await _investService.GetBondKpiAsync(portfolioId);
            foreach (var k in kpi.Items)
                BondKpiRows.Add(new BondKpiRowVm(k, false));

            // A totals row, marked by the `true` flag, is appended only when there is at least one
            // item row.
            if (kpi.Items.Count > 0)
                BondKpiRows.Add(new BondKpiRowVm(kpi.Totals, true));
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// Every call increments `_txnInstrumentOptionsVersion`, and after each await the result is
    /// dropped if a newer call has started. This keeps overlapping refreshes from writing stale
    /// lists.
    /// </summary>
    private async Task RefreshTxnInstrumentOptionsAsync(int? forceIncludeInstrumentId = null)
    {
        var version = ++_txnInstrumentOptionsVersion;
        // The forced id takes priority over the current selection when deciding what to reselect
        // afterwards.
        var previousId = forceIncludeInstrumentId ?? TInstrument?.Id;

        IReadOnlyList<InstrumentPickVm> options;
        // For SELL, only instruments with a positive held quantity in `TPortfolio` are offered,
        // plus the forced id. With no portfolio or a failed fetch, only the forced instrument, if
        // any, remains.
        if (string.Equals(TSide, "SELL", StringComparison.OrdinalIgnoreCase))
        {
            var heldIds = new HashSet<int>();
            if (TPortfolio != null)
            {
                try
                {
                    var detail = await _investService.GetPortfolioAsync(TPortfolio.Id);
                    if (version != _txnInstrumentOptionsVersion)
                        return;
                    if (detail != null)
                    {
                        foreach (var pos in detail.Positions.Where(p => p.Quantity > 0))
                            heldIds.Add(pos.InstrumentId);
                    }
                }
                catch
                {
                    if (version != _txnInstrumentOptionsVersion)
                        return;
                }
            }

            options = InstrumentOptions
                .Where(i => heldIds.Contains(i.Id)
                    || (forceIncludeInstrumentId.HasValue && i.Id == forceIncludeInstrumentId.Value))
                .ToList();
        }
        else
        {
            options = InstrumentOptions.ToList();
        }

        // The check is repeated because the BUY path never awaited, and the SELL path may have
        // raced after its fetch.
        if (version != _txnInstrumentOptionsVersion)
            return;

        TxnInstrumentOptions.Clear();
        foreach (var i in options)
            TxnInstrumentOptions.Add(i);

        // The previous id is kept if it is still offered; otherwise the first option is chosen, or
        // null when the list is empty. `ReferenceEquals` avoids reassigning the same object.
        if (previousId.HasValue)
        {
            var pid = previousId.Value;
            var match = TxnInstrumentOptions.FirstOrDefault(x => x.Id == pid)
                ?? TxnInstrumentOptions.FirstOrDefault();
            if (!ReferenceEquals(TInstrument, match))
                TInstrument = match;
        }
        else if (TInstrument != null && TxnInstrumentOptions.All(x => x.Id != TInstrument.Id))
        {
            TInstrument = TxnInstrumentOptions.FirstOrDefault();
        }
    }

    /// <summary>
    /// The editor error and both editing ids are cleared before the per-tab reset. Tabs 2, 8 and 9
    /// run an action and return without opening the editor.
    /// </summary>
    private async Task OpenNewAsync()
    {
        EditorError = null;
        _editingIntId = null;
        _editingLongId = null;

        switch (SelectedTabIndex)
        {
            case 0:
                PName = string.Empty;
                PType = "BROKER";
                PCurrency = "PLN";
                PBroker = string.Empty;
                PNote = string.Empty;
                PInitialAmount = string.Empty;
                PInitialDateValue = null;
                break;
            case 1:
                ISymbol = string.Empty;
                IName = string.Empty;
                IMarket = "GPW";
                ICurrency = "PLN";
                IStooq = string.Empty;
                IActive = true;
                break;
            case 2:
                await OpenAlertSettingsWindowAsync();
                return;
            case 3:
                // The flag is raised while the transaction fields are reset and lowered in
                // finally, even if a setter throws. The instrument list is then refreshed once,
                // explicitly.
                _suppressTxnInstrumentRefresh = true;
                try
                {
                    TPortfolio = ResolveSelectedPortfolioPick() ?? PortfolioOptions.FirstOrDefault();
                    TSide = "BUY";
                    TDate = DateTime.Today.ToString("yyyy-MM-dd", Inv);
                    TQty = string.Empty;
                    TPrice = string.Empty;
                    TFee = "0";
                    TCurrency = "PLN";
                    TNote = string.Empty;
                    IsTxnNoteExpanded = false;
                    ClearTxnFieldErrors();
                }
                finally
                {
                    _suppressTxnInstrumentRefresh = false;
                }

                await RefreshTxnInstrumentOptionsAsync();
                // After the refresh, the first offered instrument is selected no matter what was
                // selected before.
                TInstrument = TxnInstrumentOptions.FirstOrDefault();
                NotifyTransactionSummary();
                break;
            case 4:
                DPortfolio = ResolveSelectedPortfolioPick() ?? PortfolioOptions.FirstOrDefault();
                DInstrument = InstrumentOptions.FirstOrDefault();
                DPayDate = DateTime.Today.ToString("yyyy-MM-dd", Inv);
                DGross = string.Empty;
                DTax = "0";
                DNet = string.Empty;
                DCurrency = "PLN";
                DNote = string.Empty;
                break;
            case 5:
                CPortfolio = ResolveSelectedPortfolioPick() ?? PortfolioOptions.FirstOrDefault();
                CType = "DEPOSIT";
                CDate = DateTime.Today.ToString("yyyy-MM-dd", Inv);
                CAmount = string.Empty;
                CCurrency = "PLN";
                CNote = string.Empty;
                IsCashNoteExpanded = false;
                ClearCashFieldErrors();
                NotifyCashImpact();
                break;
            case 6:
                // Fallback order: the selected portfolio, then the first portfolio marked for
                // manual valuation, then the first option.
                VPortfolio = ResolveSelectedPortfolioPick()
                    ?? PortfolioOptions.FirstOrDefault(p =>
                        Portfolios.FirstOrDefault(x => x.Id == p.Id)?.IsManualValuation == true)
                    ?? PortfolioOptions.FirstOrDefault();
                VYearMonth = DateTime.Today.ToString("yyyy-MM", Inv);
                VAmount = string.Empty;
                VNote = string.Empty;
                break;
            case 7:
                BPortfolio = ResolveBondPortfolioPick();
                BInstrument = BondInstrumentOptions.FirstOrDefault();
                BType = "BUY_EXEC";
                BStatus = "REALIZED";
                BDate = DateTime.Today.ToString("yyyy-MM-dd", Inv);
                BQty = string.Empty;
                BAmount = string.Empty;
                BCurrency = "PLN";
                BNote = string.Empty;
                IsBondNoteExpanded = false;
                ClearBondFieldErrors();
                UpdateShowBondQuantity();
                NotifyBondEffect();
                break;
            case 8:
                await ImportBosAsync();
                return;
            case 9:
                // KPIs are refreshed only when the selected portfolio is a bond portfolio; the
                // status message is set only in that case.
                if (SelectedPortfolio?.IsBond == true)
                {
                    await LoadBondBatchesAndKpiAsync(SelectedPortfolio.Id);
                    Status = "KPI obligacji odświeżone.";
                }
                return;
        }

        // After the editor opens, focus goes to the matching field on tabs 0, 3, 5 and 7; other
        // tabs request no focus.
        NotifyEditorModeProperties();
        ShowEditorWindow();

        if (SelectedTabIndex == 0)
            RequestFocus("PortfolioName");
        else if (SelectedTabIndex == 3)
            RequestFocus(ResolveTxnFocusTarget());
        else if (SelectedTabIndex == 5)
            RequestFocus(ResolveCashFocusTarget());
        else if (SelectedTabIndex == 7)
            RequestFocus(ResolveBondFocusTarget());
    }
}
