/*
 * Backs the investment screen with four injected services, the bound collections that feed its
 * lists and pickers, and the commands those lists drive. The constructor first stores the services
 * and builds the commands. Almost every command's can-execute predicate checks IsBusy together
 * with tab, selection or mode state. It then seeds the default date fields from today's date and
 * fills the option lists from the code catalogs. The SelectedTabIndex and IsPortfolioDetailMode
 * setters react only to real changes. They send out a batch of property-change notifications and a
 * command refresh so the bound view re-reads its derived flags, headers and command states.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Finance;
using NorlaVia.Application.Invest;
using NorlaVia.Desktop.Ui;

namespace NorlaVia.Desktop.ViewModels;

public sealed partial class InvestViewModel : ObservableObject
{
    private readonly IInvestService _investService;
    private readonly IPortfolioTaxWrapperService _taxWrapperService;
    private readonly IPositionLossAlertService _positionLossAlertService;
    private readonly INbpRatesService _nbpRatesService;
    private readonly EditorWindowSession _editorSession = new();

    // select lists
    public ObservableCollection<PortfolioRowVm> Portfolios { get; } = [];
    public ObservableCollection<PortfolioRowVm> VisiblePortfolios { get; } = [];
    public ObservableCollection<InstrumentRowVm> Instruments { get; } = [];
    public ObservableCollection<InstrumentRowVm> VisibleInstruments { get; } = [];
    public ObservableCollection<string> InstrumentMarketOptions { get; } = [];
    public ObservableCollection<string> InstrumentCurrencyFilterOptions { get; } = [];
    public ObservableCollection<TxnRowVm> Transactions { get; } = [];
    public ObservableCollection<DivRowVm> Dividends { get; } = [];
    public ObservableCollection<CashRowVm> CashMovements { get; } = [];
    public ObservableCollection<ValRowVm> Valuations { get; } = [];
    public ObservableCollection<PositionRowVm> Positions { get; } = [];
    public ObservableCollection<PerformanceRowVm> PerformanceRows { get; } = [];
    public ObservableCollection<BondEventRowVm> BondEvents { get; } = [];
    public ObservableCollection<BondImportBatchRowVm> BondImportBatches { get; } = [];
    public ObservableCollection<BondKpiRowVm> BondKpiRows { get; } = [];
    public ObservableCollection<BondInstrumentPickVm> BondInstrumentOptions { get; } = [];
    public ObservableCollection<CodeLabelVm> BondEventTypeOptions { get; } = [];
    public ObservableCollection<CodeLabelVm> BondStatusOptions { get; } = [];
    public ObservableCollection<CodeLabelVm> AccountTypeOptions { get; } = [];
    public ObservableCollection<CodeLabelVm> SideOptions { get; } = [];
    public ObservableCollection<CodeLabelVm> CashTypeOptions { get; } = [];
    public ObservableCollection<string> CurrencyOptions { get; } = [];
    public ObservableCollection<PortfolioPickVm> PortfolioOptions { get; } = [];
    public ObservableCollection<InstrumentPickVm> InstrumentOptions { get; } = [];
    public ObservableCollection<InstrumentPickVm> TxnInstrumentOptions { get; } = [];
    public ObservableCollection<LimitRowVm> LimitRows { get; } = [];
    public ObservableCollection<PitRowVm> PitRows { get; } = [];
    public ObservableCollection<BelkaRowVm> BelkaRows { get; } = [];
    public ObservableCollection<string> PitRateOptions { get; } = [];
    public ObservableCollection<WithdrawalYearRowVm> WithdrawalRows { get; } = [];
    public ObservableCollection<RangeOptionVm> TimeseriesRangeOptions { get; } = [];
    public ObservableCollection<TimeseriesScopeOptionVm> TimeseriesScopeOptions { get; } = [];

    // commands
    public IAsyncRelayCommand LoadCommand { get; }
    public IAsyncRelayCommand NewCommand { get; }
    public IAsyncRelayCommand EditCommand { get; }
    public IAsyncRelayCommand DeleteCommand { get; }
    public IAsyncRelayCommand SaveCommand { get; }
    public IRelayCommand CancelCommand { get; }
    public IAsyncRelayCommand<object> OpenPortfolioDetailCommand { get; }
    public IAsyncRelayCommand ClosePortfolioDetailCommand { get; }
    public IAsyncRelayCommand EditPortfolioCommand { get; }
    public IAsyncRelayCommand DeletePortfolioCommand { get; }
    public IAsyncRelayCommand RefreshPricesCommand { get; }
    public IAsyncRelayCommand RefreshBondInterestCommand { get; }
    public IAsyncRelayCommand ImportBosCommand { get; }
    public IAsyncRelayCommand ResetBondCommand { get; }
    public IAsyncRelayCommand DeleteSelectedBondInstrumentsCommand { get; }
    public IAsyncRelayCommand DeleteAllBondInstrumentsCommand { get; }
    public IRelayCommand ToggleSelectAllBondPositionsCommand { get; }
    public IAsyncRelayCommand<PitRowVm> SavePitRateCommand { get; }
    public IAsyncRelayCommand<BelkaRowVm> SaveBelkaYearCommand { get; }
    public IAsyncRelayCommand MigrateBelkaCommand { get; }
    public IAsyncRelayCommand RunWithdrawalSimCommand { get; }
    public IRelayCommand ClearPortfolioFiltersCommand { get; }
    public IRelayCommand ClearInstrumentFiltersCommand { get; }
    public IRelayCommand InstrumentPreviousPageCommand { get; }
    public IRelayCommand InstrumentNextPageCommand { get; }

    public InvestViewModel(IInvestService investService, IPortfolioTaxWrapperService taxWrapperService, IPositionLossAlertService positionLossAlertService, INbpRatesService nbpRatesService)
    {
        _investService = investService;
        _taxWrapperService = taxWrapperService;
        _positionLossAlertService = positionLossAlertService;
        _nbpRatesService = nbpRatesService;

        // Called once all four services are assigned and before the remaining commands are
        // created.
        InitPositionAlertCommands();

        // AsyncRelayCommand reads these lambdas only when the view asks CanExecute. Any change to
        // IsBusy, the tab, the selection or the mode must therefore be followed by a can-execute
        // refresh, or buttons keep their old state.
        LoadCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        NewCommand = new AsyncRelayCommand(OpenNewAsync, () => !IsBusy && CanCreateOnCurrentTab);
        // Edit has the most detailed rule of the toolbar commands because the editable row depends
        // on the active tab.
        EditCommand = new AsyncRelayCommand(OpenEditAsync, () =>
        {
            // Busy, no selection, or tab 5 always blocks editing, whatever row is selected.
            if (IsBusy || !HasSelection || SelectedTabIndex == 5)
                return false;

            // On tab 7 the selection alone is not enough. The selected bond event must exist and
            // must not be imported, so imported events stay read-only while manual ones can be
            // edited.
            if (SelectedTabIndex == 7)
            {
                var bondEvent = SelectedBondEvent;
                return bondEvent is not null && !bondEvent.IsImported;
            }

            // On every other tab, a selection while not busy is enough.
            return true;
        });
        DeleteCommand = new AsyncRelayCommand(DeleteAsync, () => !IsBusy && CanDelete);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => !IsBusy && IsEditorOpen);
        // Cancel has no async work, so it is a plain RelayCommand, but it is still blocked while
        // busy so an editor cannot close mid-save.
        CancelCommand = new RelayCommand(CloseEditor, () => IsEditorOpen && !IsBusy);
        // Open and close detail use opposite IsPortfolioDetailMode checks, so at most one of them
        // is enabled at a time. The object parameter is whatever the view passes, such as a
        // clicked row.
        OpenPortfolioDetailCommand = new AsyncRelayCommand<object>(OpenPortfolioDetailAsync, _ => !IsBusy && !IsPortfolioDetailMode);
        ClosePortfolioDetailCommand = new AsyncRelayCommand(ClosePortfolioDetailAsync, () => !IsBusy && IsPortfolioDetailMode);
        EditPortfolioCommand = new AsyncRelayCommand(EditPortfolioAsync, () => !IsBusy && SelectedPortfolio is not null);
        DeletePortfolioCommand = new AsyncRelayCommand(DeletePortfolioAsync, () => !IsBusy && SelectedPortfolio is not null);
        RefreshPricesCommand = new AsyncRelayCommand(RefreshPricesAsync, () => !IsBusy);
        // A null SelectedPortfolio makes IsBond evaluate to null, which ?? turns into false, so
        // the command stays disabled with no portfolio selected.
        RefreshBondInterestCommand = new AsyncRelayCommand(RefreshBondInterestAsync, () => !IsBusy && (SelectedPortfolio?.IsBond ?? false));
        ClearPortfolioFiltersCommand = new RelayCommand(ClearPortfolioFilters, () => HasPortfolioFilters);
        ClearInstrumentFiltersCommand = new RelayCommand(ClearInstrumentFilters, () => HasInstrumentFilters);
        // The page commands change InstrumentPageIndex directly by one. Staying within range
        // relies entirely on CanGoInstrumentPreviousPage and CanGoInstrumentNextPage.
        InstrumentPreviousPageCommand = new RelayCommand(() => InstrumentPageIndex--, () => CanGoInstrumentPreviousPage);
        InstrumentNextPageCommand = new RelayCommand(() => InstrumentPageIndex++, () => CanGoInstrumentNextPage);
        ImportBosCommand = new AsyncRelayCommand(ImportBosAsync, () => !IsBusy);
        ResetBondCommand = new AsyncRelayCommand(ResetBondAsync, () => !IsBusy);
        // Enabled only when at least one bond position is ticked. Ticking or unticking rows
        // changes this result, so those changes need a can-execute refresh too.
        DeleteSelectedBondInstrumentsCommand = new AsyncRelayCommand(DeleteSelectedBondInstrumentsAsync,
            () => !IsBusy && IsBondPortfolioSelected && Positions.Any(p => p.IsBond && p.IsSelected));
        // Delete-all and toggle-select-all share the same predicate: a bond portfolio is selected
        // and it has at least one bond position, ticked or not.
        DeleteAllBondInstrumentsCommand = new AsyncRelayCommand(DeleteAllBondInstrumentsAsync,
            () => !IsBusy && IsBondPortfolioSelected && Positions.Any(p => p.IsBond));
        ToggleSelectAllBondPositionsCommand = new RelayCommand(ToggleSelectAllBondPositions,
            () => !IsBusy && IsBondPortfolioSelected && Positions.Any(p => p.IsBond));
        SavePitRateCommand = new AsyncRelayCommand<PitRowVm>(SavePitRateAsync, _ => !IsBusy);
        SaveBelkaYearCommand = new AsyncRelayCommand<BelkaRowVm>(SaveBelkaYearAsync, _ => !IsBusy);
        MigrateBelkaCommand = new AsyncRelayCommand(MigrateBelkaAsync, () => !IsBusy && HasBelkaOverlay);
        RunWithdrawalSimCommand = new AsyncRelayCommand(RunWithdrawalSimAsync, () => !IsBusy && HasWithdrawalOverlay);

        // Today is read once, so all four transaction-style date fields start with the same
        // yyyy-MM-dd string formatted with Inv.
        var today = DateTime.Today;
        _tDate = today.ToString("yyyy-MM-dd", Inv);
        _dPayDate = _tDate;
        _cDate = _tDate;
        _bDate = _tDate;
        // The valuation field keeps only the year and month, following the yyyy-MM pattern.
        _vYearMonth = today.ToString("yyyy-MM", Inv);

        foreach (var code in BondEventTypes.All)
            BondEventTypeOptions.Add(new CodeLabelVm(code, BondEventTypes.Labels.GetValueOrDefault(code, code)));

        foreach (var code in BondEventStatuses.All)
            BondStatusOptions.Add(new CodeLabelVm(code, BondEventStatuses.Label(code)));

        foreach (var code in InvestTxnSides.All)
            SideOptions.Add(new CodeLabelVm(code, InvestTxnSides.Label(code)));

        foreach (var code in InvestCashTypes.All)
            CashTypeOptions.Add(new CodeLabelVm(code, InvestCashTypes.Label(code)));

        // The PIT rate choices are a fixed list of strings in this order, starting with an empty
        // string.
        foreach (var rate in new[] { "", "12", "17", "32" })
            PitRateOptions.Add(rate);

        // Range options are copied in the order InvestTimeseriesRanges.Options yields them. The
        // tuple's value becomes the bound value and its label becomes the display text.
        foreach (var (value, label) in InvestTimeseriesRanges.Options)
            TimeseriesRangeOptions.Add(new RangeOptionVm(value, label));

        // The scope option values "account" and "portfolio" are the machine keys, and the Polish
        // texts are only what the user sees.
        TimeseriesScopeOptions.Add(new TimeseriesScopeOptionVm("account", "Całe konto"));
        TimeseriesScopeOptions.Add(new TimeseriesScopeOptionVm("portfolio", "Wybrany portfel"));

        // Runs last, after the catalog-based option lists above are filled.
        EnsureDetailFilterOptionsInitialized();
    }

    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set
        {
            // SetProperty returns false when the same tab is set again, so re-selecting the
            // current tab triggers nothing below, not even a reload.
            if (SetProperty(ref _selectedTabIndex, value))
            {
                // Any open editor is closed on a real tab change, so an edit started on one tab
                // cannot be saved against another tab's data.
                CloseEditor();
                // Commands are refreshed because NewCommand, EditCommand and DeleteCommand all
                // depend on the active tab.
                NotifyCommands();
                NotifyToolbarLabels();
                OnPropertyChanged(nameof(IsPortfolioTab));
                OnPropertyChanged(nameof(IsInstrumentTab));
                OnPropertyChanged(nameof(IsLossAlertsTab));
                OnPropertyChanged(nameof(IsTxnTab));
                OnPropertyChanged(nameof(IsDivTab));
                OnPropertyChanged(nameof(IsCashTab));
                OnPropertyChanged(nameof(IsValTab));
                OnPropertyChanged(nameof(IsBondEventsTab));
                OnPropertyChanged(nameof(IsBondImportTab));
                OnPropertyChanged(nameof(IsBondKpiTab));
                OnPropertyChanged(nameof(IsPerformanceTab));
                OnPropertyChanged(nameof(IsRentabilityTab));
                OnPropertyChanged(nameof(ShowWrapperPanel));
                OnPropertyChanged(nameof(ShowBondPositionActions));
                OnPropertyChanged(nameof(ShowEmptyPositionLossAlerts));
                // Tabs 10 and 11 start their loads without awaiting. The setter returns at once
                // and the data arrives whenever the task completes.
                if (value == 10)
                {
                    _ = LoadTimeseriesAsync();
                }
                else if (value == 11)
                {
                    _ = LoadPerformanceAsync();
                }
            }
        }
    }

    public bool IsPortfolioDetailMode
    {
        get => _isPortfolioDetailMode;
        private set
        {
            // Returning early on an unchanged value keeps the long notification list below from
            // firing when the mode is set to what it already is.
            if (!SetProperty(ref _isPortfolioDetailMode, value))
                return;

            // Entering or leaving detail mode changes which tabs, KPI cards and column headers
            // apply. Every property derived from the mode is named here so the view re-reads it.
            NotifyTabVisibility();
            // OpenPortfolioDetailCommand and ClosePortfolioDetailCommand read this flag, so
            // without this refresh both buttons would keep their old enabled state.
            NotifyCommands();
            NotifyToolbarLabels();
            OnPropertyChanged(nameof(IsOverviewMode));
            OnPropertyChanged(nameof(PortfoliosTabHeader));
            OnPropertyChanged(nameof(ShowWrapperPanel));
            OnPropertyChanged(nameof(DetailTitle));
            OnPropertyChanged(nameof(KpiPortfoliosLabel));
            OnPropertyChanged(nameof(ShowKpiPortfoliosCard));
            OnPropertyChanged(nameof(ShowOverviewNavKpi));
            OnPropertyChanged(nameof(ShowBondValueKpis));
            OnPropertyChanged(nameof(ShowInstrumentsNetKpi));
            OnPropertyChanged(nameof(PositionsPriceColumnHeader));
            OnPropertyChanged(nameof(PositionsValueColumnHeader));
            OnPropertyChanged(nameof(HasMultiplePortfolios));
        }
    }

    /// <summary>
    /// Has no backing field of its own. The view learns of changes only through the
    /// OnPropertyChanged call in the IsPortfolioDetailMode setter.
    /// </summary>
    public bool IsOverviewMode => !IsPortfolioDetailMode;

    /// <summary>
    /// The same tab is titled "Pozycje" in detail mode and "Portfele" in overview mode. Its change
    /// is also raised from the IsPortfolioDetailMode setter.
    /// </summary>
    public string PortfoliosTabHeader => IsPortfolioDetailMode ? "Pozycje" : "Portfele";
}
