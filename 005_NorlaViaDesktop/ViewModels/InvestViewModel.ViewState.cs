/*
 * Holds the bindable view state of the investment module's view model: values stored in private
 * fields and raised through SetProperty, plus computed flags, labels and column headers. Those
 * computed values come from the selected portfolio, the overview or detail mode and the selected
 * tab index. Portfolio filter setters call RefreshVisiblePortfolios, and instrument filter setters
 * call ApplyInstrumentFilter or the debounced search, before raising the dependent filter state.
 * Instrument results are paged by a fixed page size, and the page index is clamped into range.
 * Computed properties have no field of their own, so setters that feed them raise their names
 * explicitly.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NorlaVia.Application.Invest;

namespace NorlaVia.Desktop.ViewModels;

/// <summary>ViewModel modułu Inwestycje — portfele, pozycje, transakcje, dywidendy, gotówka, wyceny manualne.</summary>
public sealed partial class InvestViewModel : ObservableObject
{
    public string DetailTitle => SelectedPortfolio?.Name ?? string.Empty;

    public string DetailSubtitle
    {
        get => _detailSubtitle;
        private set => SetProperty(ref _detailSubtitle, value);
    }

    public string DetailTypeBadge => SelectedPortfolio?.TypeBadge ?? string.Empty;

    /// <summary>
    /// With no portfolio selected, this falls back to "PLN" rather than an empty string, unlike the
    /// title and badge above.
    /// </summary>
    public string DetailCurrency => SelectedPortfolio?.BaseCurrency ?? "PLN";

    public bool HasMultiplePortfolios => Portfolios.Count > 1;

    public bool ShowKpiPortfoliosCard => IsOverviewMode && !ShowOverviewNavKpi;

    public bool ShowOverviewNavKpi => IsOverviewMode;

    /// <summary>
    /// Bond detail shows nominal and current value cards, and other detail views show the net
    /// instruments card. The two flags are mutually exclusive within detail mode.
    /// </summary>
    public bool ShowBondValueKpis => IsPortfolioDetailMode && IsBondPortfolioSelected;

    public bool ShowInstrumentsNetKpi => IsPortfolioDetailMode && !IsBondPortfolioSelected;

    public string KpiPortfoliosLabel => IsOverviewMode
        ? "Portfele"
        : string.Empty;

    /// <summary>
    /// Positions grid headers switch with the portfolio kind: bonds show nominal and current value
    /// instead of quote and value.
    /// </summary>
    public string PositionsPriceColumnHeader => IsBondPortfolioSelected ? "Wartość nominalna" : "Aktualny kurs";

    public string PositionsValueColumnHeader => IsBondPortfolioSelected ? "Wartość aktualna" : "Wartość";

    public string CashHint
    {
        get => _cashHint;
        private set => SetProperty(ref _cashHint, value);
    }

    public string PlHint
    {
        get => _plHint;
        private set => SetProperty(ref _plHint, value);
    }

    public string InstrumentsNetHint
    {
        get => _instrumentsNetHint;
        private set => SetProperty(ref _instrumentsNetHint, value);
    }

    public string BondCurrentHint
    {
        get => _bondCurrentHint;
        private set => SetProperty(ref _bondCurrentHint, value);
    }

    public string PortfoliosHint
    {
        get => _portfoliosHint;
        private set => SetProperty(ref _portfoliosHint, value);
    }

    public string CashTone
    {
        get => _cashTone;
        private set => SetProperty(ref _cashTone, value);
    }

    /// <summary>
    /// Any real change re-filters the portfolio list at once on every keystroke, unlike the
    /// instrument search, which goes through a debounce.
    /// </summary>
    public string PortfolioSearchText
    {
        get => _portfolioSearchText;
        set
        {
            if (SetProperty(ref _portfolioSearchText, value))
            {
                RefreshVisiblePortfolios();
                NotifyPortfolioFilterState();
            }
        }
    }

    /// <summary>
    /// After a change, the setter raises every derived flag, the label and the combo selection
    /// before re-filtering. This keeps the three toggle states and the dropdown in step with one
    /// value.
    /// </summary>
    public InvestPortfolioStatusFilter PortfolioStatusFilter
    {
        get => _portfolioStatusFilter;
        set
        {
            if (SetProperty(ref _portfolioStatusFilter, value))
            {
                OnPropertyChanged(nameof(IsPortfolioFilterAll));
                OnPropertyChanged(nameof(IsPortfolioFilterActive));
                OnPropertyChanged(nameof(IsPortfolioFilterInactive));
                OnPropertyChanged(nameof(PortfolioStatusFilterLabel));
                OnPropertyChanged(nameof(SelectedPortfolioStatusOption));
                RefreshVisiblePortfolios();
                NotifyPortfolioFilterState();
            }
        }
    }

    public bool IsPortfolioFilterAll => PortfolioStatusFilter == InvestPortfolioStatusFilter.All;
    public bool IsPortfolioFilterActive => PortfolioStatusFilter == InvestPortfolioStatusFilter.Active;
    public bool IsPortfolioFilterInactive => PortfolioStatusFilter == InvestPortfolioStatusFilter.Inactive;

    public string PortfolioStatusFilterLabel => PortfolioStatusFilter switch
    {
        InvestPortfolioStatusFilter.Active => "Aktywne",
        InvestPortfolioStatusFilter.Inactive => "Nieaktywne",
        _ => "Wszystkie statusy",
    };

    /// <summary>
    /// The order of this list is relied on by SelectedPortfolioStatusOption, which picks entries by
    /// index: 0 for all, 1 for active and 2 for inactive.
    /// </summary>
    public IReadOnlyList<CodeLabelVm> PortfolioStatusOptions { get; } =
        [
            new("all", "Wszystkie statusy"),
            new("active", "Aktywne"),
            new("inactive", "Nieaktywne"),
        ];

    public CodeLabelVm SelectedPortfolioStatusOption
    {
        // Maps the enum back to the matching list entry so the combo shows the same instance it
        // was given. Any unlisted enum value shows "Wszystkie statusy".
        get => PortfolioStatusFilter switch
        {
            InvestPortfolioStatusFilter.Active => PortfolioStatusOptions[1],
            InvestPortfolioStatusFilter.Inactive => PortfolioStatusOptions[2],
            _ => PortfolioStatusOptions[0],
        };
        set
        {
            // A null option or an unknown code becomes All. Picking the already active filter
            // changes nothing and raises nothing.
            var filter = value?.Value switch
            {
                "active" => InvestPortfolioStatusFilter.Active,
                "inactive" => InvestPortfolioStatusFilter.Inactive,
                _ => InvestPortfolioStatusFilter.All,
            };
            if (PortfolioStatusFilter != filter)
            {
                PortfolioStatusFilter = filter;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// This list is ordered differently from the portfolio options: Active comes first and is the
    /// fallback, so index 0 means Active here.
    /// </summary>
    public IReadOnlyList<CodeLabelVm> InstrumentActivityOptions { get; } =
        [
            new("active", "Aktywne"),
            new("all", "Wszystkie"),
            new("inactive", "Nieaktywne"),
        ];

    public CodeLabelVm SelectedInstrumentActivityOption
    {
        get => InstrumentActivityFilter switch
        {
            InvestInstrumentActivityFilter.All => InstrumentActivityOptions[1],
            InvestInstrumentActivityFilter.Inactive => InstrumentActivityOptions[2],
            _ => InstrumentActivityOptions[0],
        };
        set
        {
            // A null option or an unknown code falls back to Active, the instrument list's default
            // state, not to All.
            var filter = value?.Value switch
            {
                "all" => InvestInstrumentActivityFilter.All,
                "inactive" => InvestInstrumentActivityFilter.Inactive,
                _ => InvestInstrumentActivityFilter.Active,
            };
            if (InstrumentActivityFilter != filter)
            {
                InstrumentActivityFilter = filter;
                OnPropertyChanged();
            }
        }
    }

    public bool HasPortfolios => Portfolios.Count > 0;
    public bool HasVisiblePortfolios => VisiblePortfolios.Count > 0;
    public bool ShowPortfolioEmptyState => IsOverviewMode && !HasPortfolios;
    /// <summary>
    /// Separates "no portfolios at all" from "portfolios exist but the search or status filter
    /// hides them all". Only one of the two empty states can be true at a time.
    /// </summary>
    public bool ShowPortfolioFilterEmptyState => IsOverviewMode && HasPortfolios && !HasVisiblePortfolios;

    /// <summary>
    /// A search of only whitespace does not count as a filter, and neither does the All status.
    /// </summary>
    public bool HasPortfolioFilters =>
        !string.IsNullOrWhiteSpace(PortfolioSearchText)
        || PortfolioStatusFilter != InvestPortfolioStatusFilter.All;

    /// <summary>
    /// Example: one visible portfolio gives "1 portfel", while zero or three give "0 portfeli" and
    /// "3 portfeli".
    /// </summary>
    public string VisiblePortfoliosCountLabel =>
        VisiblePortfolios.Count == 1 ? "1 portfel" : $"{VisiblePortfolios.Count} portfeli";

    public string InstrumentSearchText
    {
        get => _instrumentSearchText;
        set
        {
            // Typing goes through DebounceInstrumentFilterAsync instead of filtering at once. The
            // filter-state notification is still raised on every change.
            if (SetProperty(ref _instrumentSearchText, value))
            {
                DebounceInstrumentFilterAsync();
                NotifyInstrumentFilterState();
            }
        }
    }

    public string InstrumentMarketFilter
    {
        get => _instrumentMarketFilter;
        set
        {
            // Null is stored as an empty string, which the label below shows as "Wszystkie rynki".
            // A new market also returns the list to its first page.
            if (SetProperty(ref _instrumentMarketFilter, value ?? string.Empty))
            {
                ApplyInstrumentFilter(resetPage: true);
                NotifyInstrumentFilterState();
            }
        }
    }

    public string InstrumentCurrencyFilter
    {
        get => _instrumentCurrencyFilter;
        set
        {
            // Same handling as the market filter: null becomes empty, meaning all currencies, and
            // the page is reset to the first.
            if (SetProperty(ref _instrumentCurrencyFilter, value ?? string.Empty))
            {
                ApplyInstrumentFilter(resetPage: true);
                NotifyInstrumentFilterState();
            }
        }
    }

    public InvestInstrumentActivityFilter InstrumentActivityFilter
    {
        get => _instrumentActivityFilter;
        set
        {
            if (SetProperty(ref _instrumentActivityFilter, value))
            {
                OnPropertyChanged(nameof(InstrumentActivityFilterLabel));
                OnPropertyChanged(nameof(SelectedInstrumentActivityOption));
                ApplyInstrumentFilter(resetPage: true);
                NotifyInstrumentFilterState();
            }
        }
    }

    public string InstrumentActivityFilterLabel => InstrumentActivityFilter switch
    {
        InvestInstrumentActivityFilter.All => "Wszystkie",
        InvestInstrumentActivityFilter.Inactive => "Nieaktywne",
        _ => "Aktywne",
    };

    public string InstrumentMarketFilterLabel =>
        string.IsNullOrWhiteSpace(InstrumentMarketFilter)
            ? "Wszystkie rynki"
            : InstrumentMarketFilter;

    public string InstrumentCurrencyFilterLabel =>
        string.IsNullOrWhiteSpace(InstrumentCurrencyFilter)
            ? "Wszystkie waluty"
            : InstrumentCurrencyFilter;

    public bool HasInstruments => Instruments.Count > 0;
    public bool HasVisibleInstruments => VisibleInstruments.Count > 0;
    public bool ShowInstrumentEmptyState => IsOverviewMode && !HasInstruments;
    /// <summary>
    /// The extra InstrumentFilteredCount check keeps this empty state hidden while filtering still
    /// reports matches.
    /// </summary>
    public bool ShowInstrumentFilterEmptyState =>
        IsOverviewMode && HasInstruments && !HasVisibleInstruments && InstrumentFilteredCount == 0;

    /// <summary>
    /// Active is the default activity filter, so only All or Inactive counts as a user filter here.
    /// Whitespace-only text fields do not count.
    /// </summary>
    public bool HasInstrumentFilters =>
        !string.IsNullOrWhiteSpace(InstrumentSearchText)
        || !string.IsNullOrWhiteSpace(InstrumentMarketFilter)
        || !string.IsNullOrWhiteSpace(InstrumentCurrencyFilter)
        || InstrumentActivityFilter != InvestInstrumentActivityFilter.Active;

    public int InstrumentPageSize { get; } = 50;

    public int InstrumentPageIndex
    {
        get => _instrumentPageIndex;
        set
        {
            // The requested page is clamped to the range from 0 to the last page, and an empty
            // result pins it at 0. Example: 120 matches at 50 per page give 3 pages, so a request
            // for 7 becomes 2. The page is rebuilt only when the clamped value differs from the
            // stored one.
            var maxPage = InstrumentPageCount == 0 ? 0 : InstrumentPageCount - 1;
            var normalized = Math.Clamp(value, 0, maxPage);
            if (SetProperty(ref _instrumentPageIndex, normalized))
            {
                RebuildVisibleInstrumentsPage();
                NotifyInstrumentPagingState();
            }
        }
    }

    public int InstrumentFilteredCount
    {
        get => _instrumentFilteredCount;
        private set
        {
            // The page count, paging visibility, range label and count label are all derived from
            // this count, so each is raised by name when it changes.
            if (SetProperty(ref _instrumentFilteredCount, value))
            {
                OnPropertyChanged(nameof(InstrumentResultsCountLabel));
                OnPropertyChanged(nameof(InstrumentPageLabel));
                OnPropertyChanged(nameof(InstrumentPageCount));
                OnPropertyChanged(nameof(ShowInstrumentPaging));
                NotifyInstrumentPagingState();
            }
        }
    }

    /// <summary>
    /// Rounds up so a partly filled last page still counts. Example: 120 / 50 = 2.4 gives 3 pages,
    /// 100 gives 2 pages and 0 gives 0 pages.
    /// </summary>
    public int InstrumentPageCount =>
        InstrumentFilteredCount <= 0
            ? 0
            : (int)Math.Ceiling(InstrumentFilteredCount / (double)InstrumentPageSize);

    /// <summary>
    /// Paging controls appear only when the results exceed one page. Exactly 50 matches show no
    /// pager.
    /// </summary>
    public bool ShowInstrumentPaging => InstrumentFilteredCount > InstrumentPageSize;
    public bool CanGoInstrumentPreviousPage => InstrumentPageIndex > 0;
    /// <summary>
    /// Requires a non-empty result, because with zero pages the check "index &lt; −1" would
    /// otherwise be the only guard.
    /// </summary>
    public bool CanGoInstrumentNextPage => InstrumentFilteredCount > 0 && InstrumentPageIndex < InstrumentPageCount - 1;

    public string InstrumentPageLabel
    {
        get
        {
            if (InstrumentFilteredCount <= 0)
            {
                return "0 z 0";
            }

            // The range is 1-based and the last page is capped at the total. Example: page index 2
            // with 120 matches gives first = 101 and last = min(120, 150) = 120, so the label
            // reads "101–120 z 120".
            var first = InstrumentPageIndex * InstrumentPageSize + 1;
            var last = Math.Min(InstrumentFilteredCount, (InstrumentPageIndex + 1) * InstrumentPageSize);
            return $"{first}–{last} z {InstrumentFilteredCount}";
        }
    }

    public string InstrumentResultsCountLabel =>
        InstrumentFilteredCount == 1 ? "1 instrument" : $"{InstrumentFilteredCount} instrumentów";

    public string NavKpi
    {
        get => _navKpi;
        private set => SetProperty(ref _navKpi, value);
    }

    public string PositionsSummary
    {
        get => _positionsSummary;
        private set => SetProperty(ref _positionsSummary, value);
    }

    /// <summary>
    /// Routine success messages are kept out of the banner. These are any status starting with
    /// "Załadowano" and two exact phrases, all compared without regard to case.
    /// </summary>
    public bool ShowStatusBanner =>
        !string.IsNullOrWhiteSpace(Status)
        && !Status.StartsWith("Załadowano", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(Status, "Inwestycje załadowane.", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(Status, "Lista portfeli", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Error tone comes from case-insensitive substring matches on the status text. "Odsetki:" and
    /// "Wyceny:" results count as errors only when they report that zero were updated.
    /// </summary>
    public bool IsStatusError =>
        Status.Contains("Błąd", StringComparison.OrdinalIgnoreCase)
        || Status.Contains("błąd", StringComparison.OrdinalIgnoreCase)
        || Status.Contains("Brak tabel", StringComparison.OrdinalIgnoreCase)
        || Status.Contains("Brak połączenia", StringComparison.OrdinalIgnoreCase)
        || Status.Contains("usuń je najpierw", StringComparison.OrdinalIgnoreCase)
        || Status.Contains("Portfel nie istnieje", StringComparison.OrdinalIgnoreCase)
        || Status.Contains("brak emisji", StringComparison.OrdinalIgnoreCase)
        || Status.Contains("brak okresu", StringComparison.OrdinalIgnoreCase)
        || Status.Contains("Katalog tabel", StringComparison.OrdinalIgnoreCase)
        || (Status.StartsWith("Odsetki:", StringComparison.OrdinalIgnoreCase) && Status.Contains("zaktualizowano 0", StringComparison.OrdinalIgnoreCase))
        || (Status.StartsWith("Wyceny:", StringComparison.OrdinalIgnoreCase) && Status.Contains("zaktualizowano 0", StringComparison.OrdinalIgnoreCase));

    public LimitRowVm? CurrentLimitRow
    {
        get
        {
            // Prefers the row for the current calendar year. If there is none, it takes the latest
            // year present. Example: rows for the years Y−1 and Y−2 while today is in Y give Y−1.
            // An empty LimitRows gives null.
            var year = DateTime.Today.Year;
            return LimitRows.FirstOrDefault(r => r.TaxYear == year)
                   ?? LimitRows.OrderByDescending(r => r.TaxYear).FirstOrDefault();
        }
    }

    public bool HasCurrentLimitRow => CurrentLimitRow is not null;

    /// <summary>
    /// This is false when no portfolio is selected, because the property pattern fails on null. It
    /// is true only for portfolios that are neither bonds nor manually valued.
    /// </summary>
    public bool IsEquityDetailTabs => SelectedPortfolio is { IsBond: false, IsManualValuation: false };

    public bool ShowPortfoliosOrPositionsTab => IsOverviewMode || ShowTabPositions;

    /// <summary>
    /// Positions and performance tabs are shown for bond and equity portfolios, but not for
    /// manually valued ones.
    /// </summary>
    public bool ShowTabPositions => IsPortfolioDetailMode && SelectedPortfolio is { IsManualValuation: false };
    public bool ShowTabInstruments => IsOverviewMode;
    public bool ShowTabTransactions => IsPortfolioDetailMode && IsEquityDetailTabs;
    public bool ShowTabDividends => IsPortfolioDetailMode && IsEquityDetailTabs;
    /// <summary>
    /// Cash is the only detail tab shared by equity and bond portfolios. Manually valued portfolios
    /// get just the valuations tab instead.
    /// </summary>
    public bool ShowTabCash => IsPortfolioDetailMode && (IsEquityDetailTabs || IsBondPortfolioSelected);
    public bool ShowTabValuations => IsPortfolioDetailMode && SelectedPortfolio?.IsManualValuation == true;
    public bool ShowTabBondEvents => IsPortfolioDetailMode && IsBondPortfolioSelected;
    public bool ShowTabBondImport => IsPortfolioDetailMode && IsBondPortfolioSelected;
    public bool ShowTabBondKpi => IsPortfolioDetailMode && IsBondPortfolioSelected;
    public bool ShowTabPerformance => IsPortfolioDetailMode && SelectedPortfolio is { IsManualValuation: false };
    public bool ShowTabRentability => IsPortfolioDetailMode && IsEquityDetailTabs;

    /// <summary>0 = Portfele, 1 = Instrument, 3 = Transakcje, 4 = Dywidendy, 5 = Gotówka, 6 = Wyceny.</summary>
    public bool IsPortfolioTab => _forcePortfolioEditor || SelectedTabIndex == 0;
    /// <summary>
    /// While _forcePortfolioEditor is set, the portfolio flag is true and the flags for indices 1
    /// to 7 are all false, whatever the selected index.
    /// </summary>
    public bool IsInstrumentTab => !_forcePortfolioEditor && SelectedTabIndex == 1;
    public bool IsTxnTab => !_forcePortfolioEditor && SelectedTabIndex == 3;
    public bool IsDivTab => !_forcePortfolioEditor && SelectedTabIndex == 4;
    public bool IsCashTab => !_forcePortfolioEditor && SelectedTabIndex == 5;
    public bool IsValTab => !_forcePortfolioEditor && SelectedTabIndex == 6;
    public bool IsBondEventsTab => !_forcePortfolioEditor && SelectedTabIndex == 7;
    /// <summary>
    /// No _editingIntId means the portfolio editor is creating a portfolio, not editing one.
    /// SaveButtonText uses the same test.
    /// </summary>
    public bool IsNewPortfolioEditor => IsPortfolioTab && _editingIntId is null;

    public string EditorTitle => ResolveEditorTitle();

    /// <summary>
    /// Checked in this order, so the portfolio editor text wins whenever _forcePortfolioEditor is
    /// set.
    /// </summary>
    public string EditorSubtitle =>
        IsPortfolioTab ? "Utwórz rachunek inwestycyjny i opcjonalnie podaj jego stan początkowy." :
        IsTxnTab ? "Zarejestruj kupno lub sprzedaż instrumentu." :
        IsCashTab ? "Zarejestruj wpłatę lub wypłatę z portfela." :
        IsBondEventsTab ? "Zarejestruj zakup, wykup, odsetki lub inne zdarzenie." :
        string.Empty;

    public bool ShowEditorSubtitle => IsPortfolioTab || IsTxnTab || IsCashTab || IsBondEventsTab;

    public string SaveButtonText =>
        IsPortfolioTab ? (_editingIntId is null ? "Dodaj portfel" : "Zapisz zmiany") : "Zapisz";

    public bool ShowPortfolioTypeBadge => IsPortfolioTab && !string.IsNullOrWhiteSpace(PType);

    public string PortfolioTypeBadgeLabel => AccountTypeLabel(PType);

    /// <summary>
    /// Only the canonical type "BROKER", compared exactly, gets the "Broker" caption. Every other
    /// type, including an empty one, is labelled as a financial institution.
    /// </summary>
    public string PBrokerLabel => string.Equals(
        InvestAccountTypes.Canonical(PType),
        "BROKER",
        StringComparison.Ordinal)
            ? "Broker"
            : "Instytucja finansowa";

    /// <summary>
    /// These flags for indices 8 to 11 ignore _forcePortfolioEditor, unlike the flags for indices 1
    /// to 7 above.
    /// </summary>
    public bool IsBondImportTab => SelectedTabIndex == 8;
    public bool IsBondKpiTab => SelectedTabIndex == 9;
    public bool IsPerformanceTab => SelectedTabIndex == 10;
    public bool IsRentabilityTab => SelectedTabIndex == 11;

    /// <summary>
    /// "Dodaj portfel" appears only in overview mode on tab 0. Detail mode or any other tab gives
    /// the generic "Dodaj".
    /// </summary>
    public string NewButtonLabel => IsPortfolioDetailMode || SelectedTabIndex != 0 ? "Dodaj" : "Dodaj portfel";

    public bool ShowNewButton => CanCreateOnCurrentTab;

    public bool ShowTabEditDeleteButtons => SelectedTabIndex != 0;

    public bool IsBondPortfolioSelected => SelectedPortfolio?.IsBond == true;

    public bool ShowBondPositionActions => IsBondPortfolioSelected && SelectedTabIndex == 0;

    /// <summary>
    /// Recounted over Positions on each read. Because it has no field of its own, bindings see a
    /// new count only when its name is raised.
    /// </summary>
    public int SelectedBondPositionCount => Positions.Count(p => p.IsBond && p.IsSelected);

    public bool HasBondPositions => Positions.Any(p => p.IsBond);

    /// <summary>
    /// Each overlay flag asks InvestAccountTypes about the selected portfolio's account type. With
    /// no portfolio selected, every one of them is false.
    /// </summary>
    public bool HasLimitsOverlay => SelectedPortfolio is not null
        && InvestAccountTypes.HasContributionLimits(SelectedPortfolio.AccountType);

    public bool HasPitOverlay => SelectedPortfolio is not null
        && InvestAccountTypes.HasPitSettlement(SelectedPortfolio.AccountType);

    public bool HasBelkaOverlay => SelectedPortfolio is not null
        && InvestAccountTypes.HasBelkaLedger(SelectedPortfolio.AccountType);

    public bool HasWithdrawalOverlay => SelectedPortfolio is not null
        && InvestAccountTypes.HasWithdrawalSimulator(SelectedPortfolio.AccountType);

    public bool HasWrapperOverlay => SelectedPortfolio is not null
        && InvestAccountTypes.HasTaxWrapperOverlay(SelectedPortfolio.AccountType);

    /// <summary>
    /// Hidden while the editor is open. For that reason the IsEditorOpen setter raises this name.
    /// </summary>
    public bool ShowWrapperPanel => IsPortfolioDetailMode && !IsEditorOpen && HasWrapperOverlay;

    /// <summary>
    /// Withdrawals follow the IKE rules for the canonical types "IKE" and "OIPE" only.
    /// </summary>
    public bool IsIkeStyleWithdrawal => SelectedPortfolio is not null
        && InvestAccountTypes.Canonical(SelectedPortfolio.AccountType) is "IKE" or "OIPE";

    public int WrapperTabIndex
    {
        get => _wrapperTabIndex;
        set => SetProperty(ref _wrapperTabIndex, value);
    }

    public string WrapperStatus
    {
        get => _wrapperStatus;
        private set => SetProperty(ref _wrapperStatus, value);
    }

    /// <summary>
    /// The withdrawal simulator inputs are kept as raw text exactly as typed. Nothing here parses
    /// or checks them.
    /// </summary>
    public string WYears
    {
        get => _wYears;
        set => SetProperty(ref _wYears, value);
    }

    public string WUsePct
    {
        get => _wUsePct;
        set => SetProperty(ref _wUsePct, value);
    }

    public string WLimitBase
    {
        get => _wLimitBase;
        set => SetProperty(ref _wLimitBase, value);
    }

    public string WLimitIndex
    {
        get => _wLimitIndex;
        set => SetProperty(ref _wLimitIndex, value);
    }

    public string WReturn
    {
        get => _wReturn;
        set => SetProperty(ref _wReturn, value);
    }

    public string WBelka
    {
        get => _wBelka;
        set => SetProperty(ref _wBelka, value);
    }

    public string WPit
    {
        get => _wPit;
        set => SetProperty(ref _wPit, value);
    }

    public string WExitTax
    {
        get => _wExitTax;
        set => SetProperty(ref _wExitTax, value);
    }

    public string WithdrawalSummary
    {
        get => _withdrawalSummary;
        private set => SetProperty(ref _withdrawalSummary, value);
    }

    public RangeOptionVm? SelectedTimeseriesRange
    {
        get => _selectedTimeseriesRange;
        set
        {
            // A non-null range starts LoadTimeseriesAsync without awaiting it. Setting null stores
            // the value but triggers no load.
            if (SetProperty(ref _selectedTimeseriesRange, value) && value is not null)
            {
                _ = LoadTimeseriesAsync();
            }
        }
    }

    public TimeseriesScopeOptionVm? SelectedTimeseriesScope
    {
        get => _selectedTimeseriesScope;
        set
        {
            // Besides reloading, a new scope raises IsAccountTimeseries, which is derived from the
            // scope's code.
            if (SetProperty(ref _selectedTimeseriesScope, value) && value is not null)
            {
                OnPropertyChanged(nameof(IsAccountTimeseries));
                _ = LoadTimeseriesAsync();
            }
        }
    }

    public bool IsAccountTimeseries =>
        string.Equals(SelectedTimeseriesScope?.Value, "account", StringComparison.OrdinalIgnoreCase);

    public string TimeseriesSummary
    {
        get => _timeseriesSummary;
        private set => SetProperty(ref _timeseriesSummary, value);
    }

    public IList<double> NavSeries
    {
        get => _navSeries;
        private set => SetProperty(ref _navSeries, value);
    }

    public IList<double> PlSeries
    {
        get => _plSeries;
        private set => SetProperty(ref _plSeries, value);
    }

    public IList<string> TimeseriesLabels
    {
        get => _timeseriesLabels;
        private set => SetProperty(ref _timeseriesLabels, value);
    }

    public string Status
    {
        get => _status;
        private set
        {
            // The banner and error flags are computed from this text, so both are raised whenever
            // the text changes.
            if (SetProperty(ref _status, value))
            {
                OnPropertyChanged(nameof(ShowStatusBanner));
                OnPropertyChanged(nameof(IsStatusError));
            }
        }
    }

    public string SummaryText
    {
        get => _summaryText;
        private set => SetProperty(ref _summaryText, value);
    }

    public string CashKpi
    {
        get => _cashKpi;
        private set => SetProperty(ref _cashKpi, value);
    }

    public string PlKpi
    {
        get => _plKpi;
        private set => SetProperty(ref _plKpi, value);
    }

    public string InstrumentsNetKpi
    {
        get => _instrumentsNetKpi;
        private set => SetProperty(ref _instrumentsNetKpi, value);
    }

    public string BondNominalKpi
    {
        get => _bondNominalKpi;
        private set => SetProperty(ref _bondNominalKpi, value);
    }

    public string BondCurrentKpi
    {
        get => _bondCurrentKpi;
        private set => SetProperty(ref _bondCurrentKpi, value);
    }

    public string PlTone
    {
        get => _plTone;
        private set => SetProperty(ref _plTone, value);
    }

    public string PortfoliosCountKpi
    {
        get => _portfoliosCountKpi;
        private set => SetProperty(ref _portfoliosCountKpi, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Each change calls NotifyCommands, so command availability follows the busy flag.
            if (SetProperty(ref _isBusy, value))
            {
                NotifyCommands();
            }
        }
    }

    public bool IsEditorOpen
    {
        get => _isEditorOpen;
        private set
        {
            // Opening or closing the editor refreshes the commands and also the wrapper panel,
            // which stays hidden while the editor is open.
            if (SetProperty(ref _isEditorOpen, value))
            {
                NotifyCommands();
                OnPropertyChanged(nameof(ShowWrapperPanel));
            }
        }
    }

    public string? EditorError
    {
        get => _editorError;
        private set => SetProperty(ref _editorError, value);
    }
}
