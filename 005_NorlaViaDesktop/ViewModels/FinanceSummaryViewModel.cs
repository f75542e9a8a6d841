/*
 * Loads a finance summary report for a chosen month or year through the injected summary service
 * and turns it into Polish-formatted money strings, tone keywords and filtered category rows for
 * binding. Changing Scope or Year starts LoadAsync without awaiting it, and so does Month, but
 * only in month scope. Each load cancels the previous token and takes a new version number, and
 * only the latest version may apply its report or clear the busy flag, so a slow older response
 * cannot overwrite newer data. The full category list is kept privately and copied through the
 * text filter into the bound collection whenever a report arrives or the filter changes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Finance;
using NorlaVia.Desktop.Ui;

namespace NorlaVia.Desktop.ViewModels;

public sealed class FinanceSummaryViewModel : ObservableObject, IDisposable
{
    private readonly IFinanceSummaryService _summaryService;
    private readonly TimeProvider _timeProvider;

    private string _status = string.Empty;
    /// <summary>
    /// Used as the suffix by Money. It keeps this default until the first report replaces it.
    /// </summary>
    private string _currency = "PLN";
    private string _heroText = string.Empty;
    private string _riskBannerText = string.Empty;
    private string _riskBannerTone = "success";

    /// <summary>
    /// The KPI texts start as a dash placeholder and show it until a report is applied.
    /// </summary>
    private string _balanceNowKpi = "—";
    private string _projectedEndKpi = "—";
    private string _bufferKpi = "—";
    private string _remainingExpenseKpi = "—";
    private string _incomeKpi = "—";
    private string _expenseKpi = "—";
    private string _netKpi = "—";
    private string _balanceTone = "neutral";
    private string _projectedTone = "neutral";
    private string _bufferTone = "neutral";
    private string _netTone = "neutral";

    private bool _isBusy;
    private bool _isAtRisk;
    private string _scope = "month";
    private int _year;
    private int _month;
    private string _categoryFilterText = string.Empty;

    /// <summary>
    /// Holds the unfiltered rows of the last applied report. Categories only ever holds a filtered
    /// copy of this list.
    /// </summary>
    private readonly List<CategoryExecRow> _allCategories = new();
    /// <summary>
    /// Serialises ApplyReport with the IsBusy reset in LoadAsync, so the version check and the
    /// writes that follow it happen together.
    /// </summary>
    private readonly object _applyGate = new();
    private CancellationTokenSource? _loadCts;
    /// <summary>
    /// Incremented by every LoadAsync call. A load only applies its report, shows its error or
    /// clears IsBusy while its own number still equals this value.
    /// </summary>
    private int _loadVersion;

    public FinanceSummaryViewModel(IFinanceSummaryService summaryService, TimeProvider timeProvider)
    {
        _summaryService = summaryService;
        _timeProvider = timeProvider;
        Scopes = new ObservableCollection<string> { "month", "year" };
        ScopeOptions = new ObservableCollection<UiCodeOption>(FinanceLabels.SummaryScopeOptions);
        MonthOptions = new ObservableCollection<UiCodeOption>(FinanceLabels.MonthOptions);
        Years = new ObservableCollection<int>();
        Months = new ObservableCollection<int>(Enumerable.Range(1, 12));
        Categories = new ObservableCollection<CategoryExecRow>();

        // The starting period is the current local month and year taken from the time provider
        // rather than the system clock.
        var now = timeProvider.GetLocalNow();
        _year = now.Year;
        _month = now.Month;
        // Refresh is disabled while a load is running. The IsBusy setter re-queries the command
        // only when the flag actually changes.
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
    }

    public ObservableCollection<string> Scopes { get; }
    public ObservableCollection<UiCodeOption> ScopeOptions { get; }
    public ObservableCollection<UiCodeOption> MonthOptions { get; }
    public ObservableCollection<int> Years { get; }
    public ObservableCollection<int> Months { get; }
    public ObservableCollection<CategoryExecRow> Categories { get; }
    public IAsyncRelayCommand RefreshCommand { get; }

    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public string HeroText { get => _heroText; private set => SetProperty(ref _heroText, value); }
    public string RiskBannerText { get => _riskBannerText; private set => SetProperty(ref _riskBannerText, value); }
    public string RiskBannerTone { get => _riskBannerTone; private set => SetProperty(ref _riskBannerTone, value); }

    public string BalanceNowKpi { get => _balanceNowKpi; private set => SetProperty(ref _balanceNowKpi, value); }
    public string ProjectedEndKpi { get => _projectedEndKpi; private set => SetProperty(ref _projectedEndKpi, value); }
    public string BufferKpi { get => _bufferKpi; private set => SetProperty(ref _bufferKpi, value); }
    public string RemainingExpenseKpi { get => _remainingExpenseKpi; private set => SetProperty(ref _remainingExpenseKpi, value); }
    public string IncomeKpi { get => _incomeKpi; private set => SetProperty(ref _incomeKpi, value); }
    public string ExpenseKpi { get => _expenseKpi; private set => SetProperty(ref _expenseKpi, value); }
    public string NetKpi { get => _netKpi; private set => SetProperty(ref _netKpi, value); }

    public string BalanceTone { get => _balanceTone; private set => SetProperty(ref _balanceTone, value); }
    public string ProjectedTone { get => _projectedTone; private set => SetProperty(ref _projectedTone, value); }
    public string BufferTone { get => _bufferTone; private set => SetProperty(ref _bufferTone, value); }
    public string NetTone { get => _netTone; private set => SetProperty(ref _netTone, value); }

    public bool IsBusy { get => _isBusy; private set { if (SetProperty(ref _isBusy, value)) RefreshCommand.NotifyCanExecuteChanged(); } }
    public bool IsAtRisk { get => _isAtRisk; private set => SetProperty(ref _isAtRisk, value); }

    public string Scope
    {
        get => _scope;
        set
        {
            // Dependent labels are notified first, then a reload is fired and not awaited;
            // failures are handled inside LoadAsync.
            if (SetProperty(ref _scope, value))
            {
                OnPropertyChanged(nameof(PeriodLabel));
                OnPropertyChanged(nameof(ShowMonthFilter));
                _ = LoadAsync();
            }
        }
    }

    public int Year
    {
        get => _year;
        set
        {
            if (SetProperty(ref _year, value))
            {
                OnPropertyChanged(nameof(PeriodLabel));
                _ = LoadAsync();
            }
        }
    }

    public int Month
    {
        get => _month;
        set
        {
            if (SetProperty(ref _month, value))
            {
                OnPropertyChanged(nameof(MonthCode));
                OnPropertyChanged(nameof(PeriodLabel));
                // In year scope a month change only updates the labels, and the new month is sent
                // with the next load.
                if (IsMonthScope)
                    _ = LoadAsync();
            }
        }
    }

    public string MonthCode
    {
        get => Month.ToString(CultureInfo.InvariantCulture);
        set
        {
            // Only invariant integer text changes Month, e.g. "3" sets it to 3. For text such as
            // "abc" Month stays unchanged, and the notification still fires so the bound control
            // re-reads the current code.
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var m))
                Month = m;
            OnPropertyChanged(nameof(MonthCode));
        }
    }

    public bool ShowMonthFilter => IsMonthScope;

    public string PeriodLabel => IsMonthScope
        ? $"{FinanceLabels.MonthName(Month)} {Year}"
        : Year.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Only "year" in any letter case counts as year scope. Every other value, including an empty
    /// or unknown one, is treated as month scope.
    /// </summary>
    private bool IsMonthScope => !string.Equals(Scope, "year", StringComparison.OrdinalIgnoreCase);

    public string RiskBannerTitle => IsAtRisk ? "Ryzyko ujemnego bufora" : "Bezpieczny bufor";

    public bool HasCategories => Categories.Count > 0;

    public string CategoryFilterText
    {
        get => _categoryFilterText;
        set
        {
            // Null is stored as an empty string, which shows all categories.
            if (SetProperty(ref _categoryFilterText, value ?? string.Empty))
                ApplyCategoryFilter();
        }
    }

    /// <summary>
    /// Separates a report with no categories at all from a filter that hides every row.
    /// </summary>
    public string CategoryEmptyTitle =>
        _allCategories.Count == 0 ? "Brak danych kategorii" : "Brak kategorii pasujących do filtra";

    public async Task LoadAsync()
    {
        // Stamps this call so the code after the await can tell whether a newer load has started.
        var version = Interlocked.Increment(ref _loadVersion);

        _loadCts?.Cancel();
        _loadCts = new CancellationTokenSource();
        var token = _loadCts.Token;

        // The parameters are captured before the await, so the request uses the period as it was
        // when this call began.
        var scope = Scope;
        var year = Year;
        var month = Month;

        IsBusy = true;
        Status = "Ładowanie podsumowania...";
        try
        {
            EnsureYears();
            var report = await _summaryService.GetReportAsync(scope, year, month, token);
            ApplyReport(version, report);
        }
        catch (OperationCanceledException) when (version != Volatile.Read(ref _loadVersion))
        {
            // Newer load superseded this one.
        }
        catch (Exception ex) when (version == Volatile.Read(ref _loadVersion))
        {
            // Superseded loads drop their errors and cancellations silently. A failure or
            // cancellation of the current load, such as one caused by Dispose, is shown here.
            Status = "Błąd: " + ex.Message;
        }
        finally
        {
            lock (_applyGate)
            {
                // Only the latest load clears the flag, so IsBusy stays set while a newer request
                // is still running.
                if (version == Volatile.Read(ref _loadVersion))
                    IsBusy = false;
            }
        }
    }

    private void ApplyReport(int version, FinanceSummaryReport report)
    {
        lock (_applyGate)
        {
            // A report whose load has been superseded is discarded unchanged.
            if (version != Volatile.Read(ref _loadVersion))
                return;

            // Amounts are formatted with pl-PL whatever the thread culture is.
            var pl = CultureInfo.GetCultureInfo("pl-PL");
            // The currency must be set before any Money call below, because Money reads this
            // field.
            _currency = report.Currency;
            // A single negative figure is enough to mark the period at risk. For example, a
            // projected balance of 1200 with a buffer of -50 still gives the danger tone.
            IsAtRisk = report.Cashflow.ProjectedEndBalance < 0m || report.Cashflow.BufferAfterPlannedExpenses < 0m;

            RiskBannerTone = IsAtRisk ? "danger" : "success";
            RiskBannerText = IsAtRisk
                ? "Sprawdź wydatki i dostępne środki przed końcem okresu."
                : "Prognoza i rezerwa wyglądają dobrze. Nadal monitoruj wydatki zmienne.";
            HeroText = "Prognoza i rezerwa na koniec okresu";

            BalanceNowKpi = Money(report.Cashflow.AccountsBalanceNow, pl);
            ProjectedEndKpi = Money(report.Cashflow.ProjectedEndBalance, pl);
            BufferKpi = Money(report.Cashflow.BufferAfterPlannedExpenses, pl);
            RemainingExpenseKpi = Money(report.Plan.RemainingExpense, pl);
            IncomeKpi = Money(report.Totals.Income, pl);
            ExpenseKpi = Money(report.Totals.Expense, pl);
            NetKpi = Money(report.Totals.Net, pl);

            BalanceTone = UiTone.FromSigned(report.Cashflow.AccountsBalanceNow);
            ProjectedTone = UiTone.FromSigned(report.Cashflow.ProjectedEndBalance);
            BufferTone = UiTone.FromSigned(report.Cashflow.BufferAfterPlannedExpenses);
            NetTone = UiTone.FromSigned(report.Totals.Net);

            _allCategories.Clear();
            foreach (var c in report.CategoryExecution)
            {
                var tone = UiTone.FromBudgetProgress(true, c.Planned, c.Actual);
                // With no positive plan the ratio is 1 if anything was spent and 0 otherwise.
                // Otherwise it is Actual / Planned capped at 1, so 200 of 500 gives 0.4 and 650 of
                // 500 gives 1.0.
                var ratio = c.Planned <= 0m ? (c.Actual > 0m ? 1.0 : 0.0) : Math.Min((double)(c.Actual / c.Planned), 1.0);
                // The hint is set only for overspent categories. A Remaining of -75.5 becomes
                // "Przekroczono o 75,50 PLN" with pl-PL formatting and PLN as the currency.
                _allCategories.Add(new CategoryExecRow(
                    c.CategoryName,
                    Money(c.Planned, pl),
                    Money(c.Actual, pl),
                    Money(c.Remaining, pl),
                    ratio,
                    tone,
                    UiTone.FromSigned(c.Remaining),
                    c.Remaining < 0m ? "Przekroczono o " + Money(Math.Abs(c.Remaining), pl) : string.Empty));
            }

            // The current filter text is reapplied, so the user's filter survives a reload.
            ApplyCategoryFilter();
            // The risk message takes precedence over the note about approximate exchange rates.
            Status = IsAtRisk
                ? "Uwaga: ryzyko ujemnego salda / bufora (" + PeriodLabel + ")."
                : report.FxApproximate
                    ? $"Podsumowanie za {PeriodLabel} (kwoty w {report.Currency}, część po bieżącym kursie NBP)."
                    : "Podsumowanie za " + PeriodLabel + ".";
            OnPropertyChanged(nameof(PeriodLabel));
            OnPropertyChanged(nameof(RiskBannerTitle));
        }
    }

    /// <summary>
    /// Both the filter and each category name are normalised the same way, then matched as a
    /// case-insensitive substring. For example, the filter "dom – media" matches the category "Dom
    /// - media".
    /// </summary>
    private void ApplyCategoryFilter()
    {
        IEnumerable<CategoryExecRow> source = _allCategories;
        var needle = NormalizeCategoryFilter(CategoryFilterText);
        if (needle.Length > 0)
            source = source.Where(row => NormalizeCategoryFilter(row.Category).Contains(needle, StringComparison.OrdinalIgnoreCase));

        // The bound collection is rebuilt in place, as a Reset followed by one Add per row, so the
        // view keeps the same collection instance.
        Categories.Clear();
        foreach (var row in source)
            Categories.Add(row);

        OnPropertyChanged(nameof(HasCategories));
        OnPropertyChanged(nameof(CategoryEmptyTitle));
    }

    private static string NormalizeCategoryFilter(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // Em and en dashes become hyphens so that typed and stored names compare equal.
        return value
            .Replace('—', '-')
            .Replace('–', '-')
            .Trim();
    }

    /// <summary>
    /// 1234.5 becomes "1 234,50 PLN" in pl-PL, which uses a non-breaking space to group digits and
    /// a comma for decimals.
    /// </summary>
    private string Money(decimal amount, CultureInfo culture) => amount.ToString("N2", culture) + " " + _currency;

    /// <summary>
    /// The year list is filled only once, relative to the current year Y, with the five years from
    /// Y-3 to Y+1. A selected Year outside that range is not added.
    /// </summary>
    private void EnsureYears()
    {
        if (Years.Count > 0)
            return;
        var y = _timeProvider.GetLocalNow().Year;
        for (var year = y - 3; year <= y + 1; year++)
            Years.Add(year);
    }

    /// <summary>
    /// Cancelling first lets a load in flight observe the cancellation before the source is
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = null;
    }

    /// <summary>
    /// Holds display-ready strings for one category. ProgressRatio is capped at 1 in ApplyReport.
    /// </summary>
    public sealed record CategoryExecRow(
        string Category,
        string Planned,
        string Actual,
        string Remaining,
        double ProgressRatio,
        string Tone,
        string RemainingTone,
        string StatusHint);
}
