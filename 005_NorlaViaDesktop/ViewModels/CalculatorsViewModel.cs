/*
 * Backs a calculator screen with five tabs: PPK, IKE, IKZE, OKI and retirement. Every input is
 * kept as user-typed text, and every output is a bindable display property. Each parameter setter
 * goes through OnParameterChanged, which revalidates only the selected tab, marks a shown result
 * as stale and refreshes whether SimulateCommand can run. Simulate parses the current tab's text
 * with RequireDec and calls the matching IInvestCalculatorService method. It hands the result to a
 * CalculatorsResultPresentation helper that builds KPI, headline, structure and chart values, and
 * ApplyPresentation copies those into properties. Switching tabs clears the result and status,
 * while LoadAsync pulls limits and retirement balances from the service and writes them back
 * through the same setters.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Invest;

namespace NorlaVia.Desktop.ViewModels;

public sealed class CalculatorsViewModel : ObservableObject
{
    /// <summary>
    /// Polish culture formats text shown to the user, such as the months hint, year counts and the
    /// load timestamp. It is also the second culture TryParseDecimal tries when parsing input.
    /// </summary>
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");
    /// <summary>
    /// Invariant culture writes numbers back into input fields. Values set by LoadAsync and
    /// ResetAsync therefore always use a dot decimal separator, which TryParseDecimal accepts on
    /// its first attempt.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Sole source of defaults, balances and every simulation result; this class only parses input
    /// and moves values into display properties.
    /// </summary>
    private readonly IInvestCalculatorService _calculatorService;

    /// <summary>
    /// Set only by LoadAsync. While it is true, Load, Reset and Simulate are all disabled.
    /// </summary>
    private bool _isBusy;
    private string _status = string.Empty;
    /// <summary>
    /// Tab keys are the literal strings PPK, IKE, IKZE, OKI and RETIREMENT, and every switch in
    /// this class compares against them. Any other value falls to the default arms: a valid form,
    /// retirement-style column headers and no simulation.
    /// </summary>
    private string _selectedTab = "PPK";

    private string _resultHeadline = string.Empty;
    private string _resultDetail = string.Empty;
    private bool _hasResult;
    /// <summary>
    /// Marks a displayed result whose inputs changed after it was computed; OnParameterChanged
    /// raises it only while _hasResult is true.
    /// </summary>
    private bool _needsRecalculation;
    /// <summary>
    /// Tone strings start as neutral and are replaced by whatever the presentation helper returns;
    /// ClearResult puts neutral back.
    /// </summary>
    private string _resultTone = "neutral";

    /// <summary>
    /// Fallback limits that ResetAsync writes into the limit-base fields. A successful LoadAsync
    /// replaces both with the service defaults.
    /// </summary>
    private decimal _ikeLimit = 24576;
    private decimal _ikzeLimit = 9388.80m;

    /// <summary>
    /// Initial header texts equal the PPK branch of UpdateColumnHeaders, matching the initial tab;
    /// the constructor applies that branch again anyway.
    /// </summary>
    private string _resultColumn1Header = "Miesiąc";
    private string _resultColumn2Header = "Wpłata pracownika";
    private string _resultColumn3Header = "Wpłata pracodawcy";
    private string _resultColumn4Header = "Wypłata";
    private string _resultColumn5Header = "Podatek Belki";
    private bool _showResultColumn5 = true;

    // KPI cards
    private string _kpi1Label = string.Empty;
    private string _kpi1Value = string.Empty;
    private string _kpi1Tone = "neutral";
    private string _kpi2Label = string.Empty;
    private string _kpi2Value = string.Empty;
    private string _kpi2Tone = "neutral";
    private string _kpi3Label = string.Empty;
    private string _kpi3Value = string.Empty;
    private string _kpi3Tone = "neutral";
    private bool _showKpi3 = true;

    private string _resultsTitle = "Wynik";
    private string _resultsSubtitle = string.Empty;
    private string _chartPrimaryLegend = "Suma wpłat";
    private string _chartSecondaryLegend = "Wartość prognozowana";
    private string _chartAccessibilityName = "Wykres prognozy kalkulatora";

    /// <summary>
    /// Chart series start as empty arrays rather than null, so bindings always see a list;
    /// ClearResult restores the same empty arrays.
    /// </summary>
    private IList<double> _chartPrimary = Array.Empty<double>();
    private IList<double> _chartSecondary = Array.Empty<double>();
    private IList<string> _chartLabels = Array.Empty<string>();
    private bool _hasChart;

    // ---- Retirement result cards ----------------------------------------
    private bool _retirementHasShortfall;
    /// <summary>
    /// Retirement card texts are filled only by SimulateRetirement and are blanked by ClearResult.
    /// </summary>
    private bool _retirementHasWithdrawal;
    private string _retirementNeedText = string.Empty;
    private string _retirementPortfolioValueText = string.Empty;
    private string _retirementShortfallText = string.Empty;
    private string _retirementMonthlySaveText = string.Empty;
    private string _retirementSurplusText = string.Empty;
    private string _retirementYearsText = string.Empty;
    private string _retirementWithdrawalPeriodText = string.Empty;
    private string _retirementFutureMonthlyTargetText = string.Empty;
    private string _retirementTotalWithdrawnText = string.Empty;
    private string _retirementRemainderText = string.Empty;
    private string _retirementTotalFromPortfoliosText = string.Empty;
    /// <summary>
    /// Says when balances were last fetched. LoadAsync sets it on success and empties it on
    /// failure, and ClearResult leaves it untouched.
    /// </summary>
    private string _balancesStatusText = string.Empty;

    // ---- PPK params ------------------------------------------------------
    private string _ppkSalary = "10000";
    /// <summary>
    /// Inputs are stored as strings so that partly typed or invalid text can stay in the form. The
    /// same literals appear again in ResetAsync, so a changed default has to be made in both
    /// places.
    /// </summary>
    private string _ppkEmpPct = "2";
    private string _ppkEmprPct = "1.5";
    private string _ppkPitPct = "12";
    private string _ppkBelkaPct = "19";
    private string _ppkReturnPct = "0";
    private string _ppkFeePct = "0";
    private string _ppkMonths = "12";
    private string _ppkRefundEvery = "1";
    private bool _ppkIncludeWelcome = true;
    private bool _ppkIncludeAnnual = true;
    private string _ppkWelcomeMonth = "4";
    private string _ppkAnnualDelay = "3";
    /// <summary>
    /// Minimum wage default comes from PpkDefaults, the same source ResetAsync uses.
    /// </summary>
    private string _ppkMinWage = PpkDefaults.MinWage2026Text;
    /// <summary>
    /// Holds one of the ReducedOptions strings, which is passed to PpkSimulationInput unchanged.
    /// </summary>
    private string _ppkReduced = "auto";

    // ---- IKE params ------------------------------------------------------
    private string _ikeYears = "20";
    /// <summary>
    /// IKE defaults are repeated in ResetAsync, except the limit base, which ResetAsync takes from
    /// _ikeLimit instead of this literal.
    /// </summary>
    private string _ikeUsePct = "100";
    private string _ikeLimitBase = "24576";
    private string _ikeLimitIndex = "5";
    private string _ikeReturnPct = "5";
    private string _ikeBelkaPct = "19";

    // ---- IKZE params -----------------------------------------------------
    private string _ikzeYears = "17";
    private string _ikzeUsePct = "100";
    /// <summary>
    /// Written with a dot so it parses on TryParseDecimal's first, invariant attempt.
    /// </summary>
    private string _ikzeLimitBase = "9388.8";
    private string _ikzeLimitIndex = "5";
    private string _ikzeReturnPct = "5";
    private string _ikzePitPct = "12";
    private string _ikzeExitTax = "10";
    private string _ikzeBelkaPct = "19";

    // ---- OKI params ------------------------------------------------------
    private string _okiYears = "10";
    /// <summary>
    /// These OKI defaults are literals. ResetAsync takes the tax rate, Belka rate, both limits and
    /// the start year from OkiDefaults, so after a reset those fields can hold different text than
    /// these initial strings.
    /// </summary>
    private string _okiInitial = "50000";
    private string _okiAnnual = "12000";
    private string _okiInvestAlloc = "75";
    private string _okiSavingsAlloc = "25";
    private string _okiReturnPct = "7";
    private string _okiAssetTaxRate = "0.85";
    private string _okiBelkaPct = "19";
    private string _okiInvestmentLimit = "100000";
    private string _okiSavingsLimit = "25000";
    private string _okiLimitIndex = "0";
    private string _okiStartYear = "2027";
    private string _okiControlInvest = "80000";
    private string _okiControlSavings = "20000";
    private string _okiControlNonQual = "0";

    // ---- Retirement params -----------------------------------------------
    private string _retYear = (DateTime.Today.Year + 20).ToString(Inv);
    private string _retMonthsLife = "240";
    private string _retMonthlyTarget = "3000";
    private string _retInflation = "3.5";
    private string _retReturn = "5";
    /// <summary>
    /// Balances start at zero; LoadAsync overwrites them with the service values when it succeeds.
    /// </summary>
    private string _retBalanceIke = "0";
    private string _retBalanceIkze = "0";
    private string _retBalancePpk = "0";
    private string _retBalanceBonds = "0";

    // ---- Validation ------------------------------------------------------
    private string _retYearError = string.Empty;
    /// <summary>
    /// Only the retirement tab has per-field error texts; every other tab reports through
    /// _genericFormError alone.
    /// </summary>
    private string _retMonthsLifeError = string.Empty;
    private string _retMonthlyTargetError = string.Empty;
    private string _retInflationError = string.Empty;
    private string _retReturnError = string.Empty;
    private string _retBalanceIkeError = string.Empty;
    private string _retBalanceIkzeError = string.Empty;
    private string _retBalancePpkError = string.Empty;
    private string _retBalanceBondsError = string.Empty;
    private string _genericFormError = string.Empty;

    /// <summary>
    /// Breakdown rows for the current result; ApplyPresentation refills the same collection
    /// instance, and ClearResult empties it.
    /// </summary>
    public ObservableCollection<CalcStructureRowVm> StructureRows { get; } = new();
    public ObservableCollection<CalcRowVm> ResultRows { get; } = new();

    /// <summary>
    /// Choices for PpkReduced; the chosen string goes into PpkSimulationInput as it is.
    /// </summary>
    public ObservableCollection<string> ReducedOptions { get; } = new() { "auto", "yes", "no" };

    /// <summary>
    /// Wires the commands first, then derives headers, the months hint and IsFormValid from the
    /// initial field values. The view therefore starts on a validated default PPK form with no
    /// result.
    /// </summary>
    public CalculatorsViewModel(IInvestCalculatorService calculatorService)
    {
        _calculatorService = calculatorService;

        LoadCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        // Simulate also requires IsFormValid. Its enablement is refreshed by ValidateCurrentTab,
        // by the IsBusy setter and by SimulateRetirement when the service rejects the year.
        SimulateCommand = new RelayCommand(Simulate, CanSimulate);
        ResetCommand = new AsyncRelayCommand(ResetAsync, () => !IsBusy);
        // Each tab command goes through SelectTab, which also clears the current result and status
        // and revalidates the new tab.
        SelectPpkCommand = new RelayCommand(() => SelectTab("PPK"));
        SelectIkeCommand = new RelayCommand(() => SelectTab("IKE"));
        SelectIkzeCommand = new RelayCommand(() => SelectTab("IKZE"));
        SelectOkiCommand = new RelayCommand(() => SelectTab("OKI"));
        SelectRetirementCommand = new RelayCommand(() => SelectTab("RETIREMENT"));

        UpdateColumnHeaders();
        UpdateResultHeaders();
        RefreshRetirementHints();
        // Sets IsFormValid from the default inputs without raising a can-execute change on
        // SimulateCommand.
        ValidateCurrentTab(notifySimulate: false);
    }

    public IAsyncRelayCommand LoadCommand { get; }
    public IRelayCommand SimulateCommand { get; }
    public IAsyncRelayCommand ResetCommand { get; }
    public IRelayCommand SelectPpkCommand { get; }
    public IRelayCommand SelectIkeCommand { get; }
    public IRelayCommand SelectIkzeCommand { get; }
    public IRelayCommand SelectOkiCommand { get; }
    public IRelayCommand SelectRetirementCommand { get; }

    // ---- Status ----------------------------------------------------------
    public string Status
    {
        get => _status;
        private set
        {
            // Banner visibility and error styling are derived from the status text, so both are
            // raised again whenever the text changes.
            if (SetProperty(ref _status, value))
            {
                OnPropertyChanged(nameof(ShowStatusBanner));
                OnPropertyChanged(nameof(IsStatusError));
            }
        }
    }

    /// <summary>
    /// An empty or whitespace status hides the banner, and so does any status that starts with
    /// Zakładka:, compared case-insensitively.
    /// </summary>
    public bool ShowStatusBanner =>
        !string.IsNullOrWhiteSpace(Status)
        && !Status.StartsWith("Zakładka:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Error styling is a substring test. Load and simulation failure messages contain Błąd, and
    /// the retirement invalid-year message contains niepoprawn. The prompt to fix parameters
    /// matches neither, so it shows as a normal banner.
    /// </summary>
    public bool IsStatusError =>
        Status.Contains("Błąd", StringComparison.OrdinalIgnoreCase)
        || Status.Contains("błąd", StringComparison.OrdinalIgnoreCase)
        || Status.Contains("niepoprawn", StringComparison.OrdinalIgnoreCase);

    // ---- Tabs ------------------------------------------------------------
    public string SelectedTab
    {
        get => _selectedTab;
        private set
        {
            // Every property computed from the tab is raised again here and the headers are
            // rebuilt. Result data is not touched, so callers must clear it themselves, as
            // SelectTab does.
            if (SetProperty(ref _selectedTab, value))
            {
                OnPropertyChanged(nameof(IsPpkTab));
                OnPropertyChanged(nameof(IsIkeTab));
                OnPropertyChanged(nameof(IsIkzeTab));
                OnPropertyChanged(nameof(IsOkiTab));
                OnPropertyChanged(nameof(IsRetirementTab));
                OnPropertyChanged(nameof(TabLabel));
                OnPropertyChanged(nameof(ParametersSubtitle));
                OnPropertyChanged(nameof(EmptyStateHint));
                UpdateResultHeaders();
                UpdateColumnHeaders();
            }
        }
    }

    /// <summary>
    /// Visibility flags for each tab's panels; the SelectedTab setter raises all five together.
    /// </summary>
    public bool IsPpkTab => SelectedTab == "PPK";
    public bool IsIkeTab => SelectedTab == "IKE";
    public bool IsIkzeTab => SelectedTab == "IKZE";
    public bool IsOkiTab => SelectedTab == "OKI";
    public bool IsRetirementTab => SelectedTab == "RETIREMENT";

    /// <summary>
    /// Display name for the tab. Only RETIREMENT differs from its key, and unknown keys are shown
    /// as they are.
    /// </summary>
    public string TabLabel => SelectedTab switch
    {
        "PPK" => "PPK",
        "IKE" => "IKE",
        "IKZE" => "IKZE",
        "OKI" => "OKI",
        "RETIREMENT" => "Emerytura",
        _ => SelectedTab,
    };

    public string ParametersSubtitle => SelectedTab switch
    {
        "PPK" => "Składki, dopłaty i okres symulacji PPK.",
        "IKE" => "Limity, wpłaty i porównanie z rachunkiem zwykłym.",
        "IKZE" => "Ulga PIT, limity i podatek przy wypłacie.",
        "OKI" => "Kapitał, alokacja, limity zwolnień i kontrola podatku od aktywów.",
        "RETIREMENT" => "Plan emerytury i aktualne salda.",
        _ => string.Empty,
    };

    /// <summary>
    /// Text for the no-result state, supplied by the presentation helper for the current tab.
    /// UpdateResultHeaders raises it again.
    /// </summary>
    public string EmptyStateHint => CalculatorsResultPresentation.EmptyHint(SelectedTab);

    public string ResultsTitle
    {
        get => _resultsTitle;
        private set => SetProperty(ref _resultsTitle, value);
    }

    public string ResultsSubtitle
    {
        get => _resultsSubtitle;
        private set => SetProperty(ref _resultsSubtitle, value);
    }

    public string ChartPrimaryLegend
    {
        get => _chartPrimaryLegend;
        private set => SetProperty(ref _chartPrimaryLegend, value);
    }

    public string ChartSecondaryLegend
    {
        get => _chartSecondaryLegend;
        private set => SetProperty(ref _chartSecondaryLegend, value);
    }

    public string ChartAccessibilityName
    {
        get => _chartAccessibilityName;
        private set => SetProperty(ref _chartAccessibilityName, value);
    }

    public IList<double> ChartPrimary
    {
        get => _chartPrimary;
        private set => SetProperty(ref _chartPrimary, value);
    }

    public IList<double> ChartSecondary
    {
        get => _chartSecondary;
        private set => SetProperty(ref _chartSecondary, value);
    }

    public IList<string> ChartLabels
    {
        get => _chartLabels;
        private set => SetProperty(ref _chartLabels, value);
    }

    public bool HasChart
    {
        get => _hasChart;
        private set => SetProperty(ref _hasChart, value);
    }

    public bool NeedsRecalculation
    {
        get => _needsRecalculation;
        private set
        {
            // The stale banner depends on both NeedsRecalculation and HasResult, so each of their
            // setters raises it.
            if (SetProperty(ref _needsRecalculation, value))
            {
                OnPropertyChanged(nameof(ShowStaleResultBanner));
            }
        }
    }

    /// <summary>
    /// Shown only when a result is displayed and an input changed after it was computed, for
    /// example when PpkSalary is edited after a PPK simulation.
    /// </summary>
    public bool ShowStaleResultBanner => HasResult && NeedsRecalculation;

    public string ResultHeadline
    {
        get => _resultHeadline;
        private set => SetProperty(ref _resultHeadline, value);
    }

    public string ResultDetail
    {
        get => _resultDetail;
        private set => SetProperty(ref _resultDetail, value);
    }

    public bool HasResult
    {
        get => _hasResult;
        private set
        {
            if (SetProperty(ref _hasResult, value))
            {
                OnPropertyChanged(nameof(ShowStaleResultBanner));
            }
        }
    }

    public string ResultTone
    {
        get => _resultTone;
        private set => SetProperty(ref _resultTone, value);
    }

    public string ResultColumn1Header
    {
        get => _resultColumn1Header;
        private set => SetProperty(ref _resultColumn1Header, value);
    }

    public string ResultColumn2Header
    {
        get => _resultColumn2Header;
        private set => SetProperty(ref _resultColumn2Header, value);
    }

    public string ResultColumn3Header
    {
        get => _resultColumn3Header;
        private set => SetProperty(ref _resultColumn3Header, value);
    }

    public string ResultColumn4Header
    {
        get => _resultColumn4Header;
        private set => SetProperty(ref _resultColumn4Header, value);
    }

    public string ResultColumn5Header
    {
        get => _resultColumn5Header;
        private set => SetProperty(ref _resultColumn5Header, value);
    }

    public bool ShowResultColumn5
    {
        get => _showResultColumn5;
        private set => SetProperty(ref _showResultColumn5, value);
    }

    public string Kpi1Label
    {
        get => _kpi1Label;
        private set => SetProperty(ref _kpi1Label, value);
    }

    public string Kpi1Value
    {
        get => _kpi1Value;
        private set => SetProperty(ref _kpi1Value, value);
    }

    public string Kpi1Tone
    {
        get => _kpi1Tone;
        private set => SetProperty(ref _kpi1Tone, value);
    }

    public string Kpi2Label
    {
        get => _kpi2Label;
        private set => SetProperty(ref _kpi2Label, value);
    }

    public string Kpi2Value
    {
        get => _kpi2Value;
        private set => SetProperty(ref _kpi2Value, value);
    }

    public string Kpi2Tone
    {
        get => _kpi2Tone;
        private set => SetProperty(ref _kpi2Tone, value);
    }

    public string Kpi3Label
    {
        get => _kpi3Label;
        private set => SetProperty(ref _kpi3Label, value);
    }

    public string Kpi3Value
    {
        get => _kpi3Value;
        private set => SetProperty(ref _kpi3Value, value);
    }

    public string Kpi3Tone
    {
        get => _kpi3Tone;
        private set => SetProperty(ref _kpi3Tone, value);
    }

    public bool ShowKpi3
    {
        get => _showKpi3;
        private set => SetProperty(ref _showKpi3, value);
    }

    public bool RetirementHasShortfall
    {
        get => _retirementHasShortfall;
        private set => SetProperty(ref _retirementHasShortfall, value);
    }

    public bool RetirementHasWithdrawal
    {
        get => _retirementHasWithdrawal;
        private set => SetProperty(ref _retirementHasWithdrawal, value);
    }

    public string RetirementNeedText
    {
        get => _retirementNeedText;
        private set => SetProperty(ref _retirementNeedText, value);
    }

    public string RetirementPortfolioValueText
    {
        get => _retirementPortfolioValueText;
        private set => SetProperty(ref _retirementPortfolioValueText, value);
    }

    public string RetirementShortfallText
    {
        get => _retirementShortfallText;
        private set => SetProperty(ref _retirementShortfallText, value);
    }

    public string RetirementMonthlySaveText
    {
        get => _retirementMonthlySaveText;
        private set => SetProperty(ref _retirementMonthlySaveText, value);
    }

    public string RetirementSurplusText
    {
        get => _retirementSurplusText;
        private set => SetProperty(ref _retirementSurplusText, value);
    }

    public string RetirementYearsText
    {
        get => _retirementYearsText;
        private set => SetProperty(ref _retirementYearsText, value);
    }

    public string RetirementWithdrawalPeriodText
    {
        get => _retirementWithdrawalPeriodText;
        private set => SetProperty(ref _retirementWithdrawalPeriodText, value);
    }

    public string RetirementFutureMonthlyTargetText
    {
        get => _retirementFutureMonthlyTargetText;
        private set => SetProperty(ref _retirementFutureMonthlyTargetText, value);
    }

    public string RetirementTotalWithdrawnText
    {
        get => _retirementTotalWithdrawnText;
        private set => SetProperty(ref _retirementTotalWithdrawnText, value);
    }

    public string RetirementRemainderText
    {
        get => _retirementRemainderText;
        private set => SetProperty(ref _retirementRemainderText, value);
    }

    public string RetirementTotalFromPortfoliosText
    {
        get => _retirementTotalFromPortfoliosText;
        private set => SetProperty(ref _retirementTotalFromPortfoliosText, value);
    }

    public string BalancesStatusText
    {
        get => _balancesStatusText;
        private set => SetProperty(ref _balancesStatusText, value);
    }

    /// <summary>Derived years hint shown under retirement months-life field.</summary>
    public string RetMonthsLifeHint
    {
        // Invalid, zero or negative months give no hint. Otherwise months are rounded and turned
        // into years. A year count within 0.01 of a whole number prints as an integer; any other
        // count prints with one decimal in Polish format. For 240 the hint is 240 miesięcy · 20
        // lat, and for 250 it is 250 miesięcy · 20,8 lat.
        get
        {
            if (!TryParseDecimal(RetMonthsLife, out var months) || months <= 0)
            {
                return string.Empty;
            }

            // Midpoints round away from zero, so 12.5 typed months become 13 in the hint, while
            // SimulateRetirement truncates the same text to 12.
            var m = (int)Math.Round(months, MidpointRounding.AwayFromZero);
            var years = m / 12.0;
            var yearsText = Math.Abs(years - Math.Round(years)) < 0.01
                ? $"{(int)Math.Round(years)} lat"
                : years.ToString("N1", Pl) + " lat";
            return $"{m} miesięcy · {yearsText}";
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Can-execute of all three guarded commands depends on IsBusy, so each is re-evaluated
            // on every change.
            if (SetProperty(ref _isBusy, value))
            {
                LoadCommand.NotifyCanExecuteChanged();
                SimulateCommand.NotifyCanExecuteChanged();
                ResetCommand.NotifyCanExecuteChanged();
            }
        }
    }

    // ---- PPK public ------------------------------------------------------
    public string PpkSalary { get => _ppkSalary; set => SetParam(ref _ppkSalary, value); }
    /// <summary>
    /// SetParam raises the change under this property's own name and then runs OnParameterChanged.
    /// Every edit therefore revalidates the selected tab and can mark a shown result stale.
    /// </summary>
    public string PpkEmpPct { get => _ppkEmpPct; set => SetParam(ref _ppkEmpPct, value); }
    public string PpkEmprPct { get => _ppkEmprPct; set => SetParam(ref _ppkEmprPct, value); }
    public string PpkPitPct { get => _ppkPitPct; set => SetParam(ref _ppkPitPct, value); }
    public string PpkBelkaPct { get => _ppkBelkaPct; set => SetParam(ref _ppkBelkaPct, value); }
    public string PpkReturnPct { get => _ppkReturnPct; set => SetParam(ref _ppkReturnPct, value); }
    public string PpkFeePct { get => _ppkFeePct; set => SetParam(ref _ppkFeePct, value); }
    public string PpkMonths { get => _ppkMonths; set => SetParam(ref _ppkMonths, value); }
    public string PpkRefundEvery { get => _ppkRefundEvery; set => SetParam(ref _ppkRefundEvery, value); }

    /// <summary>Two-state checkboxes: treat as boolean; recalculation only when a result is live.</summary>
    public bool PpkIncludeWelcome
    {
        get => _ppkIncludeWelcome;
        set
        {
            // Same path as SetParam, written out here because SetParam only takes string fields.
            if (SetProperty(ref _ppkIncludeWelcome, value))
            {
                OnParameterChanged();
            }
        }
    }

    public bool PpkIncludeAnnual
    {
        get => _ppkIncludeAnnual;
        set
        {
            if (SetProperty(ref _ppkIncludeAnnual, value))
            {
                OnParameterChanged();
            }
        }
    }

    public string PpkWelcomeMonth { get => _ppkWelcomeMonth; set => SetParam(ref _ppkWelcomeMonth, value); }
    public string PpkAnnualDelay { get => _ppkAnnualDelay; set => SetParam(ref _ppkAnnualDelay, value); }
    public string PpkMinWage { get => _ppkMinWage; set => SetParam(ref _ppkMinWage, value); }

    /// <summary>Tri-state combo parity: auto / yes / no.</summary>
    public string PpkReduced
    {
        get => _ppkReduced;
        set
        {
            // A changed option revalidates the tab and can mark a shown result stale, just like
            // the text fields.
            if (SetProperty(ref _ppkReduced, value))
            {
                OnParameterChanged();
            }
        }
    }

    // ---- IKE public ------------------------------------------------------
    public string IkeYears { get => _ikeYears; set => SetParam(ref _ikeYears, value); }
    /// <summary>
    /// IKE fields follow the SetParam path. Their validation runs only while the IKE tab is
    /// selected, but LoadAsync writes IkeLimitBase whatever tab is active.
    /// </summary>
    public string IkeUsePct { get => _ikeUsePct; set => SetParam(ref _ikeUsePct, value); }
    public string IkeLimitBase { get => _ikeLimitBase; set => SetParam(ref _ikeLimitBase, value); }
    public string IkeLimitIndex { get => _ikeLimitIndex; set => SetParam(ref _ikeLimitIndex, value); }
    public string IkeReturnPct { get => _ikeReturnPct; set => SetParam(ref _ikeReturnPct, value); }
    public string IkeBelkaPct { get => _ikeBelkaPct; set => SetParam(ref _ikeBelkaPct, value); }

    // ---- IKZE public -----------------------------------------------------
    public string IkzeYears { get => _ikzeYears; set => SetParam(ref _ikzeYears, value); }
    public string IkzeUsePct { get => _ikzeUsePct; set => SetParam(ref _ikzeUsePct, value); }
    public string IkzeLimitBase { get => _ikzeLimitBase; set => SetParam(ref _ikzeLimitBase, value); }
    public string IkzeLimitIndex { get => _ikzeLimitIndex; set => SetParam(ref _ikzeLimitIndex, value); }
    public string IkzeReturnPct { get => _ikzeReturnPct; set => SetParam(ref _ikzeReturnPct, value); }
    public string IkzePitPct { get => _ikzePitPct; set => SetParam(ref _ikzePitPct, value); }
    public string IkzeExitTax { get => _ikzeExitTax; set => SetParam(ref _ikzeExitTax, value); }
    public string IkzeBelkaPct { get => _ikzeBelkaPct; set => SetParam(ref _ikzeBelkaPct, value); }

    // ---- OKI public -------------------------------------------------------
    public string OkiYears { get => _okiYears; set => SetParam(ref _okiYears, value); }
    /// <summary>
    /// OKI fields: besides their own ranges, the two allocations and the two limits are also
    /// checked against each other in ValidateOki.
    /// </summary>
    public string OkiInitial { get => _okiInitial; set => SetParam(ref _okiInitial, value); }
    public string OkiAnnual { get => _okiAnnual; set => SetParam(ref _okiAnnual, value); }
    public string OkiInvestAlloc { get => _okiInvestAlloc; set => SetParam(ref _okiInvestAlloc, value); }
    public string OkiSavingsAlloc { get => _okiSavingsAlloc; set => SetParam(ref _okiSavingsAlloc, value); }
    public string OkiReturnPct { get => _okiReturnPct; set => SetParam(ref _okiReturnPct, value); }
    public string OkiAssetTaxRate { get => _okiAssetTaxRate; set => SetParam(ref _okiAssetTaxRate, value); }
    public string OkiBelkaPct { get => _okiBelkaPct; set => SetParam(ref _okiBelkaPct, value); }
    public string OkiInvestmentLimit { get => _okiInvestmentLimit; set => SetParam(ref _okiInvestmentLimit, value); }
    public string OkiSavingsLimit { get => _okiSavingsLimit; set => SetParam(ref _okiSavingsLimit, value); }
    public string OkiLimitIndex { get => _okiLimitIndex; set => SetParam(ref _okiLimitIndex, value); }
    public string OkiStartYear { get => _okiStartYear; set => SetParam(ref _okiStartYear, value); }
    public string OkiControlInvest { get => _okiControlInvest; set => SetParam(ref _okiControlInvest, value); }
    public string OkiControlSavings { get => _okiControlSavings; set => SetParam(ref _okiControlSavings, value); }
    public string OkiControlNonQual { get => _okiControlNonQual; set => SetParam(ref _okiControlNonQual, value); }

    // ---- Retirement public -----------------------------------------------
    public string RetYear
    {
        get => _retYear;
        set
        {
            // Retirement setters repeat the SetParam logic inline; only RetMonthsLife adds
            // anything to it.
            if (SetProperty(ref _retYear, value))
            {
                OnParameterChanged();
            }
        }
    }

    public string RetMonthsLife
    {
        get => _retMonthsLife;
        set
        {
            if (SetProperty(ref _retMonthsLife, value))
            {
                // The hint is computed from RetMonthsLife, so it is raised along with the shared
                // parameter handling.
                OnPropertyChanged(nameof(RetMonthsLifeHint));
                OnParameterChanged();
            }
        }
    }

    public string RetMonthlyTarget
    {
        get => _retMonthlyTarget;
        set
        {
            if (SetProperty(ref _retMonthlyTarget, value))
            {
                OnParameterChanged();
            }
        }
    }

    public string RetInflation
    {
        get => _retInflation;
        set
        {
            if (SetProperty(ref _retInflation, value))
            {
                OnParameterChanged();
            }
        }
    }

    public string RetReturn
    {
        get => _retReturn;
        set
        {
            if (SetProperty(ref _retReturn, value))
            {
                OnParameterChanged();
            }
        }
    }

    public string RetBalanceIke
    {
        get => _retBalanceIke;
        set
        {
            // Balance setters are also written by LoadAsync, so loading balances can mark a shown
            // retirement result stale.
            if (SetProperty(ref _retBalanceIke, value))
            {
                OnParameterChanged();
            }
        }
    }

    public string RetBalanceIkze
    {
        get => _retBalanceIkze;
        set
        {
            if (SetProperty(ref _retBalanceIkze, value))
            {
                OnParameterChanged();
            }
        }
    }

    public string RetBalancePpk
    {
        get => _retBalancePpk;
        set
        {
            if (SetProperty(ref _retBalancePpk, value))
            {
                OnParameterChanged();
            }
        }
    }

    public string RetBalanceBonds
    {
        get => _retBalanceBonds;
        set
        {
            if (SetProperty(ref _retBalanceBonds, value))
            {
                OnParameterChanged();
            }
        }
    }

    public string RetYearError
    {
        // Error texts are set only by validation and by SimulateRetirement, and ClearFieldErrors
        // empties them at the start of every validation run.
        get => _retYearError;
        private set => SetProperty(ref _retYearError, value);
    }

    public string RetMonthsLifeError
    {
        get => _retMonthsLifeError;
        private set => SetProperty(ref _retMonthsLifeError, value);
    }

    public string RetMonthlyTargetError
    {
        get => _retMonthlyTargetError;
        private set => SetProperty(ref _retMonthlyTargetError, value);
    }

    public string RetInflationError
    {
        get => _retInflationError;
        private set => SetProperty(ref _retInflationError, value);
    }

    public string RetReturnError
    {
        get => _retReturnError;
        private set => SetProperty(ref _retReturnError, value);
    }

    public string RetBalanceIkeError
    {
        get => _retBalanceIkeError;
        private set => SetProperty(ref _retBalanceIkeError, value);
    }

    public string RetBalanceIkzeError
    {
        get => _retBalanceIkzeError;
        private set => SetProperty(ref _retBalanceIkzeError, value);
    }

    public string RetBalancePpkError
    {
        get => _retBalancePpkError;
        private set => SetProperty(ref _retBalancePpkError, value);
    }

    public string RetBalanceBondsError
    {
        get => _retBalanceBondsError;
        private set => SetProperty(ref _retBalanceBondsError, value);
    }

    public string GenericFormError
    {
        // Holds the message of the last failing check in the current validation run, because each
        // Require helper overwrites it.
        get => _genericFormError;
        private set => SetProperty(ref _genericFormError, value);
    }

    /// <summary>
    /// Plain auto-property: ValidateCurrentTab raises its change by hand after assigning it, and
    /// SimulateRetirement refreshes SimulateCommand after setting it false.
    /// </summary>
    public bool IsFormValid { get; private set; } = true;

    // ---- Actions ---------------------------------------------------------
    public async Task LoadAsync()
    {
        // Re-entry guard. While a load runs, IsBusy also disables Load, Reset and Simulate.
        if (IsBusy)
        {
            return;
        }

        // Set before the first await, so a second call made while the first is still waiting
        // returns at once.
        IsBusy = true;
        try
        {
            // Defaults are fetched first. If this call throws, balances are not fetched and the
            // limit fields keep their previous text.
            var defaults = await _calculatorService.GetDefaultsAsync();
            _ikeLimit = defaults.IkeLimit;
            _ikzeLimit = defaults.IkzeLimit;
            // Written through the public setters, so each assignment revalidates the current tab
            // and can mark a shown result stale. The 0.## format drops trailing zeros, so 9388.80
            // becomes 9388.8.
            IkeLimitBase = _ikeLimit.ToString("0.##", Inv);
            IkzeLimitBase = _ikzeLimit.ToString("0.##", Inv);

            // Balances are written the same way. A failure here leaves the limits that were
            // already updated in place.
            var balances = await _calculatorService.GetRetirementBalancesAsync();
            RetBalanceIke = balances.Ike.ToString("0.##", Inv);
            RetBalanceIkze = balances.Ikze.ToString("0.##", Inv);
            RetBalancePpk = balances.Ppk.ToString("0.##", Inv);
            RetBalanceBonds = balances.Bonds.ToString("0.##", Inv);
            // Local time is formatted with Polish month names.
            BalancesStatusText = "Salda pobrane z portfeli: " + DateTime.Now.ToString("d MMMM yyyy, HH:mm", Pl) + ".";
            Status = "Salda zaktualizowane";
        }
        catch (Exception ex)
        {
            // The Błąd prefix makes IsStatusError true, and emptying BalancesStatusText removes
            // the fetched-at line, even though earlier successful writes stay.
            Status = "Błąd ładowania: " + ex.Message;
            BalancesStatusText = string.Empty;
        }
        finally
        {
            IsBusy = false;
            // Runs after busy ends on both success and failure, so Simulate enablement reflects
            // the final field values.
            ValidateCurrentTab(notifySimulate: true);
        }
    }

    /// <summary>
    /// Order matters. The tab changes first so headers are rebuilt for it, then the old result and
    /// status are cleared. Last, the new tab is validated, which also clears errors left over from
    /// the previous tab.
    /// </summary>
    private void SelectTab(string tab)
    {
        SelectedTab = tab;
        ClearResult();
        Status = string.Empty;
        ValidateCurrentTab(notifySimulate: true);
    }

    /// <summary>
    /// Restores defaults for the selected tab only. Each assignment goes through a setter and
    /// revalidates, and the result is cleared at the end.
    /// </summary>
    private async Task ResetAsync()
    {
        switch (SelectedTab)
        {
            case "PPK":
                PpkSalary = "10000";
                PpkEmpPct = "2";
                PpkEmprPct = "1.5";
                PpkPitPct = "12";
                PpkBelkaPct = "19";
                PpkReturnPct = "0";
                PpkFeePct = "0";
                PpkMonths = "12";
                PpkRefundEvery = "1";
                PpkIncludeWelcome = true;
                PpkIncludeAnnual = true;
                PpkWelcomeMonth = "4";
                PpkAnnualDelay = "3";
                PpkMinWage = PpkDefaults.MinWage2026Text;
                PpkReduced = "auto";
                break;
            case "IKE":
                IkeYears = "20";
                IkeUsePct = "100";
                // Uses the last limit loaded from the service, or the built-in fallback if no load
                // has succeeded.
                IkeLimitBase = _ikeLimit.ToString("0.##", Inv);
                IkeLimitIndex = "5";
                IkeReturnPct = "5";
                IkeBelkaPct = "19";
                break;
            case "IKZE":
                IkzeYears = "17";
                IkzeUsePct = "100";
                IkzeLimitBase = _ikzeLimit.ToString("0.##", Inv);
                IkzeLimitIndex = "5";
                IkzeReturnPct = "5";
                IkzePitPct = "12";
                IkzeExitTax = "10";
                IkzeBelkaPct = "19";
                break;
            case "OKI":
                OkiYears = "10";
                OkiInitial = "50000";
                OkiAnnual = "12000";
                OkiInvestAlloc = "75";
                OkiSavingsAlloc = "25";
                OkiReturnPct = "7";
                // Tax rate, Belka rate, limits and start year come from OkiDefaults rather than
                // from literals.
                OkiAssetTaxRate = OkiDefaults.Rate2027Pct.ToString("0.##", Inv);
                OkiBelkaPct = OkiDefaults.BelkaPct.ToString("0.##", Inv);
                OkiInvestmentLimit = OkiDefaults.InvestmentLimit.ToString("0.##", Inv);
                OkiSavingsLimit = OkiDefaults.SavingsLimit.ToString("0.##", Inv);
                OkiLimitIndex = "0";
                OkiStartYear = OkiDefaults.StartYear.ToString(Inv);
                OkiControlInvest = "80000";
                OkiControlSavings = "20000";
                OkiControlNonQual = "0";
                break;
            case "RETIREMENT":
                // Balances are not reset to zero; LoadAsync fetches them again. This method does
                // not set IsBusy, so the guard in LoadAsync lets the load run.
                RetYear = (DateTime.Today.Year + 20).ToString(Inv);
                RetMonthsLife = "240";
                RetMonthlyTarget = "3000";
                RetInflation = "3.5";
                RetReturn = "5";
                await LoadAsync();
                break;
        }

        // The status set here replaces whatever LoadAsync wrote, including a load error message.
        // BalancesStatusText still shows the load outcome.
        ClearResult();
        Status = "Przywrócono domyślne parametry.";
        ValidateCurrentTab(notifySimulate: true);
    }

    /// <summary>
    /// Evaluated by the command; ValidateCurrentTab keeps IsFormValid current after each edit.
    /// </summary>
    private bool CanSimulate() => !IsBusy && IsFormValid;

    private void Simulate()
    {
        // Revalidation also refreshes the error texts. On failure the old result is cleared, so no
        // outdated figures stay on screen.
        if (!ValidateCurrentTab(notifySimulate: true))
        {
            Status = "Popraw parametry przed przeliczeniem.";
            ClearResult();
            return;
        }

        // Cleared before the tab simulation runs. If that simulation throws, HasResult and the KPI
        // texts stay as they were, but the structure rows and headline are already gone.
        ResultRows.Clear();
        StructureRows.Clear();
        ResultHeadline = string.Empty;
        ResultDetail = string.Empty;

        try
        {
            // An unknown tab runs no simulation and leaves the cleared rows and texts.
            switch (SelectedTab)
            {
                case "PPK":
                    SimulatePpk();
                    break;
                case "IKE":
                    SimulateIke();
                    break;
                case "IKZE":
                    SimulateIkze();
                    break;
                case "OKI":
                    SimulateOki();
                    break;
                case "RETIREMENT":
                    SimulateRetirement();
                    break;
            }
        }
        catch (Exception ex)
        {
            // Parse errors from RequireDec and any exception from the service land here. A
            // previous result is kept but flagged stale; with no previous result, nothing is
            // flagged.
            Status = "Błąd symulacji: " + ex.Message;
            NeedsRecalculation = HasResult;
        }
    }

    // ---- PPK -------------------------------------------------------------
    private void SimulatePpk()
    {
        // Text is parsed again with RequireDec, and integer fields are cast with (int), which
        // drops any fraction, so 4.7 becomes 4. ValidatePpk does not check the welcome month and
        // annual delay. Unparsable text there throws from RequireDec into the catch in Simulate.
        var input = new PpkSimulationInput(
            RequireDec(PpkSalary),
            RequireDec(PpkEmpPct),
            RequireDec(PpkEmprPct),
            RequireDec(PpkPitPct),
            RequireDec(PpkBelkaPct),
            RequireDec(PpkReturnPct),
            RequireDec(PpkFeePct),
            (int)RequireDec(PpkMonths),
            (int)RequireDec(PpkRefundEvery),
            PpkIncludeWelcome,
            PpkIncludeAnnual,
            (int)RequireDec(PpkWelcomeMonth),
            (int)RequireDec(PpkAnnualDelay),
            RequireDec(PpkMinWage),
            PpkReduced);

        // The service computes synchronously; anything it throws is handled by the catch in
        // Simulate.
        var result = _calculatorService.SimulatePpk(input);
        // The helper returns every display value through out parameters, and ApplyPresentation
        // then copies them into the bound properties in one place.
        CalculatorsResultPresentation.ApplyPpk(
            result,
            out var kpi1Label, out var kpi1Value, out var kpi1Tone,
            out var kpi2Label, out var kpi2Value, out var kpi2Tone,
            out var kpi3Label, out var kpi3Value, out var kpi3Tone,
            out var headline,
            out var detail,
            out var tone,
            out var structure,
            out var primary,
            out var secondary,
            out var labels);

        ApplyPresentation(kpi1Label, kpi1Value, kpi1Tone, kpi2Label, kpi2Value, kpi2Tone, kpi3Label, kpi3Value, kpi3Tone,
            headline, detail, tone, structure, primary, secondary, labels);
        // Reports the number of rows the service returned.
        Status = $"PPK: przeliczono {result.Rows.Count} miesięcy.";
    }

    // ---- IKE -------------------------------------------------------------
    private void SimulateIke()
    {
        // Years are truncated to int; validation has already required a whole number above zero.
        var input = new IkeSimulationInput(
            (int)RequireDec(IkeYears),
            RequireDec(IkeUsePct),
            RequireDec(IkeLimitBase),
            RequireDec(IkeLimitIndex),
            RequireDec(IkeReturnPct),
            RequireDec(IkeBelkaPct));

        var result = _calculatorService.SimulateIke(input);
        CalculatorsResultPresentation.ApplyIke(
            result,
            out var kpi1Label, out var kpi1Value, out var kpi1Tone,
            out var kpi2Label, out var kpi2Value, out var kpi2Tone,
            out var kpi3Label, out var kpi3Value, out var kpi3Tone,
            out var headline,
            out var detail,
            out var tone,
            out var structure,
            out var primary,
            out var secondary,
            out var labels);

        ApplyPresentation(kpi1Label, kpi1Value, kpi1Tone, kpi2Label, kpi2Value, kpi2Tone, kpi3Label, kpi3Value, kpi3Tone,
            headline, detail, tone, structure, primary, secondary, labels);
        Status = $"IKE: przeliczono {result.Rows.Count} lat.";
    }

    // ---- IKZE ------------------------------------------------------------
    private void SimulateIkze()
    {
        // Same pattern as IKE, with the PIT refund rate and the exit tax rate added.
        var input = new IkzeSimulationInput(
            (int)RequireDec(IkzeYears),
            RequireDec(IkzeUsePct),
            RequireDec(IkzeLimitBase),
            RequireDec(IkzeLimitIndex),
            RequireDec(IkzeReturnPct),
            RequireDec(IkzePitPct),
            RequireDec(IkzeExitTax),
            RequireDec(IkzeBelkaPct));

        var result = _calculatorService.SimulateIkze(input);
        CalculatorsResultPresentation.ApplyIkze(
            result,
            out var kpi1Label, out var kpi1Value, out var kpi1Tone,
            out var kpi2Label, out var kpi2Value, out var kpi2Tone,
            out var kpi3Label, out var kpi3Value, out var kpi3Tone,
            out var headline,
            out var detail,
            out var tone,
            out var structure,
            out var primary,
            out var secondary,
            out var labels);

        ApplyPresentation(kpi1Label, kpi1Value, kpi1Tone, kpi2Label, kpi2Value, kpi2Tone, kpi3Label, kpi3Value, kpi3Tone,
            headline, detail, tone, structure, primary, secondary, labels);
        Status = $"IKZE: przeliczono {result.Rows.Count} lat.";
    }

    // ---- OKI -------------------------------------------------------------
    private void SimulateOki()
    {
        // Projection input. The asset-tax rate and both limits are reused below for the control
        // calculation.
        var input = new OkiSimulationInput(
            (int)RequireDec(OkiYears),
            RequireDec(OkiInitial),
            RequireDec(OkiAnnual),
            RequireDec(OkiInvestAlloc),
            RequireDec(OkiSavingsAlloc),
            RequireDec(OkiReturnPct),
            RequireDec(OkiAssetTaxRate),
            RequireDec(OkiBelkaPct),
            RequireDec(OkiInvestmentLimit),
            RequireDec(OkiSavingsLimit),
            RequireDec(OkiLimitIndex),
            (int)RequireDec(OkiStartYear));

        var result = _calculatorService.SimulateOki(input);

        // A second, separate service call computes the asset tax on the three control amounts from
        // the form, using the same rate and limits as the projection.
        var assetInput = new OkiAssetTaxInput(
            RequireDec(OkiControlInvest),
            RequireDec(OkiControlSavings),
            RequireDec(OkiControlNonQual),
            RequireDec(OkiAssetTaxRate),
            RequireDec(OkiInvestmentLimit),
            RequireDec(OkiSavingsLimit));
        var assetResult = _calculatorService.ComputeOkiAssetTax(assetInput);

        // ApplyOki receives both the projection and the control result.
        CalculatorsResultPresentation.ApplyOki(
            result,
            assetResult,
            out var kpi1Label, out var kpi1Value, out var kpi1Tone,
            out var kpi2Label, out var kpi2Value, out var kpi2Tone,
            out var kpi3Label, out var kpi3Value, out var kpi3Tone,
            out var headline,
            out var detail,
            out var tone,
            out var structure,
            out var primary,
            out var secondary,
            out var labels);

        ApplyPresentation(kpi1Label, kpi1Value, kpi1Tone, kpi2Label, kpi2Value, kpi2Tone, kpi3Label, kpi3Value, kpi3Tone,
            headline, detail, tone, structure, primary, secondary, labels);
        // The control tax is formatted with the presentation helper's Money.
        Status = $"OKI: przeliczono {result.Rows.Count} lat · kontrola: {CalculatorsResultPresentation.Money(assetResult.Tax)}.";
    }

    // ---- Retirement ------------------------------------------------------
    private void SimulateRetirement()
    {
        // Year and months are truncated to int, so 240.6 months become 240. Validation has already
        // required a whole year after the current one and positive months.
        var input = new RetirementSimulationInput(
            (int)RequireDec(RetYear),
            (int)RequireDec(RetMonthsLife),
            RequireDec(RetMonthlyTarget),
            RequireDec(RetInflation),
            RequireDec(RetReturn),
            RequireDec(RetBalanceIke),
            RequireDec(RetBalanceIkze),
            RequireDec(RetBalancePpk),
            RequireDec(RetBalanceBonds));

        var result = _calculatorService.SimulateRetirement(input);

        // The service can still reject the year. The result is then cleared, the year error shown
        // and Simulate disabled. The next parameter change reruns validation and recomputes
        // IsFormValid.
        if (!result.Valid)
        {
            ClearResult();
            RetYearError = "Rok emerytury musi być późniejszy niż bieżący rok.";
            Status = "Emerytura: niepoprawny rok.";
            IsFormValid = false;
            SimulateCommand.NotifyCanExecuteChanged();
            return;
        }

        // Card texts are filled before ApplyPresentation. The shortfall card is used whenever the
        // service reports no surplus.
        RetirementHasShortfall = !result.Surplus;
        RetirementNeedText = CalculatorsResultPresentation.Money(result.TotalNeed);
        RetirementPortfolioValueText = CalculatorsResultPresentation.Money(result.FromPortfoliosAtRetirement);
        RetirementShortfallText = CalculatorsResultPresentation.Money(result.Shortfall);
        RetirementMonthlySaveText = CalculatorsResultPresentation.Money(result.MonthlySave);
        // Surplus is portfolio value minus total need, so it is negative in the shortfall case:
        // 400000 against 500000 gives −100000.
        RetirementSurplusText = CalculatorsResultPresentation.Money(result.FromPortfoliosAtRetirement - result.TotalNeed);
        // The singular form is used only for exactly one year. Every other count, zero included,
        // uses lat, as in 20 lat.
        RetirementYearsText = result.YearsToRetirement == 1 ? "1 rok" : result.YearsToRetirement + " lat";
        RetirementTotalFromPortfoliosText = CalculatorsResultPresentation.Money(result.BreakdownValueSum);

        CalculatorsResultPresentation.ApplyRetirement(
            result,
            out var kpi1Label, out var kpi1Value, out var kpi1Tone,
            out var kpi2Label, out var kpi2Value, out var kpi2Tone,
            out var kpi3Label, out var kpi3Value, out var kpi3Tone,
            out var headline,
            out var detail,
            out var tone,
            out var structure,
            out var primary,
            out var secondary,
            out var labels);

        // Withdrawal data is optional. When it is absent, its four texts are blanked rather than
        // left over from an earlier run.
        RetirementHasWithdrawal = result.Withdrawal is not null;
        if (result.Withdrawal is { } withdrawal)
        {
            // For example, 240 months and 20 years give 240 mies. · 20,0 lat, since N1 in Polish
            // culture uses a decimal comma.
            RetirementWithdrawalPeriodText = withdrawal.MonthsPaid
                                             + " mies. · "
                                             + withdrawal.YearsPaid.ToString("N1", Pl)
                                             + " lat";
            RetirementFutureMonthlyTargetText = CalculatorsResultPresentation.Money(withdrawal.MonthlyTarget);
            RetirementTotalWithdrawnText = CalculatorsResultPresentation.Money(withdrawal.TotalWithdrawn);
            // A missing remainder is shown as a dash instead of an amount.
            RetirementRemainderText = withdrawal.Remainder is decimal rem
                ? CalculatorsResultPresentation.Money(rem)
                : "—";

            // The withdrawal summary is appended to the helper's detail text before it is applied,
            // so it ends up in ResultDetail.
            detail = detail
                     + " · wypłaty: "
                     + withdrawal.MonthsPaid
                     + " mies. ("
                     + withdrawal.YearsPaid.ToString("N1", Pl)
                     + " lat), "
                     + "łącznie "
                     + CalculatorsResultPresentation.Money(withdrawal.TotalWithdrawn);
        }
        else
        {
            RetirementWithdrawalPeriodText = string.Empty;
            RetirementFutureMonthlyTargetText = string.Empty;
            RetirementTotalWithdrawnText = string.Empty;
            RetirementRemainderText = string.Empty;
        }

        ApplyPresentation(
            kpi1Label, kpi1Value, kpi1Tone,
            kpi2Label, kpi2Value, kpi2Tone,
            kpi3Label, kpi3Value, kpi3Tone,
            headline,
            detail,
            tone,
            structure,
            primary,
            secondary,
            labels);
        Status = "Emerytura: przeliczono.";
    }

    /// <summary>
    /// The single place where a computed result becomes visible; every tab simulation ends here.
    /// </summary>
    private void ApplyPresentation(
        string kpi1Label, string kpi1Value, string kpi1Tone,
        string kpi2Label, string kpi2Value, string kpi2Tone,
        string kpi3Label, string kpi3Value, string kpi3Tone,
        string headline, string detail, string tone,
        IReadOnlyList<CalcStructureRowVm> structure,
        IList<double> primary,
        IList<double> secondary,
        IList<string> labels)
    {
        ResultHeadline = headline;
        ResultDetail = detail;
        ResultTone = tone;
        Kpi1Label = kpi1Label;
        Kpi1Value = kpi1Value;
        Kpi1Tone = kpi1Tone;
        Kpi2Label = kpi2Label;
        Kpi2Value = kpi2Value;
        Kpi2Tone = kpi2Tone;
        Kpi3Label = kpi3Label;
        Kpi3Value = kpi3Value;
        Kpi3Tone = kpi3Tone;
        // Every path in this class that writes ShowKpi3 sets it to true.
        ShowKpi3 = true;

        // Rows are copied into the existing collection, so bindings to StructureRows keep the same
        // instance.
        StructureRows.Clear();
        foreach (var row in structure)
        {
            StructureRows.Add(row);
        }

        ChartPrimary = primary;
        ChartSecondary = secondary;
        ChartLabels = labels;
        // No chart is shown when the primary series is empty, even if the secondary series has
        // points.
        HasChart = primary.Count > 0;
        // Built from the title and legends that UpdateResultHeaders set for the current tab.
        ChartAccessibilityName = $"{ResultsTitle}: {ChartPrimaryLegend} i {ChartSecondaryLegend}";

        // The stale flag is cleared before HasResult is raised, so ShowStaleResultBanner ends up
        // false for a fresh result.
        NeedsRecalculation = false;
        HasResult = true;
    }

    /// <summary>
    /// Resets every result property to its empty or neutral value, including the retirement cards.
    /// Inputs, status, headers and BalancesStatusText are left alone.
    /// </summary>
    private void ClearResult()
    {
        HasResult = false;
        NeedsRecalculation = false;
        ResultRows.Clear();
        StructureRows.Clear();
        ResultHeadline = string.Empty;
        ResultDetail = string.Empty;
        ResultTone = "neutral";
        Kpi1Label = Kpi1Value = Kpi2Label = Kpi2Value = Kpi3Label = Kpi3Value = string.Empty;
        Kpi1Tone = Kpi2Tone = Kpi3Tone = "neutral";
        ShowKpi3 = true;
        ChartPrimary = Array.Empty<double>();
        ChartSecondary = Array.Empty<double>();
        ChartLabels = Array.Empty<string>();
        HasChart = false;
        RetirementHasShortfall = false;
        RetirementHasWithdrawal = false;
        RetirementNeedText = string.Empty;
        RetirementPortfolioValueText = string.Empty;
        RetirementShortfallText = string.Empty;
        RetirementMonthlySaveText = string.Empty;
        RetirementSurplusText = string.Empty;
        RetirementYearsText = string.Empty;
        RetirementWithdrawalPeriodText = string.Empty;
        RetirementFutureMonthlyTargetText = string.Empty;
        RetirementTotalWithdrawnText = string.Empty;
        RetirementRemainderText = string.Empty;
        RetirementTotalFromPortfoliosText = string.Empty;
    }

    /// <summary>
    /// Title, subtitle and legends for each tab come from CalculatorsResultPresentation.Headers.
    /// The accessibility name joins them as title: primary i secondary.
    /// </summary>
    private void UpdateResultHeaders()
    {
        var (title, subtitle, primary, secondary) = CalculatorsResultPresentation.Headers(SelectedTab);
        ResultsTitle = title;
        ResultsSubtitle = subtitle;
        ChartPrimaryLegend = primary;
        ChartSecondaryLegend = secondary;
        ChartAccessibilityName = $"{title}: {primary} i {secondary}";
        OnPropertyChanged(nameof(EmptyStateHint));
    }

    /// <summary>
    /// Table headers for each tab. RETIREMENT and any unknown tab take the default branch, which
    /// hides column five.
    /// </summary>
    private void UpdateColumnHeaders()
    {
        switch (SelectedTab)
        {
            case "PPK":
                ResultColumn1Header = "Miesiąc";
                ResultColumn2Header = "Wpłata pracownika";
                ResultColumn3Header = "Wpłata pracodawcy";
                ResultColumn4Header = "Wypłata";
                ResultColumn5Header = "Podatek Belki";
                ShowResultColumn5 = true;
                break;
            case "IKE":
                ResultColumn1Header = "Rok";
                ResultColumn2Header = "Limit";
                ResultColumn3Header = "Wpłata";
                ResultColumn4Header = "Saldo IKE";
                ResultColumn5Header = "Rachunek zwykły";
                ShowResultColumn5 = true;
                break;
            case "IKZE":
                ResultColumn1Header = "Rok";
                ResultColumn2Header = "Wpłata";
                ResultColumn3Header = "Zwrot PIT";
                ResultColumn4Header = "Saldo IKZE";
                ResultColumn5Header = "Rachunek zwykły";
                ShowResultColumn5 = true;
                break;
            case "OKI":
                ResultColumn1Header = "Rok";
                ResultColumn2Header = "Średnia";
                ResultColumn3Header = "Podstawa";
                ResultColumn4Header = "Saldo OKI";
                ResultColumn5Header = "Podatek od aktywów";
                ShowResultColumn5 = true;
                break;
            default:
                ResultColumn1Header = "Źródło";
                ResultColumn2Header = "Saldo dziś";
                ResultColumn3Header = "Po opodatkowaniu";
                ResultColumn4Header = "Wartość w roku emerytury";
                ResultColumn5Header = string.Empty;
                ShowResultColumn5 = false;
                break;
        }
    }

    /// <summary>
    /// CallerMemberName fills propertyName with the calling property's name, so the change
    /// notification matches the binding. OnParameterChanged runs only when the value actually
    /// changed.
    /// </summary>
    private void SetParam(ref string field, string value, [CallerMemberName] string? propertyName = null)
    {
        if (SetProperty(ref field, value, propertyName))
        {
            OnParameterChanged();
        }
    }

    /// <summary>Marks staleness, re-validates inline errors, and refreshes Simulate enablement.</summary>
    private void OnParameterChanged()
    {
        // Staleness applies only while a result is on screen; before the first simulation, edits
        // only revalidate.
        if (HasResult)
        {
            NeedsRecalculation = true;
        }

        ValidateCurrentTab(notifySimulate: true);
    }

    private void RefreshRetirementHints() => OnPropertyChanged(nameof(RetMonthsLifeHint));

    private bool ValidateCurrentTab(bool notifySimulate = true)
    {
        // Errors are cleared first, so messages from an earlier run or another tab do not survive;
        // each validator then sets only the ones that fail.
        ClearFieldErrors();

        // Only the selected tab is validated. Fields of other tabs can hold invalid text without
        // affecting IsFormValid.
        var valid = SelectedTab switch
        {
            "PPK" => ValidatePpk(),
            "IKE" => ValidateIke(),
            "IKZE" => ValidateIkze(),
            "OKI" => ValidateOki(),
            "RETIREMENT" => ValidateRetirement(),
            _ => true,
        };

        IsFormValid = valid;
        // IsFormValid has no notifying setter, so its change is raised here by hand.
        OnPropertyChanged(nameof(IsFormValid));

        // Every call passes true except the one in the constructor.
        if (notifySimulate)
        {
            SimulateCommand.NotifyCanExecuteChanged();
        }

        return valid;
    }

    private void ClearFieldErrors()
    {
        RetYearError = string.Empty;
        RetMonthsLifeError = string.Empty;
        RetMonthlyTargetError = string.Empty;
        RetInflationError = string.Empty;
        RetReturnError = string.Empty;
        RetBalanceIkeError = string.Empty;
        RetBalanceIkzeError = string.Empty;
        RetBalancePpkError = string.Empty;
        RetBalanceBondsError = string.Empty;
        GenericFormError = string.Empty;
    }

    private bool ValidatePpk()
    {
        // Every check runs, because ok &= evaluates its right side even after ok is false. Each
        // failing helper overwrites GenericFormError, so the last failing check's message is
        // shown. For example, if employee 150% and fee 30% both fail, the fee message wins.
        var ok = true;
        // Salary must be strictly positive, unlike the minimum wage, which may be zero.
        if (!TryParseDecimal(PpkSalary, out var sal) || sal <= 0)
        {
            GenericFormError = "Wynagrodzenie musi być większe od zera.";
            ok = false;
        }

        ok &= RequireRange(PpkEmpPct, 0, 100, "Składka pracownika: 0–100%.");
        ok &= RequireRange(PpkEmprPct, 0, 100, "Składka pracodawcy: 0–100%.");
        ok &= RequireRange(PpkPitPct, 0, 50, "PIT: 0–50%.");
        ok &= RequireRange(PpkBelkaPct, 0, 50, "Belka: 0–50%.");
        ok &= RequireRange(PpkReturnPct, -20, 50, "Stopa zwrotu: −20–50%.");
        ok &= RequireRange(PpkFeePct, 0, 20, "Opłata: 0–20%.");
        ok &= RequireIntAbove(PpkMonths, 0, "Liczba miesięcy musi być większa od zera.");
        ok &= RequireIntAbove(PpkRefundEvery, 0, "Zwrot co N miesięcy musi być większy od zera.");
        ok &= RequireNonNegative(PpkMinWage, "Płaca minimalna nie może być ujemna.");

        if (!ok && string.IsNullOrEmpty(GenericFormError))
        {
            GenericFormError = "Sprawdź parametry PPK.";
        }

        return ok;
    }

    private bool ValidateIke()
    {
        var ok = true;
        // The limit base may be zero, and indexation may go down to −10%.
        ok &= RequireIntAbove(IkeYears, 0, "Liczba lat musi być większa od zera.");
        ok &= RequireRange(IkeUsePct, 0, 100, "Wykorzystanie limitu: 0–100%.");
        ok &= RequireNonNegative(IkeLimitBase, "Limit bazowy nie może być ujemny.");
        ok &= RequireRange(IkeLimitIndex, -10, 50, "Indeksacja limitu: −10–50%.");
        ok &= RequireRange(IkeReturnPct, -20, 50, "Stopa zwrotu: −20–50%.");
        ok &= RequireRange(IkeBelkaPct, 0, 50, "Belka: 0–50%.");

        if (!ok && string.IsNullOrEmpty(GenericFormError))
        {
            GenericFormError = "Sprawdź parametry IKE.";
        }

        return ok;
    }

    private bool ValidateIkze()
    {
        var ok = true;
        ok &= RequireIntAbove(IkzeYears, 0, "Liczba lat musi być większa od zera.");
        ok &= RequireRange(IkzeUsePct, 0, 100, "Wykorzystanie limitu: 0–100%.");
        ok &= RequireNonNegative(IkzeLimitBase, "Limit bazowy nie może być ujemny.");
        ok &= RequireRange(IkzeLimitIndex, -10, 50, "Indeksacja limitu: −10–50%.");
        ok &= RequireRange(IkzeReturnPct, -20, 50, "Stopa zwrotu: −20–50%.");
        ok &= RequireRange(IkzePitPct, 0, 50, "Zwrot PIT: 0–50%.");
        ok &= RequireRange(IkzeExitTax, 0, 50, "Podatek wyjścia: 0–50%.");
        ok &= RequireRange(IkzeBelkaPct, 0, 50, "Belka: 0–50%.");

        if (!ok && string.IsNullOrEmpty(GenericFormError))
        {
            GenericFormError = "Sprawdź parametry IKZE.";
        }

        return ok;
    }

    private bool ValidateOki()
    {
        var ok = true;
        ok &= RequireIntAbove(OkiYears, 0, "Liczba lat musi być większa od zera.");
        ok &= RequireNonNegative(OkiInitial, "Kapitał początkowy nie może być ujemny.");
        ok &= RequireNonNegative(OkiAnnual, "Wpłata roczna nie może być ujemna.");
        ok &= RequireRange(OkiInvestAlloc, 0, 100, "Alokacja inwestycyjna: 0–100%.");
        ok &= RequireRange(OkiSavingsAlloc, 0, 100, "Alokacja oszczędnościowa: 0–100%.");
        // Cross-checked only when both allocations parse. The 100.0001 ceiling tolerates tiny
        // rounding: 75 + 25 passes and 75 + 25.01 fails.
        if (TryParseDecimal(OkiInvestAlloc, out var invA) && TryParseDecimal(OkiSavingsAlloc, out var savA)
            && invA + savA > 100.0001m)
        {
            GenericFormError = "Suma alokacji inwestycyjnej i oszczędnościowej nie może przekraczać 100%.";
            ok = false;
        }

        ok &= RequireRange(OkiReturnPct, -20, 50, "Stopa zwrotu: −20–50%.");
        ok &= RequireRange(OkiAssetTaxRate, 0, 20, "Stawka podatku od aktywów: 0–20%.");
        ok &= RequireRange(OkiBelkaPct, 0, 50, "Belka: 0–50%.");
        ok &= RequireNonNegative(OkiInvestmentLimit, "Limit inwestycyjny nie może być ujemny.");
        ok &= RequireNonNegative(OkiSavingsLimit, "Limit oszczędnościowy nie może być ujemny.");
        // The savings limit may equal the investment limit but not exceed it, so 25000 against
        // 100000 passes.
        if (TryParseDecimal(OkiInvestmentLimit, out var lim) && TryParseDecimal(OkiSavingsLimit, out var savLim)
            && savLim > lim)
        {
            GenericFormError = "Limit oszczędnościowy nie może przekraczać limitu łącznego.";
            ok = false;
        }

        ok &= RequireRange(OkiLimitIndex, -10, 50, "Indeksacja limitów: −10–50%.");
        // The bound is exclusive and the value must be whole, so 2021 is the earliest accepted
        // start year.
        ok &= RequireIntAbove(OkiStartYear, 2020, "Rok startu musi być większy od 2020.");
        ok &= RequireNonNegative(OkiControlInvest, "Kontrola: aktywa inwestycyjne nie mogą być ujemne.");
        ok &= RequireNonNegative(OkiControlSavings, "Kontrola: aktywa oszczędnościowe nie mogą być ujemne.");
        ok &= RequireNonNegative(OkiControlNonQual, "Kontrola: aktywa niekwalifikowane nie mogą być ujemne.");

        if (!ok && string.IsNullOrEmpty(GenericFormError))
        {
            GenericFormError = "Sprawdź parametry OKI.";
        }

        return ok;
    }

    private bool ValidateRetirement()
    {
        var ok = true;
        // The year must parse and have no fraction, so 2030.0 passes and 2030.5 fails. Only a
        // whole year is compared with today's year: the current year fails and the next one
        // passes.
        if (!TryParseDecimal(RetYear, out var year) || year != Math.Truncate(year))
        {
            RetYearError = "Podaj poprawny rok.";
            ok = false;
        }
        else if ((int)year <= DateTime.Today.Year)
        {
            RetYearError = "Rok emerytury musi być późniejszy niż bieżący rok.";
            ok = false;
        }

        // Months may be fractional here; only zero, negative or unparsable values fail.
        if (!TryParseDecimal(RetMonthsLife, out var monthsLife) || monthsLife <= 0)
        {
            RetMonthsLifeError = "Okres wypłat musi być większy od zera.";
            ok = false;
        }

        // A target of zero is allowed.
        if (!TryParseDecimal(RetMonthlyTarget, out var monthly) || monthly < 0)
        {
            RetMonthlyTargetError = "Cel miesięczny nie może być ujemny.";
            ok = false;
        }

        // Bounds are inclusive, so −5 and 40 both pass.
        if (!TryParseDecimal(RetInflation, out var infl) || infl < -5 || infl > 40)
        {
            RetInflationError = "Inflacja powinna mieścić się w zakresie −5–40%.";
            ok = false;
        }

        if (!TryParseDecimal(RetReturn, out var ret) || ret < -20 || ret > 50)
        {
            RetReturnError = "Stopa zwrotu powinna mieścić się w zakresie −20–50%.";
            ok = false;
        }

        // Each balance gets its own message, and any non-empty one makes the form invalid.
        RetBalanceIkeError = ValidateNonNegativeBalance(RetBalanceIke);
        RetBalanceIkzeError = ValidateNonNegativeBalance(RetBalanceIkze);
        RetBalancePpkError = ValidateNonNegativeBalance(RetBalancePpk);
        RetBalanceBondsError = ValidateNonNegativeBalance(RetBalanceBonds);
        if (!string.IsNullOrEmpty(RetBalanceIkeError)
            || !string.IsNullOrEmpty(RetBalanceIkzeError)
            || !string.IsNullOrEmpty(RetBalancePpkError)
            || !string.IsNullOrEmpty(RetBalanceBondsError))
        {
            ok = false;
        }

        return ok;
    }

    /// <summary>
    /// An empty return means valid. Unparsable text and negative amounts get different messages.
    /// </summary>
    private static string ValidateNonNegativeBalance(string text)
    {
        if (!TryParseDecimal(text, out var v))
        {
            return "Podaj poprawną kwotę.";
        }

        return v < 0 ? "Saldo nie może być ujemne." : string.Empty;
    }

    /// <summary>
    /// Zero passes. Empty input fails too, because TryParseDecimal rejects it.
    /// </summary>
    private bool RequireNonNegative(string text, string message)
    {
        if (!TryParseDecimal(text, out var v) || v < 0)
        {
            GenericFormError = message;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Needs a whole number strictly above minExclusive. With a bound of 0, 12.0 passes as 12,
    /// while 12.5 and 0 fail.
    /// </summary>
    private bool RequireIntAbove(string text, int minExclusive, string message)
    {
        if (!TryParseDecimal(text, out var v) || v <= minExclusive || v != Math.Truncate(v))
        {
            GenericFormError = message;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Both ends are inclusive, so 0 and 100 pass for a 0–100 range.
    /// </summary>
    private bool RequireRange(string text, decimal min, decimal max, string message)
    {
        if (!TryParseDecimal(text, out var v) || v < min || v > max)
        {
            GenericFormError = message;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Throws instead of returning a default, so bad text never silently becomes zero; the catch in
    /// Simulate turns the message into the status.
    /// </summary>
    private static decimal RequireDec(string text)
    {
        if (!TryParseDecimal(text, out var v))
        {
            throw new InvalidOperationException($"Niepoprawna wartość liczbowa: „{text}”.");
        }

        return v;
    }

    /// <summary>
    /// Accepts dot or comma decimals and space-grouped thousands. Null, empty or whitespace input
    /// fails with value left at zero.
    /// </summary>
    private static bool TryParseDecimal(string? text, out decimal value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Non-breaking spaces become ordinary spaces and then every space is removed, so 10 000,50
        // becomes 10000,50.
        var normalized = text.Trim().Replace('\u00A0', ' ').Replace(" ", string.Empty);
        // A comma is read as a decimal point, so 10000,50 parses as 10000.50, and a comma meant as
        // a thousands separator is not: 1,234 reads as 1.234.
        if (decimal.TryParse(normalized.Replace(',', '.'), NumberStyles.Number, Inv, out value))
        {
            return true;
        }

        // The second attempt parses the space-free text with Polish culture, keeping any commas.
        return decimal.TryParse(normalized, NumberStyles.Number, Pl, out value);
    }

    private static string Money(decimal value) => value.ToString("N2", Pl) + " PLN";

    private static string MapRetirementSource(string source)
    {
        var key = source.Trim();
        if (key.StartsWith("Obligac", StringComparison.OrdinalIgnoreCase)
            || key.Contains("inne", StringComparison.OrdinalIgnoreCase))
        {
            return "Obligacje i inne";
        }

        return key.ToUpperInvariant() switch
        {
            "IKE" => "IKE",
            "IKZE" => "IKZE",
            "PPK" => "PPK",
            "BONDS" or "BOND" or "OTHER" => "Obligacje i inne",
            _ => string.IsNullOrWhiteSpace(source) ? "Źródło" : source,
        };
    }
}
