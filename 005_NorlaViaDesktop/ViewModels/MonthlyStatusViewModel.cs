/*
 * Backs the monthly status screen. A single month or a range of months is queried through
 * IMonthlyStatusService, and the report is turned into bound text for five balance cards (value,
 * delta, tone and trend glyph), a per-month row list, four detail lists and, for multi-month
 * ranges, chart series. Changing a filter or running RefreshCommand starts LoadAsync without
 * awaiting it. A version counter lets only the most recently started load write results or clear
 * IsBusy. In single-month mode the To filter follows the From filter, and a failed load resets all
 * outputs to placeholders and puts the message in LoadError.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Finance;
using NorlaVia.Desktop.Ui;

namespace NorlaVia.Desktop.ViewModels;

/// <summary>
/// Widok „Stan miesięczny”: pojedynczy miesiąc lub zakres, asysta sald bilansowych
/// oraz wykres trendu na zakresie.
/// </summary>
public sealed class MonthlyStatusViewModel : ObservableObject
{
    /// <summary>
    /// Polish culture used for the as-of date text and for delta percentages; with "N1" it gives a
    /// comma as the decimal separator.
    /// </summary>
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    private readonly IMonthlyStatusService _service;
    /// <summary>
    /// Injected clock, read for the default month and for the list of selectable years.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    private string _status = string.Empty;
    private string _headerSubtitle = "Saldo na koniec miesiąca oraz trend miesiąc do miesiąca.";
    private string _asOfText = "—";
    private string? _loadError;
    private bool _isBusy;
    private bool _isRangeMode;
    private bool _hasRangeTable;
    private int _fromYear;
    private int _fromMonth;
    private int _toYear;
    private int _toMonth;
    /// <summary>
    /// Card texts start as the "—" placeholder, the same value ClearPresentation restores after a
    /// failed load.
    /// </summary>
    private string _fundsValue = "—";
    private string _savingsValue = "—";
    private string _portfolioValue = "—";
    private string _loansValue = "—";
    private string _totalValue = "—";
    private string _fundsDelta = "—";
    private string _savingsDelta = "—";
    private string _portfolioDelta = "—";
    private string _loansDelta = "—";
    private string _totalDelta = "—";
    /// <summary>
    /// Tones start as "neutral", matching what ClearPresentation sets.
    /// </summary>
    private string _fundsTone = "neutral";
    private string _savingsTone = "neutral";
    private string _portfolioTone = "neutral";
    private string _loansTone = "neutral";
    private string _totalTone = "neutral";
    private string _fundsTrendGlyph = string.Empty;
    private string _savingsTrendGlyph = string.Empty;
    private string _portfolioTrendGlyph = string.Empty;
    private string _loansTrendGlyph = string.Empty;
    private string _totalTrendGlyph = string.Empty;
    private IList<double>? _totalSeries;
    /// <summary>
    /// Chart currency stays "PLN" until a successful load copies report.Currency. ClearPresentation
    /// does not reset it.
    /// </summary>
    private string _chartCurrency = "PLN";
    private IList<double>? _fundsSeries;
    private IList<string>? _chartLabels;
    /// <summary>
    /// Incremented each time LoadAsync starts. A load whose captured number no longer equals this
    /// field has been superseded and must not touch any state.
    /// </summary>
    private int _loadVersion;

    public MonthlyStatusViewModel(IMonthlyStatusService service, TimeProvider timeProvider)
    {
        _service = service;
        _timeProvider = timeProvider;

        // Both ends of the filter start at the current local month. The fields are written
        // directly, bypassing the setters, so the constructor starts no load; the first load comes
        // from RefreshCommand or a filter change.
        var now = timeProvider.GetLocalNow();
        _fromYear = now.Year;
        _fromMonth = now.Month;
        _toYear = now.Year;
        _toMonth = now.Month;

        EnsureYears();

        // Refresh can run only while no load is in progress; the IsBusy setter makes the command
        // re-check this.
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
    }

    public ObservableCollection<int> Years { get; } = [];

    /// <summary>
    /// A new collection is filled from FinanceLabels.MonthOptions, so the shared source is not
    /// modified through this view model.
    /// </summary>
    public ObservableCollection<UiCodeOption> MonthOptions { get; } =
        new(FinanceLabels.MonthOptions);

    /// <summary>
    /// These codes are the same strings that ModeCode reads and writes.
    /// </summary>
    public ObservableCollection<UiCodeOption> ModeOptions { get; } =
        new(
            new[]
            {
                new UiCodeOption("single", "Jeden miesiąc"),
                new UiCodeOption("range", "Zakres miesięcy")
            });

    /// <summary>
    /// One row per report point, rebuilt on every successful load.
    /// </summary>
    public ObservableCollection<MonthlyStatusRow> Rows { get; } = [];

    public ObservableCollection<MonthlyStatusDetailRow> FundItems { get; } = [];
    public ObservableCollection<MonthlyStatusDetailRow> SavingsItems { get; } = [];
    public ObservableCollection<MonthlyStatusDetailRow> PortfolioItems { get; } = [];
    public ObservableCollection<MonthlyStatusDetailRow> LoanItems { get; } = [];

    public IAsyncRelayCommand RefreshCommand { get; }

    /// <summary>
    /// These flags are computed from collection counts and raise no notification of their own.
    /// ApplyLatest and ClearPresentation raise them after refilling or clearing the lists.
    /// </summary>
    public bool HasFundItems => FundItems.Count > 0;
    public bool HasSavingsItems => SavingsItems.Count > 0;
    public bool HasPortfolioItems => PortfolioItems.Count > 0;
    public bool HasLoanItems => LoanItems.Count > 0;

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string HeaderSubtitle
    {
        get => _headerSubtitle;
        private set => SetProperty(ref _headerSubtitle, value);
    }

    public string AsOfText
    {
        get => _asOfText;
        private set => SetProperty(ref _asOfText, value);
    }

    public string? LoadError
    {
        get => _loadError;
        private set => SetProperty(ref _loadError, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // The command is asked to re-query CanExecute only when the value actually changes.
            if (SetProperty(ref _isBusy, value))
            {
                RefreshCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsRangeMode
    {
        get => _isRangeMode;
        set
        {
            if (!SetProperty(ref _isRangeMode, value))
            {
                return;
            }

            // ModeCode and ShowToFilters are derived from this flag, so bindings need explicit
            // notification.
            OnPropertyChanged(nameof(ModeCode));
            OnPropertyChanged(nameof(ShowToFilters));

            // Leaving range mode snaps To back to From by writing the fields directly. Going
            // through the ToYear and ToMonth setters would start extra loads before the one below.
            if (!value)
            {
                if (_toYear != _fromYear)
                {
                    _toYear = _fromYear;
                    OnPropertyChanged(nameof(ToYear));
                }

                if (_toMonth != _fromMonth)
                {
                    _toMonth = _fromMonth;
                    OnPropertyChanged(nameof(ToMonth));
                    OnPropertyChanged(nameof(ToMonthCode));
                }
            }

            // Every real mode change reloads. LoadAsync catches its own exceptions, and the
            // version counter discards any earlier load still running.
            _ = LoadAsync();
        }
    }

    /// <summary>Kod trybu dla ComboBox (<c>single</c> / <c>range</c>).</summary>
    public string ModeCode
    {
        get => IsRangeMode ? "range" : "single";
        // Any value other than "range", compared ignoring case and including null, selects single
        // mode.
        set => IsRangeMode = string.Equals(value, "range", StringComparison.OrdinalIgnoreCase);
    }

    public bool ShowToFilters => IsRangeMode;

    public bool HasRangeTable
    {
        get => _hasRangeTable;
        private set => SetProperty(ref _hasRangeTable, value);
    }

    public int FromYear
    {
        get => _fromYear;
        set
        {
            // An unchanged value returns early, so selecting the same year does not reload.
            if (!SetProperty(ref _fromYear, value))
            {
                return;
            }

            // In single mode the To year follows the From year. It is written to the field so that
            // the ToYear setter does not start a second load.
            if (!IsRangeMode && _toYear != value)
            {
                _toYear = value;
                OnPropertyChanged(nameof(ToYear));
            }

            _ = LoadAsync();
        }
    }

    public int FromMonth
    {
        get => _fromMonth;
        set
        {
            if (!SetProperty(ref _fromMonth, value))
            {
                return;
            }

            // FromMonthCode is a string view of this value, so its binding is notified too.
            OnPropertyChanged(nameof(FromMonthCode));

            if (!IsRangeMode && _toMonth != value)
            {
                _toMonth = value;
                OnPropertyChanged(nameof(ToMonth));
                OnPropertyChanged(nameof(ToMonthCode));
            }

            _ = LoadAsync();
        }
    }

    /// <summary>Kod miesiąca od (1–12) dla ComboBox.</summary>
    public string FromMonthCode
    {
        get => FromMonth.ToString(CultureInfo.InvariantCulture);
        set
        {
            // Non-numeric input leaves FromMonth unchanged. The notification below is raised in
            // every case, so the bound control re-reads the current code.
            if (int.TryParse(
                value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var parsed))
            {
                FromMonth = parsed;
            }

            OnPropertyChanged(nameof(FromMonthCode));
        }
    }

    public int ToYear
    {
        get => _toYear;
        set
        {
            // The To fields reload only on a real change and never adjust the From fields.
            if (SetProperty(ref _toYear, value))
            {
                _ = LoadAsync();
            }
        }
    }

    public int ToMonth
    {
        get => _toMonth;
        set
        {
            if (SetProperty(ref _toMonth, value))
            {
                OnPropertyChanged(nameof(ToMonthCode));
                _ = LoadAsync();
            }
        }
    }

    /// <summary>Kod miesiąca do (1–12) dla ComboBox.</summary>
    public string ToMonthCode
    {
        get => ToMonth.ToString(CultureInfo.InvariantCulture);
        set
        {
            // Same parsing rule as FromMonthCode: unparsable text leaves ToMonth as it was.
            if (int.TryParse(
                value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var parsed))
            {
                ToMonth = parsed;
            }

            OnPropertyChanged(nameof(ToMonthCode));
        }
    }

    public string FundsValue
    {
        get => _fundsValue;
        private set => SetProperty(ref _fundsValue, value);
    }

    public string SavingsValue
    {
        get => _savingsValue;
        private set => SetProperty(ref _savingsValue, value);
    }

    public string PortfolioValue
    {
        get => _portfolioValue;
        private set => SetProperty(ref _portfolioValue, value);
    }

    public string LoansValue
    {
        get => _loansValue;
        private set => SetProperty(ref _loansValue, value);
    }

    public string TotalValue
    {
        get => _totalValue;
        private set => SetProperty(ref _totalValue, value);
    }

    public string FundsDelta
    {
        get => _fundsDelta;
        private set => SetProperty(ref _fundsDelta, value);
    }

    public string SavingsDelta
    {
        get => _savingsDelta;
        private set => SetProperty(ref _savingsDelta, value);
    }

    public string PortfolioDelta
    {
        get => _portfolioDelta;
        private set => SetProperty(ref _portfolioDelta, value);
    }

    public string LoansDelta
    {
        get => _loansDelta;
        private set => SetProperty(ref _loansDelta, value);
    }

    public string TotalDelta
    {
        get => _totalDelta;
        private set => SetProperty(ref _totalDelta, value);
    }

    public string FundsTone
    {
        get => _fundsTone;
        private set => SetProperty(ref _fundsTone, value);
    }

    public string SavingsTone
    {
        get => _savingsTone;
        private set => SetProperty(ref _savingsTone, value);
    }

    public string PortfolioTone
    {
        get => _portfolioTone;
        private set => SetProperty(ref _portfolioTone, value);
    }

    public string LoansTone
    {
        get => _loansTone;
        private set => SetProperty(ref _loansTone, value);
    }

    public string TotalTone
    {
        get => _totalTone;
        private set => SetProperty(ref _totalTone, value);
    }

    public string FundsTrendGlyph
    {
        get => _fundsTrendGlyph;
        private set => SetProperty(ref _fundsTrendGlyph, value);
    }

    public string SavingsTrendGlyph
    {
        get => _savingsTrendGlyph;
        private set => SetProperty(ref _savingsTrendGlyph, value);
    }

    public string PortfolioTrendGlyph
    {
        get => _portfolioTrendGlyph;
        private set => SetProperty(ref _portfolioTrendGlyph, value);
    }

    public string LoansTrendGlyph
    {
        get => _loansTrendGlyph;
        private set => SetProperty(ref _loansTrendGlyph, value);
    }

    public string TotalTrendGlyph
    {
        get => _totalTrendGlyph;
        private set => SetProperty(ref _totalTrendGlyph, value);
    }

    /// <summary>Seria wykresu w zakresie — suma; null/mniej niż 2 pkt = brak wizualizacji.</summary>
    public IList<double>? TotalSeries
    {
        get => _totalSeries;
        private set => SetProperty(ref _totalSeries, value);
    }

    public string ChartCurrency
    {
        get => _chartCurrency;
        private set => SetProperty(ref _chartCurrency, value);
    }

    /// <summary>Seria wykresu w zakresie — fundusze.</summary>
    public IList<double>? FundsSeries
    {
        get => _fundsSeries;
        private set => SetProperty(ref _fundsSeries, value);
    }

    /// <summary>Etykiety X wykresu w zakresie (YYYY-MM), rosnąco.</summary>
    public IList<string>? ChartLabels
    {
        get => _chartLabels;
        private set => SetProperty(ref _chartLabels, value);
    }

    /// <summary>
    /// Queries the service for the selected month or range and applies the report. Errors are
    /// reported through LoadError and Status instead of being thrown.
    /// </summary>
    public async Task LoadAsync()
    {
        // The version is claimed before any work. Every later write checks it, so when loads
        // overlap only the last one started applies its results.
        var version = ++_loadVersion;
        IsBusy = true;
        LoadError = null;
        Status = "Ładowanie stanu miesięcznego...";

        try
        {
            // Fills Years only on the first call; once the list is populated this does nothing.
            EnsureYears();

            // Filters are copied to locals before the await, so later changes cannot mix into this
            // query. In single mode both ends come from From; for example, month 3 of year Y gives
            // the query (Y, 3, Y, 3).
            var fromYear = FromYear;
            var fromMonth = FromMonth;
            var toYear = IsRangeMode ? ToYear : FromYear;
            var toMonth = IsRangeMode ? ToMonth : FromMonth;

            var report = await _service.GetReportAsync(
                new MonthlyStatusQuery(fromYear, fromMonth, toYear, toMonth));
            // A newer load has started, so this result is dropped. The finally block also skips
            // IsBusy, leaving it to the newer load.
            if (version != _loadVersion)
            {
                return;
            }

            // ChartCurrency is set even when the chart series end up null.
            var currency = report.Currency;
            ChartCurrency = currency;
            // The cards and detail lists show report.Latest, while Rows lists every point in the
            // report.
            ApplyLatest(report.Latest, currency);

            Rows.Clear();
            foreach (var point in report.Points)
            {
                Rows.Add(MonthlyStatusRow.From(point, currency));
            }

            // The chart and range table need more than one point. Single mode, or a range that
            // yields one point, sets the series to null.
            var useRangeTable = IsRangeMode && report.Points.Count > 1;
            HasRangeTable = useRangeTable;
            if (useRangeTable)
            {
                // All three lists are projected from the same Points in the same order, so entry i
                // of each series matches label i.
                ChartLabels = report.Points.Select(p => p.YearMonth).ToList();
                TotalSeries = report.Points.Select(p => (double)p.Total).ToList();
                FundsSeries = report.Points.Select(p => (double)p.Funds).ToList();
            }
            else
            {
                ChartLabels = null;
                TotalSeries = null;
                FundsSeries = null;
            }

            // In range mode the subtitle spans from the first point's month to the latest point's
            // month.
            HeaderSubtitle = IsRangeMode
                ? $"Zakres {report.Points[0].YearMonth} – {report.Latest.YearMonth}."
                : "Saldo na koniec wybranego miesiąca oraz zmiana względem poprzedniego.";

            // The count reported is the number of points in the report.
            Status = $"Stan miesięczny · {report.Points.Count} mies.";
        }
        catch (FinanceValidationException ex)
        {
            // A superseded load stays silent even when it fails. Otherwise the validation message
            // goes to LoadError, the status points the user to the month filter, and all outputs
            // are cleared so no earlier figures remain.
            if (version != _loadVersion)
            {
                return;
            }

            LoadError = ex.Message;
            Status = "Sprawdź filtr miesięcy.";
            ClearPresentation();
        }
        catch (Exception ex)
        {
            // Any other failure is handled the same way, with a general status text.
            if (version != _loadVersion)
            {
                return;
            }

            LoadError = ex.Message;
            Status = "Nie udało się wczytać stanu miesięcznego.";
            ClearPresentation();
        }
        finally
        {
            // Only the newest load clears IsBusy. An older load that finishes first must not
            // re-enable RefreshCommand while a newer one is still running.
            if (version == _loadVersion)
            {
                IsBusy = false;
            }
        }
    }

    /// <summary>
    /// Fills the five cards from one point. FormatDelta returns the text, tone and glyph as a
    /// tuple, and each tuple is assigned to its three properties in one statement. Loans pass
    /// invertTone, so a rise in debt gets the tone that a fall in the other balances would get.
    /// </summary>
    private void ApplyLatest(MonthlyStatusPoint latest, string currency)
    {
        // The as-of line uses the same dd.MM.yyyy pattern and Polish culture as the timeline rows.
        AsOfText = "Stan na " + latest.AsOfDate.ToString("dd.MM.yyyy", Pl);
        FundsValue = Money(latest.Funds, currency);
        SavingsValue = Money(latest.Savings, currency);
        PortfolioValue = Money(latest.Portfolio, currency);
        LoansValue = Money(latest.Loans, currency);
        TotalValue = Money(latest.Total, currency);

        (FundsDelta, FundsTone, FundsTrendGlyph) = FormatDelta(latest.FundsDelta, currency);
        (SavingsDelta, SavingsTone, SavingsTrendGlyph) = FormatDelta(latest.SavingsDelta, currency);
        (PortfolioDelta, PortfolioTone, PortfolioTrendGlyph) = FormatDelta(latest.PortfolioDelta, currency);
        (LoansDelta, LoansTone, LoansTrendGlyph) = FormatDelta(latest.LoansDelta, currency, invertTone: true);
        (TotalDelta, TotalTone, TotalTrendGlyph) = FormatDelta(latest.TotalDelta, currency);

        // Each detail list is rebuilt from scratch, and loan rows are created with the liability
        // tone.
        ReplaceDetails(FundItems, latest.FundItems, currency);
        ReplaceDetails(SavingsItems, latest.SavingsItems, currency);
        ReplaceDetails(PortfolioItems, latest.PortfolioItems, currency);
        ReplaceDetails(LoanItems, latest.LoanItems, currency, liabilityTone: true);

        // The detail collections changed their counts, so the derived Has flags are notified.
        OnPropertyChanged(nameof(HasFundItems));
        OnPropertyChanged(nameof(HasSavingsItems));
        OnPropertyChanged(nameof(HasPortfolioItems));
        OnPropertyChanged(nameof(HasLoanItems));
    }

    /// <summary>
    /// Resets cards to placeholders and empties every list and chart series. HeaderSubtitle and
    /// ChartCurrency keep their last values.
    /// </summary>
    private void ClearPresentation()
    {
        AsOfText = "—";
        FundsValue = SavingsValue = PortfolioValue = LoansValue = TotalValue = "—";
        FundsDelta = SavingsDelta = PortfolioDelta = LoansDelta = TotalDelta = "—";
        FundsTone = SavingsTone = PortfolioTone = LoansTone = TotalTone = "neutral";
        FundsTrendGlyph = SavingsTrendGlyph = PortfolioTrendGlyph = LoansTrendGlyph = TotalTrendGlyph = string.Empty;
        Rows.Clear();
        FundItems.Clear();
        SavingsItems.Clear();
        PortfolioItems.Clear();
        LoanItems.Clear();
        OnPropertyChanged(nameof(HasFundItems));
        OnPropertyChanged(nameof(HasSavingsItems));
        OnPropertyChanged(nameof(HasPortfolioItems));
        OnPropertyChanged(nameof(HasLoanItems));
        HasRangeTable = false;
        ChartLabels = null;
        TotalSeries = null;
        FundsSeries = null;
    }

    /// <summary>
    /// Clears the target and adds one row per source item in source order. An empty source leaves
    /// the target empty.
    /// </summary>
    private static void ReplaceDetails(
        ObservableCollection<MonthlyStatusDetailRow> target,
        IReadOnlyList<MonthlyStatusLineItem> source,
        string currency,
        bool liabilityTone = false)
    {
        target.Clear();
        foreach (var item in source)
        {
            target.Add(MonthlyStatusDetailRow.From(item, currency, liabilityTone));
        }
    }

    private void EnsureYears()
    {
        // The list is filled once. Later calls return before adding anything, even after the year
        // has changed.
        var currentYear = _timeProvider.GetLocalNow().Year;
        if (Years.Count > 0)
        {
            return;
        }

        // Adds the current year Y and the 15 years before it, newest first, which is 16 entries.
        for (var y = currentYear; y >= currentYear - 15; y--)
        {
            Years.Add(y);
        }

        // This loop runs exactly once and puts Y+1 at the top. For current year Y the list becomes
        // Y+1, Y, Y−1 … Y−15, which is 17 entries.
        for (var y = currentYear + 1; y <= currentYear + 1; y++)
        {
            if (!Years.Contains(y))
            {
                Years.Insert(0, y);
            }
        }
    }

    /// <summary>
    /// Builds the card's delta text, its tone and its glyph from one metric delta.
    /// </summary>
    private static (string Text, string Tone, string TrendGlyph) FormatDelta(
        MonthlyStatusMetricDelta delta,
        string currency,
        bool invertTone = false)
    {
        // The tone is chosen by UiTone.FromSigned from the amount, negated when invertTone is set.
        // A loan growth of +200 is therefore judged as −200.
        var signedForTone = invertTone ? -delta.Absolute : delta.Absolute;
        var tone = UiTone.FromSigned(signedForTone);
        // The glyph follows Direction and ignores the tone, so a loan card can show the "UP" glyph
        // with the inverted tone. Any code other than "UP" or "DOWN" gets the third glyph.
        var trendGlyph = delta.Direction switch
        {
            "UP" => "\uE74A",
            "DOWN" => "\uE74B",
            _ => "\uE76C"
        };

        // A "+" is added only for positive amounts; zero and negative amounts get nothing added
        // here.
        var amount = (delta.Absolute > 0 ? "+" : string.Empty) + Money(delta.Absolute, currency);
        // A Percent of 12.34 becomes " (+12,3%)" with one decimal in Polish format. A null Percent
        // omits the parenthesis, leaving only the amount followed by the comparison phrase.
        var pct = delta.Percent is not null
            ? $" ({(delta.Percent.Value > 0 ? "+" : string.Empty)}{delta.Percent.Value.ToString("N1", Pl)}%)"
            : string.Empty;

        return ($"{amount}{pct} vs poprzedni miesiąc", tone, trendGlyph);
    }

    /// <summary>
    /// All amounts on this screen go through AccountPresentation.FormatMoney with the report
    /// currency.
    /// </summary>
    private static string Money(decimal amount, string currency) =>
        AccountPresentation.FormatMoney(amount, currency);
}
