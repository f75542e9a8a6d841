/*
 * Loads a simplified monthly finance review for the chosen year and month, formats its figures
 * with the pl-PL culture into display strings and tone keys, and refills the trend, category and
 * alert collections for binding. Setting Year or Month, directly or through MonthCode, starts
 * LoadAsync without awaiting it; a version counter lets only the newest load write results and
 * clear IsBusy. Alert thresholds are read after the review and are saved by SaveSettingsCommand,
 * which then reloads. The what-if command parses four numbers, asks the analysis service for a
 * simulation over HorizonMonths, and formats the result with the currency remembered from the last
 * load. All three commands are disabled while IsBusy is true.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Finance;
using NorlaVia.Desktop.Ui;

namespace NorlaVia.Desktop.ViewModels;

public sealed class FinanceAnalysisViewModel : ObservableObject
{
    private readonly IFinanceAnalysisService _analysisService;
    private readonly IFinanceAlertService _alertService;
    private readonly TimeProvider _timeProvider;

    private string _status = string.Empty;
    /// <summary>
    /// Replaced by the review's currency on each load that passes its version check; a what-if run
    /// before any load therefore shows this default.
    /// </summary>
    private string _currency = "PLN";
    private string _situationText = string.Empty;
    private string _metricsText = string.Empty;
    private string _statusLabel = "—";
    private string _statusTone = "neutral";
    private string _statusHint = string.Empty;
    private string _balanceNowKpi = "—";
    private string _reserveKpi = "—";
    private string _income30Kpi = "—";
    private string _expense30Kpi = "—";
    private string _net30Kpi = "—";
    private string _balanceTone = "neutral";
    private string _net30Tone = "neutral";
    private string _whatIfResultText = string.Empty;
    private bool _isBusy;
    /// <summary>
    /// Incremented at the start of each LoadAsync; a load compares its captured number after every
    /// await and stops writing to the view once a newer load has started.
    /// </summary>
    private int _loadVersion;
    private int _selectedTab;
    private int _year;
    private int _month;
    private string _minBalanceText = string.Empty;
    private string _largeTxText = string.Empty;
    private string _minRunwayText = string.Empty;
    private string _incomeChangeText = "0";
    private string _expenseChangeText = "0";
    private string _oneIncomeText = "0";
    private string _oneExpenseText = "0";
    /// <summary>
    /// Starts at 1, the first entry of Horizons.
    /// </summary>
    private int _horizonMonths = 1;
    private string? _settingsError;
    private bool _hasWhatIfResult;
    private string _whatIfBalanceNow = "—";
    private string _whatIfBalanceEnd = "—";
    private string _whatIfBalanceDelta = "—";
    private string _whatIfBalanceDeltaTone = "neutral";
    private string _whatIfRunway = "—";
    private string _whatIfAverageDailyNet = "—";
    private string _whatIfDaysLeft = "—";
    /// <summary>
    /// Filled once, lazily, by EnsureYears on the first load.
    /// </summary>
    public ObservableCollection<int> Years { get; } = [];

    public ObservableCollection<UiCodeOption> MonthOptions { get; } =
        new(FinanceLabels.MonthOptions);

    public ObservableCollection<int> Months { get; } = new(Enumerable.Range(1, 12));

    public ObservableCollection<int> Horizons { get; } = [1, 2, 3];

    public ObservableCollection<string> TabLabels { get; } =
    [
        "Sytuacja teraz",
        "Trendy",
        "Na co uważać",
        "Co jeśli…"
    ];

    public ObservableCollection<TrendRow> Trends { get; } = [];

    public ObservableCollection<CategoryBarRow> Categories { get; } = [];

    public ObservableCollection<AlertRow> Alerts { get; } = [];

    public IAsyncRelayCommand RefreshCommand { get; }

    public IAsyncRelayCommand SaveSettingsCommand { get; }

    public IAsyncRelayCommand RunWhatIfCommand { get; }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string SituationText
    {
        get => _situationText;
        private set => SetProperty(ref _situationText, value);
    }

    public string MetricsText
    {
        get => _metricsText;
        private set => SetProperty(ref _metricsText, value);
    }

    public string StatusLabel
    {
        get => _statusLabel;
        private set => SetProperty(ref _statusLabel, value);
    }

    public string StatusTone
    {
        get => _statusTone;
        private set => SetProperty(ref _statusTone, value);
    }

    public string StatusHint
    {
        get => _statusHint;
        private set => SetProperty(ref _statusHint, value);
    }

    public string BalanceNowKpi
    {
        get => _balanceNowKpi;
        private set => SetProperty(ref _balanceNowKpi, value);
    }

    public string ReserveKpi
    {
        get => _reserveKpi;
        private set => SetProperty(ref _reserveKpi, value);
    }

    public string Income30Kpi
    {
        get => _income30Kpi;
        private set => SetProperty(ref _income30Kpi, value);
    }

    public string Expense30Kpi
    {
        get => _expense30Kpi;
        private set => SetProperty(ref _expense30Kpi, value);
    }

    public string Net30Kpi
    {
        get => _net30Kpi;
        private set => SetProperty(ref _net30Kpi, value);
    }

    public string BalanceTone
    {
        get => _balanceTone;
        private set => SetProperty(ref _balanceTone, value);
    }

    public string Net30Tone
    {
        get => _net30Tone;
        private set => SetProperty(ref _net30Tone, value);
    }

    public string WhatIfResultText
    {
        get => _whatIfResultText;
        private set => SetProperty(ref _whatIfResultText, value);
    }

    public bool HasWhatIfResult
    {
        get => _hasWhatIfResult;
        private set => SetProperty(ref _hasWhatIfResult, value);
    }

    public string WhatIfBalanceNow
    {
        get => _whatIfBalanceNow;
        private set => SetProperty(ref _whatIfBalanceNow, value);
    }

    public string WhatIfBalanceEnd
    {
        get => _whatIfBalanceEnd;
        private set => SetProperty(ref _whatIfBalanceEnd, value);
    }

    public string WhatIfBalanceDelta
    {
        get => _whatIfBalanceDelta;
        private set => SetProperty(ref _whatIfBalanceDelta, value);
    }

    public string WhatIfBalanceDeltaTone
    {
        get => _whatIfBalanceDeltaTone;
        private set => SetProperty(ref _whatIfBalanceDeltaTone, value);
    }

    public string WhatIfRunway
    {
        get => _whatIfRunway;
        private set => SetProperty(ref _whatIfRunway, value);
    }

    public string WhatIfAverageDailyNet
    {
        get => _whatIfAverageDailyNet;
        private set => SetProperty(ref _whatIfAverageDailyNet, value);
    }

    public string WhatIfDaysLeft
    {
        get => _whatIfDaysLeft;
        private set => SetProperty(ref _whatIfDaysLeft, value);
    }

    /// <summary>
    /// AlertCount and HasAlerts raise no change events themselves; LoadAsync raises both after it
    /// refills Alerts.
    /// </summary>
    public int AlertCount => Alerts.Count;

    public bool HasAlerts => Alerts.Count > 0;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Commands are re-queried only when the value really changes, so bound buttons follow
            // the busy state.
            if (SetProperty(ref _isBusy, value))
            {
                RefreshCommand.NotifyCanExecuteChanged();
                SaveSettingsCommand.NotifyCanExecuteChanged();
                RunWhatIfCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public int SelectedTab
    {
        get => _selectedTab;
        set => SetProperty(ref _selectedTab, value);
    }

    public int Year
    {
        get => _year;
        set
        {
            if (SetProperty(ref _year, value))
            {
                // The load is started and not awaited; LoadAsync catches its own exceptions. The
                // constructor writes _year and _month directly, so constructing the view model
                // starts no load.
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
                // MonthCode is derived from Month, so its change must be raised here as well.
                OnPropertyChanged(nameof(MonthCode));
                _ = LoadAsync();
            }
        }
    }

    public string MonthCode
    {
        get => Month.ToString(CultureInfo.InvariantCulture);
        set
        {
            // Text that does not parse leaves Month unchanged, yet the change event is still
            // raised so the bound control reads back the current month's text.
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var month))
            {
                Month = month;
            }

            OnPropertyChanged(nameof(MonthCode));
        }
    }

    public string MinBalanceText
    {
        get => _minBalanceText;
        set => SetProperty(ref _minBalanceText, value);
    }

    public string LargeTxText
    {
        get => _largeTxText;
        set => SetProperty(ref _largeTxText, value);
    }

    public string MinRunwayText
    {
        get => _minRunwayText;
        set => SetProperty(ref _minRunwayText, value);
    }

    public string IncomeChangeText
    {
        get => _incomeChangeText;
        set => SetProperty(ref _incomeChangeText, value);
    }

    public string ExpenseChangeText
    {
        get => _expenseChangeText;
        set => SetProperty(ref _expenseChangeText, value);
    }

    public string OneIncomeText
    {
        get => _oneIncomeText;
        set => SetProperty(ref _oneIncomeText, value);
    }

    public string OneExpenseText
    {
        get => _oneExpenseText;
        set => SetProperty(ref _oneExpenseText, value);
    }

    public int HorizonMonths
    {
        get => _horizonMonths;
        set => SetProperty(ref _horizonMonths, value);
    }

    public string? SettingsError
    {
        get => _settingsError;
        private set => SetProperty(ref _settingsError, value);
    }

    public FinanceAnalysisViewModel(
        IFinanceAnalysisService analysisService,
        IFinanceAlertService alertService,
        TimeProvider timeProvider)
    {
        _analysisService = analysisService;
        _alertService = alertService;
        _timeProvider = timeProvider;

        // The initial year and month come from the provider's local time.
        var now = timeProvider.GetLocalNow();
        _year = now.Year;
        _month = now.Month;

        // All three commands share the same !IsBusy predicate and are refreshed together by the
        // IsBusy setter.
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        SaveSettingsCommand = new AsyncRelayCommand(SaveSettingsAsync, () => !IsBusy);
        RunWhatIfCommand = new AsyncRelayCommand(RunWhatIfAsync, () => !IsBusy);
    }

    public async Task LoadAsync()
    {
        // Example: load A takes version 1, then the month changes and load B takes version 2; when
        // A's review returns, 1 != 2, so A returns without touching the view, and its finally
        // block also leaves IsBusy to B.
        var version = ++_loadVersion;
        IsBusy = true;
        Status = "Ładowanie analizy...";

        try
        {
            EnsureYears();
            var review = await _analysisService.SimplifiedReviewAsync(Year, Month);
            if (version != _loadVersion)
            {
                return;
            }

            // "N2" in pl-PL uses a comma for decimals and a space for grouping, so 1234.5 is shown
            // as "1 234,50".
            var pl = CultureInfo.GetCultureInfo("pl-PL");
            _currency = review.Currency;

            var situation = review.Situation;
            StatusLabel = situation.StatusLabel;
            // The key is lowered before matching, so "Calm" and "calm" both map to success; any
            // other key maps to neutral.
            StatusTone = situation.StatusKey.ToLowerInvariant() switch
            {
                "calm" => "success",
                "tight" => "warning",
                "hard" => "danger",
                _ => "neutral"
            };
            StatusHint = situation.StatusHint;
            BalanceNowKpi = $"{situation.BalanceNow.ToString("N2", pl)} {_currency}";
            BalanceTone = UiTone.FromSigned(situation.BalanceNow);
            // A null reserve is shown as a dash rather than as zero.
            ReserveKpi = situation.ReserveMonths.HasValue
                ? $"{situation.ReserveMonths.Value.ToString("N1", pl)} mies."
                : "—";
            Income30Kpi = $"{situation.Days30Income.ToString("N2", pl)} {_currency}";
            Expense30Kpi = $"{situation.Days30Expense.ToString("N2", pl)} {_currency}";
            Net30Kpi = $"{situation.Days30Net.ToString("N2", pl)} {_currency}";
            Net30Tone = UiTone.FromSigned(situation.Days30Net);
            SituationText = $"{situation.StatusLabel} · rezerwa {(situation.ReserveMonths.HasValue ? situation.ReserveMonths.Value.ToString("N1", pl) + " mies." : "—")}";
            MetricsText =
                $"30 dni: wpływy {situation.Days30Income.ToString("N2", pl)} · wydatki {situation.Days30Expense.ToString("N2", pl)} · netto {situation.Days30Net.ToString("N2", pl)}" +
                $"\n{situation.StatusHint}";

            // Each collection is cleared and rebuilt on every load rather than updated item by
            // item.
            Trends.Clear();
            foreach (var row in review.Trends)
            {
                Trends.Add(new TrendRow(
                    row.Label,
                    $"{row.Income.ToString("N2", pl)} {_currency}",
                    $"{row.Expense.ToString("N2", pl)} {_currency}",
                    $"{row.Net.ToString("N2", pl)} {_currency}",
                    UiTone.FromSigned(row.Net)));
            }

            // The divisor is never below 1, and an empty list skips Max, which would throw on an
            // empty sequence. Example: totals 400 and 100 give ratios 1.0 and 0.25; a single total
            // of 0.5 gives 0.5, not 1.0.
            var maxExpense = review.ExpenseCategories.Count == 0
                ? 1m
                : Math.Max(1m, review.ExpenseCategories.Max(c => c.Total));

            Categories.Clear();
            // Only the first category in the order the service returns them gets the warning tone;
            // every later one is neutral.
            var first = true;
            foreach (var cat in review.ExpenseCategories)
            {
                Categories.Add(new CategoryBarRow(
                    cat.Label,
                    $"{cat.Total.ToString("N2", pl)} {_currency}",
                    (double)(cat.Total / maxExpense),
                    first ? "warning" : "neutral"));
                first = false;
            }

            Alerts.Clear();
            foreach (var alert in review.Alerts)
            {
                var tone = UiTone.FromSeverity(alert.Severity);
                // A null Action becomes an empty string, so the row never carries null text.
                Alerts.Add(new AlertRow(
                    alert.Severity,
                    UiTone.PolishSeverityLabel(alert.Severity),
                    tone,
                    alert.Title,
                    alert.Message,
                    alert.Action ?? string.Empty));
            }

            // The second await needs its own version check: if a newer load started meanwhile,
            // this load has already written the review but leaves the thresholds and status to the
            // newer one.
            var settings = await _alertService.GetSettingsAsync();
            if (version != _loadVersion)
            {
                return;
            }
            // Thresholds are written in invariant culture with a dot, which ParseOptional reads
            // back unchanged; a null threshold gives an empty field.
            MinBalanceText = settings.MinBalance?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            LargeTxText = settings.LargeTxThreshold?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            MinRunwayText = settings.MinRunwayMonths?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            SettingsError = null;
            // Month is zero-padded to two digits, so March appears as 03.
            Status = $"Analiza za {Year}-{Month:D2} · alertów: {review.Alerts.Count}";
            OnPropertyChanged(nameof(AlertCount));
            OnPropertyChanged(nameof(HasAlerts));
        }
        catch (Exception exception)
        {
            // Only the current load reports its error; collections already refilled before the
            // failure keep their new contents.
            if (version == _loadVersion)
            {
                Status = $"Błąd: {exception.Message}";
            }
        }
        finally
        {
            if (version == _loadVersion)
            {
                // Only the newest load clears the flag, so an outdated load that finishes early
                // cannot enable the commands while the newer one is still running.
                IsBusy = false;
            }
        }
    }

    /// <summary>
    /// IsBusy is set here and again inside LoadAsync; because LoadAsync handles its own errors, the
    /// status set after it replaces whatever the reload wrote.
    /// </summary>
    private async Task SaveSettingsAsync()
    {
        IsBusy = true;
        SettingsError = null;

        try
        {
            // All three fields are parsed before anything is sent, so one bad value aborts the
            // save with no settings stored.
            var minBalance = ParseOptional(MinBalanceText);
            var large = ParseOptional(LargeTxText);
            var runway = ParseOptional(MinRunwayText);

            var dto = new FinanceAlertSettingsDto(minBalance, large, runway);
            await _alertService.SaveSettingsAsync(dto);
            await LoadAsync();
            Status = "Zapisano progi alertów.";
        }
        catch (Exception exception)
        {
            SettingsError = exception.Message;
            Status = $"Błąd zapisu progów: {exception.Message}";
        }
        finally
        {
            // This also covers the case where the awaited reload has already cleared IsBusy.
            IsBusy = false;
        }
    }

    private async Task RunWhatIfAsync()
    {
        IsBusy = true;

        try
        {
            // All four values must parse before the service is called; a blank field fails here
            // and is reported through the catch block.
            var incomePct = ParseRequired(IncomeChangeText);
            var expensePct = ParseRequired(ExpenseChangeText);
            var oneIncome = ParseRequired(OneIncomeText);
            var oneExpense = ParseRequired(OneExpenseText);

            var result = await _analysisService.WhatIfAsync(
                incomePct,
                expensePct,
                oneIncome,
                oneExpense,
                HorizonMonths);

            var pl = CultureInfo.GetCultureInfo("pl-PL");
            var eom = result.BalanceEom;
            // With no end-of-month balance the delta is 0. Example: balance 1000 and end balance
            // 850 give -150, shown as "-150,00"; a delta of 0 gets a plus sign, "+0,00".
            var delta = eom.HasValue
                ? eom.Value - result.BalanceNow
                : 0m;

            WhatIfBalanceNow = $"{result.BalanceNow.ToString("N2", pl)} {_currency}";
            WhatIfBalanceEnd = eom.HasValue
                ? $"{eom.Value.ToString("N2", pl)} {_currency}"
                : "—";
            WhatIfBalanceDelta = $"{(delta >= 0 ? "+" : string.Empty)}{delta.ToString("N2", pl)} {_currency}";
            WhatIfBalanceDeltaTone = UiTone.FromSigned(delta);
            WhatIfRunway = result.RunwayMonths.HasValue
                ? $"{result.RunwayMonths.Value.ToString("N1", pl)} mies."
                : "—";
            // Average daily net uses four decimals, so small daily amounts such as 0.0125 stay
            // visible.
            WhatIfAverageDailyNet = $"{result.AvgDailyNet.ToString("N4", pl)} {_currency}";
            WhatIfDaysLeft = result.DaysLeft.ToString(CultureInfo.InvariantCulture);
            WhatIfResultText =
                $"Symulacja na {HorizonMonths} mies. — saldo końcowe {eom?.ToString("N2", pl) ?? "—"} {_currency}.";
            HasWhatIfResult = true;
            Status = "Symulacja what-if gotowa.";
        }
        catch (Exception exception)
        {
            // The detail properties keep their earlier values; only the flag and message mark the
            // result as not current.
            HasWhatIfResult = false;
            WhatIfResultText = exception.Message;
            Status = $"Błąd what-if: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void EnsureYears()
    {
        if (Years.Count > 0)
        {
            return;
        }

        var today = _timeProvider.GetLocalNow().Year;
        // Adds five years: three before the current local year, the year itself and the next one,
        // so year Y gives Y-3 through Y+1.
        for (var year = today - 3; year <= today + 1; year++)
        {
            Years.Add(year);
        }
    }

    /// <summary>
    /// Blank or whitespace text gives null, meaning no threshold. Commas become dots before
    /// invariant parsing, so "12,5" reads as 12.5, while "1,000" becomes "1.000" and reads as 1.
    /// </summary>
    private static decimal? ParseOptional(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var normalized = text.Replace(',', '.');
        if (!decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
        {
            throw new FormatException("Niepoprawna liczba w progach alertów.");
        }

        return value;
    }

    /// <summary>
    /// Unlike ParseOptional there is no blank case: empty or whitespace text throws the
    /// FormatException, which RunWhatIfAsync reports.
    /// </summary>
    private static decimal ParseRequired(string text)
    {
        var normalized = text.Replace(',', '.');
        if (!decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
        {
            throw new FormatException("Niepoprawna liczba w symulacji.");
        }

        return value;
    }

    /// <summary>
    /// Rows hold text that is already formatted with the currency, plus a tone key taken from the
    /// sign of Net.
    /// </summary>
    public sealed record TrendRow(
        string Label,
        string Income,
        string Expense,
        string Net,
        string NetTone);

    /// <summary>
    /// Ratio is the category total divided by the largest total, with that divisor raised to at
    /// least 1.
    /// </summary>
    public sealed record CategoryBarRow(
        string Label,
        string TotalLabel,
        double Ratio,
        string Tone);

    /// <summary>
    /// Severity keeps the raw value next to its Polish label and the tone derived from it.
    /// </summary>
    public sealed record AlertRow(
        string Severity,
        string SeverityLabel,
        string Tone,
        string Title,
        string Message,
        string Action);
}
