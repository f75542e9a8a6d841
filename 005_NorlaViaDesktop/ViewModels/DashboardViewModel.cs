/*
 * Drives a dashboard screen by loading one snapshot from the dashboard service and turning it into
 * bindable properties. `LoadAsync` fills those properties as pre-formatted Polish-culture strings,
 * tone keys, chart lists and two row collections. It also fetches the backup reminder status. When
 * the snapshot has no finance section, or the load throws, `ApplyStarterFinance` fills zero values
 * so the view still renders. `ApplyOverview` must run after `Currency` is set, because it formats
 * with that property. The six- and twelve-month cashflow series are cached in fields, and the mode
 * flag decides which one `ApplyCashflowSeries` copies into the chart lists. Changes to `IsBusy`,
 * `HasFinance` and `ShowBackupReminder` re-query the commands' can-execute predicates, so buttons
 * grey out during a load.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Admin;
using NorlaVia.Application.Home;
using NorlaVia.Desktop.Controls;
using NorlaVia.Desktop.Ui;

namespace NorlaVia.Desktop.ViewModels;

public sealed class DashboardViewModel : ObservableObject
{
    private readonly IDashboardService _dashboardService;
    private readonly IBackupReminderService _backupReminderService;
    private bool _isBusy;
    private bool _hasFinance;
    private bool _hasPlaner;
    private bool _hasMainContent;
    private bool _showEmptyModules;
    private bool _showGettingStarted;
    private bool _hasLoadError;
    private bool _hasHistory;
    private bool _hasStructure;
    private bool _hasRecentTransactions;
    private bool _hasUpcomingPayments;
    private bool _showBackupReminder;
    private bool _hasNetWorthChangeBreakdown;
    private double _incomeBarRatio;
    private double _expenseBarRatio;
    private string _title = "Pulpit";
    private string _subtitle = string.Empty;
    private string _headerSubtitle = string.Empty;
    private string _status = string.Empty;
    private string _lastUpdatedLabel = string.Empty;
    private string _todayDateLabel = string.Empty;
    private string _todayTasksLabel = string.Empty;
    private string _loadError = string.Empty;
    /// <summary>
    /// Starts in six-month mode, so the first `ApplyCashflowSeries` call reads
    /// `_cashflowSixMonths`.
    /// </summary>
    private bool _cashflowSixMonthsMode = true;
    private string _backupReminderMessage = string.Empty;
    /// <summary>
    /// The "—" placeholders mean "not filled yet": `ApplyStarterFinance` tests for exactly this
    /// string before replacing values with zero amounts.
    /// </summary>
    private string _balanceTotal = "—";
    private string _income = "—";
    private string _expense = "—";
    private string _netWorth = "—";
    private string _fixedExpense = "—";
    private string _accountsHint = string.Empty;
    private string _expenseHint = string.Empty;
    private string _fixedExpenseSummary = string.Empty;
    private string _changePercentLabel = string.Empty;
    private string _currency = "PLN";
    /// <summary>
    /// Tone values are plain keys such as "neutral", "success" or "danger", produced by `UiTone` or
    /// `ToneFromType` and read by the view.
    /// </summary>
    private string _balanceTotalTone = "neutral";
    private string _netWorthTone = "neutral";
    private string _changePercentTone = "neutral";
    private IReadOnlyList<NetWorthChangeRowVm> _netWorthChangeRows = Array.Empty<NetWorthChangeRowVm>();
    private string _netWorthChangeTotalText = string.Empty;
    private string _netWorthChangeTotalTone = "neutral";
    private string _investmentsValue = "—";
    private string _investmentsHint = string.Empty;
    private string _assetsValue = "—";
    private string _assetsHint = string.Empty;
    private string _monthNet = "—";
    private string _monthNetTone = "neutral";
    private string _monthBalanceMessage = string.Empty;
    private IList<double> _historyValues = new List<double>();
    private IList<string> _historyLabels = new List<string>();
    private IList<string> _cashflowLabels = new List<string>();
    private IList<double> _cashflowIncome = new List<double>();
    private IList<double> _cashflowExpense = new List<double>();
    private IList<DonutSegment> _structureSegments = new List<DonutSegment>();
    /// <summary>
    /// Both cashflow series are cached here so toggling the chart period only re-slices data and
    /// never calls the service again.
    /// </summary>
    private IReadOnlyList<DashboardCashflowPoint> _cashflowSixMonths = Array.Empty<DashboardCashflowPoint>();
    private IReadOnlyList<DashboardCashflowPoint> _cashflowTwelveMonths = Array.Empty<DashboardCashflowPoint>();

    /// <summary>
    /// These collections keep the same instance for the view model's lifetime; loads clear and
    /// refill them so bindings to the instance see every change.
    /// </summary>
    public ObservableCollection<DashboardTransactionRow> RecentTransactions { get; } = new();
    public ObservableCollection<DashboardPaymentRow> UpcomingPayments { get; } = new();

    public DashboardViewModel(IDashboardService dashboardService, IBackupReminderService backupReminderService)
    {
        _dashboardService = dashboardService;
        _backupReminderService = backupReminderService;
        // The predicates read `IsBusy`, `HasFinance` and `ShowBackupReminder`, which are not
        // observed automatically. Their setters must call `NotifyCanExecuteChanged`, or buttons
        // keep a stale enabled state.
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        // The toggle commands only flip the mode flag; the flag's setter rebuilds the chart
        // series.
        ShowCashflowSixMonthsCommand = new RelayCommand(() => CashflowSixMonthsMode = true, () => !IsBusy && HasFinance);
        ShowCashflowTwelveMonthsCommand = new RelayCommand(() => CashflowSixMonthsMode = false, () => !IsBusy && HasFinance);
        DisableBackupReminderCommand = new AsyncRelayCommand(DisableBackupReminderAsync, () => !IsBusy && ShowBackupReminder);
    }

    public IAsyncRelayCommand RefreshCommand { get; }
    public IRelayCommand ShowCashflowSixMonthsCommand { get; }
    public IRelayCommand ShowCashflowTwelveMonthsCommand { get; }
    public IAsyncRelayCommand DisableBackupReminderCommand { get; }

    public string Title
    {
        get => _title;
        private set => SetProperty(ref _title, value);
    }

    public string Subtitle
    {
        get => _subtitle;
        private set => SetProperty(ref _subtitle, value);
    }

    public string HeaderSubtitle
    {
        get => _headerSubtitle;
        private set => SetProperty(ref _headerSubtitle, value);
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string LastUpdatedLabel
    {
        get => _lastUpdatedLabel;
        private set => SetProperty(ref _lastUpdatedLabel, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // `SetProperty` returns true only when the value actually changed, so the commands are
            // re-queried only on real transitions.
            if (SetProperty(ref _isBusy, value))
            {
                NotifyCommands();
            }
        }
    }

    public bool HasFinance
    {
        get => _hasFinance;
        private set
        {
            // `HasFinance` gates both cashflow toggles, so they are re-queried here as well as on
            // busy changes.
            if (SetProperty(ref _hasFinance, value))
            {
                NotifyCommands();
            }
        }
    }

    public bool HasPlaner
    {
        get => _hasPlaner;
        private set => SetProperty(ref _hasPlaner, value);
    }

    public string TodayDateLabel
    {
        get => _todayDateLabel;
        private set => SetProperty(ref _todayDateLabel, value);
    }

    public string TodayTasksLabel
    {
        get => _todayTasksLabel;
        private set => SetProperty(ref _todayTasksLabel, value);
    }

    public bool HasMainContent
    {
        get => _hasMainContent;
        private set => SetProperty(ref _hasMainContent, value);
    }

    public bool ShowEmptyModules
    {
        get => _showEmptyModules;
        private set => SetProperty(ref _showEmptyModules, value);
    }

    public bool ShowGettingStarted
    {
        get => _showGettingStarted;
        private set => SetProperty(ref _showGettingStarted, value);
    }

    public bool HasLoadError
    {
        get => _hasLoadError;
        private set => SetProperty(ref _hasLoadError, value);
    }

    public string LoadError
    {
        get => _loadError;
        private set => SetProperty(ref _loadError, value);
    }

    public bool HasHistory
    {
        get => _hasHistory;
        private set => SetProperty(ref _hasHistory, value);
    }

    public bool HasStructure
    {
        get => _hasStructure;
        private set => SetProperty(ref _hasStructure, value);
    }

    public bool HasRecentTransactions
    {
        get => _hasRecentTransactions;
        private set => SetProperty(ref _hasRecentTransactions, value);
    }

    public bool HasUpcomingPayments
    {
        get => _hasUpcomingPayments;
        private set => SetProperty(ref _hasUpcomingPayments, value);
    }

    public bool CashflowSixMonthsMode
    {
        get => _cashflowSixMonthsMode;
        private set
        {
            if (SetProperty(ref _cashflowSixMonthsMode, value))
            {
                // Rebuilds the visible series from the cache, then raises the computed
                // twelve-month flag, which has no backing field and would otherwise never notify.
                ApplyCashflowSeries();
                OnPropertyChanged(nameof(CashflowTwelveMonthsMode));
            }
        }
    }

    public bool CashflowTwelveMonthsMode => !CashflowSixMonthsMode;

    public bool ShowBackupReminder
    {
        get => _showBackupReminder;
        private set
        {
            if (SetProperty(ref _showBackupReminder, value))
            {
                // Only the disable command depends on this flag, so only it is re-queried here.
                DisableBackupReminderCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string BackupReminderMessage
    {
        get => _backupReminderMessage;
        private set => SetProperty(ref _backupReminderMessage, value);
    }

    public string BalanceTotal
    {
        get => _balanceTotal;
        private set => SetProperty(ref _balanceTotal, value);
    }

    public string BalanceTotalTone
    {
        get => _balanceTotalTone;
        private set => SetProperty(ref _balanceTotalTone, value);
    }

    public string Income
    {
        get => _income;
        private set => SetProperty(ref _income, value);
    }

    public string Expense
    {
        get => _expense;
        private set => SetProperty(ref _expense, value);
    }

    public string NetWorth
    {
        get => _netWorth;
        private set => SetProperty(ref _netWorth, value);
    }

    public string NetWorthTone
    {
        get => _netWorthTone;
        private set => SetProperty(ref _netWorthTone, value);
    }

    public string ChangePercentLabel
    {
        get => _changePercentLabel;
        private set => SetProperty(ref _changePercentLabel, value);
    }

    public string ChangePercentTone
    {
        get => _changePercentTone;
        private set => SetProperty(ref _changePercentTone, value);
    }

    public bool HasNetWorthChangeBreakdown
    {
        get => _hasNetWorthChangeBreakdown;
        private set => SetProperty(ref _hasNetWorthChangeBreakdown, value);
    }

    public IReadOnlyList<NetWorthChangeRowVm> NetWorthChangeRows
    {
        get => _netWorthChangeRows;
        private set => SetProperty(ref _netWorthChangeRows, value);
    }

    public string NetWorthChangeTotalText
    {
        get => _netWorthChangeTotalText;
        private set => SetProperty(ref _netWorthChangeTotalText, value);
    }

    public string NetWorthChangeTotalTone
    {
        get => _netWorthChangeTotalTone;
        private set => SetProperty(ref _netWorthChangeTotalTone, value);
    }

    public string InvestmentsValue
    {
        get => _investmentsValue;
        private set => SetProperty(ref _investmentsValue, value);
    }

    public string InvestmentsHint
    {
        get => _investmentsHint;
        private set => SetProperty(ref _investmentsHint, value);
    }

    public string AssetsValue
    {
        get => _assetsValue;
        private set => SetProperty(ref _assetsValue, value);
    }

    public string AssetsHint
    {
        get => _assetsHint;
        private set => SetProperty(ref _assetsHint, value);
    }

    public string MonthNet
    {
        get => _monthNet;
        private set => SetProperty(ref _monthNet, value);
    }

    public string MonthNetTone
    {
        get => _monthNetTone;
        private set => SetProperty(ref _monthNetTone, value);
    }

    public string MonthBalanceMessage
    {
        get => _monthBalanceMessage;
        private set => SetProperty(ref _monthBalanceMessage, value);
    }

    public double IncomeBarRatio
    {
        get => _incomeBarRatio;
        private set => SetProperty(ref _incomeBarRatio, value);
    }

    public double ExpenseBarRatio
    {
        get => _expenseBarRatio;
        private set => SetProperty(ref _expenseBarRatio, value);
    }

    public string FixedExpense
    {
        get => _fixedExpense;
        private set => SetProperty(ref _fixedExpense, value);
    }

    public string AccountsHint
    {
        get => _accountsHint;
        private set => SetProperty(ref _accountsHint, value);
    }

    public string ExpenseHint
    {
        get => _expenseHint;
        private set => SetProperty(ref _expenseHint, value);
    }

    public string FixedExpenseSummary
    {
        get => _fixedExpenseSummary;
        private set => SetProperty(ref _fixedExpenseSummary, value);
    }

    public string Currency
    {
        get => _currency;
        private set => SetProperty(ref _currency, value);
    }

    public IList<double> HistoryValues
    {
        get => _historyValues;
        private set => SetProperty(ref _historyValues, value);
    }

    public IList<string> HistoryLabels
    {
        get => _historyLabels;
        private set => SetProperty(ref _historyLabels, value);
    }

    public IList<string> CashflowLabels
    {
        get => _cashflowLabels;
        private set => SetProperty(ref _cashflowLabels, value);
    }

    public IList<double> CashflowIncome
    {
        get => _cashflowIncome;
        private set => SetProperty(ref _cashflowIncome, value);
    }

    public IList<double> CashflowExpense
    {
        get => _cashflowExpense;
        private set => SetProperty(ref _cashflowExpense, value);
    }

    public IList<DonutSegment> StructureSegments
    {
        get => _structureSegments;
        private set => SetProperty(ref _structureSegments, value);
    }

    /// <summary>
    /// Setting `IsBusy` first disables every command, including Refresh, for the whole load; the
    /// finally block re-enables them even after a failure or the early return.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        Status = "Ładowanie pulpitu...";
        try
        {
            var snapshot = await _dashboardService.BuildAsync();
            // Reminder errors are swallowed inside `ApplyBackupReminderAsync`, so a reminder
            // failure cannot send the dashboard load into the catch block.
            await ApplyBackupReminderAsync();
            Title = "Pulpit";
            Subtitle = snapshot.MonthLabel;
            HeaderSubtitle = string.IsNullOrWhiteSpace(snapshot.MonthLabel)
                ? "Bieżący obraz finansów"
                : $"{snapshot.MonthLabel} · bieżący obraz finansów";
            // The finance module counts as present when the snapshot says so or when finance data
            // actually arrived.
            HasFinance = snapshot.HasFinance || snapshot.Finance is not null;
            HasPlaner = snapshot.HasPlaner;
            TodayDateLabel = snapshot.TodayDateLabel;
            TodayTasksLabel = $"Liczba spraw na dzisiaj: {snapshot.TodayOpenTaskCount}";
            // The main area is shown when any one of finance, investments or assets is available.
            HasMainContent = HasFinance || snapshot.HasInvest || snapshot.HasAssets;
            ShowEmptyModules = false;
            // `Currency` must be assigned before `ApplyOverview`, which formats net worth and
            // change rows with this property rather than with a parameter.
            Currency = snapshot.Currency;
            HasLoadError = false;
            LoadError = string.Empty;

            ApplyOverview(snapshot.Overview);

            // No finance data: zero figures are shown instead. The "getting started" hint appears
            // when the finance module is on but empty, and the empty-modules notice appears when
            // nothing else is available. The finally block still runs after this return.
            if (snapshot.Finance is null)
            {
                ApplyStarterFinance(snapshot.Currency, snapshot.Accounts.Count);
                LastUpdatedLabel = "Zaktualizowano przed chwilą";
                ShowGettingStarted = HasFinance;
                ShowEmptyModules = !HasMainContent;
                Status = HasMainContent ? "Zaktualizowano" : "Brak aktywnych modułów do wyświetlenia na pulpicie.";
                return;
            }

            BalanceTotal = FormatMoney(snapshot.Finance.BalanceTotal, snapshot.Currency);
            BalanceTotalTone = UiTone.FromSigned(snapshot.Finance.BalanceTotal);
            Income = FormatMoney(snapshot.Finance.Income, snapshot.Currency);
            Expense = FormatMoney(snapshot.Finance.Expense, snapshot.Currency);
            MonthNet = FormatSignedNet(snapshot.Finance.Net, snapshot.Currency);
            MonthNetTone = UiTone.FromSigned(snapshot.Finance.Net);
            // Picks the message from the sign of the month's net: negative, positive, or exactly
            // zero.
            MonthBalanceMessage = snapshot.Finance.Net switch
            {
                < 0m => "Wydatki są obecnie wyższe od przychodów",
                > 0m => "Przychody przewyższają wydatki",
                _ => "Przychody i wydatki są zrównoważone"
            };
            FixedExpense = FormatMoney(snapshot.Finance.FixedExpense, snapshot.Currency);
            AccountsHint = FormatActiveAccounts(snapshot.Accounts.Count);
            var monthExpense = snapshot.Finance.Expense;
            // The fixed-cost share is computed only when both values are positive, which avoids
            // dividing by zero. For example, fixed 1234 of expense 5000 gives 24.68, shown as
            // "24,7% …" with the Polish decimal comma and one decimal place.
            if (monthExpense > 0m && snapshot.Finance.FixedExpense > 0m)
            {
                var sharePercent = snapshot.Finance.FixedExpense / monthExpense * 100m;
                ExpenseHint = $"{sharePercent.ToString("0.#", Pl)}% wydatków w tym miesiącu";
            }
            else
            {
                // With fixed costs but no month expense, a share cannot be computed, so a plain
                // label is shown instead.
                ExpenseHint = snapshot.Finance.FixedExpense > 0m ? "Stałe koszty w tym miesiącu" : string.Empty;
            }

            FixedExpenseSummary = snapshot.Finance.FixedExpense > 0m
                ? "Stałe koszty: " + FixedExpense
                : "Brak zidentyfikowanych stałych kosztów";

            // Both bars are scaled to the larger value so the longer one fills the full width.
            // Income 8000 and expense 6000 give ratios 1.0 and 0.75; when both are zero, each
            // ratio is 0 and no division happens.
            var maxBar = Math.Max(snapshot.Finance.Income, snapshot.Finance.Expense);
            IncomeBarRatio = maxBar > 0m ? (double)(snapshot.Finance.Income / maxBar) : 0;
            ExpenseBarRatio = maxBar > 0m ? (double)(snapshot.Finance.Expense / maxBar) : 0;

            // Both periods are cached first, then the one matching the current mode is pushed to
            // the chart lists.
            _cashflowSixMonths = snapshot.Overview.CashflowMonths;
            _cashflowTwelveMonths = snapshot.Overview.CashflowYear;
            ApplyCashflowSeries();

            RecentTransactions.Clear();
            foreach (var transaction in snapshot.RecentTransactions)
            {
                // The sign comes from the transaction type, not from the amount: an expense of 250
                // or of −250 both show as "−250,00 …", and transfers show no sign. The description
                // column falls back from category to payee, then description, then "—".
                RecentTransactions.Add(new DashboardTransactionRow(
                    FormatDisplayDate(transaction.TransactionDate),
                    TypeLabel(transaction.Type),
                    FormatSigned(transaction.Type, transaction.Amount, transaction.Currency),
                    transaction.AccountName ?? "—",
                    transaction.CategoryName ?? transaction.Payee ?? transaction.Description ?? "—",
                    ToneFromType(transaction.Type),
                    TypeGlyph(transaction.Type)));
            }

            UpcomingPayments.Clear();
            foreach (var payment in snapshot.UpcomingPayments)
            {
                // Two tones are passed here: one for the due-date badge, from `UiTone`, and one
                // for the payment kind, from the same type mapping used for transactions.
                UpcomingPayments.Add(new DashboardPaymentRow(
                    FormatDisplayDate(payment.PaymentDate),
                    payment.CategoryName,
                    FormatMoney(payment.Amount, payment.Currency),
                    BadgeLabel(payment.Badge, payment.DaysUntil),
                    UiTone.FromPaymentBadge(payment.Badge),
                    ToneFromType(payment.Kind)));
            }

            // The flags are derived from the refilled collections, so an empty list in the
            // snapshot hides its section.
            HasRecentTransactions = RecentTransactions.Count > 0;
            HasUpcomingPayments = UpcomingPayments.Count > 0;
            // The "getting started" hint appears only when there are no accounts and no recent
            // transactions.
            ShowGettingStarted = snapshot.Accounts.Count == 0 && !HasRecentTransactions;
            LastUpdatedLabel = "Zaktualizowano przed chwilą";
            Status = $"Zaktualizowano · {snapshot.Accounts.Count} kont";
        }
        catch (Exception ex)
        {
            HasFinance = true;
            HasPlaner = false;
            TodayDateLabel = string.Empty;
            TodayTasksLabel = string.Empty;
            HasMainContent = true;
            ShowEmptyModules = false;
            ShowGettingStarted = true;
            // An empty overview resets net worth to zero and clears the change breakdown, history
            // and structure. Investments and assets are left as "—", so `ApplyStarterFinance` then
            // replaces them with zero amounts.
            ApplyOverview(new DashboardOverview(
                0m,
                null,
                new DashboardHistorySeries(Array.Empty<string>(), Array.Empty<decimal>()),
                Array.Empty<DashboardStructureSegment>(),
                Array.Empty<DashboardCashflowPoint>(),
                Array.Empty<DashboardCashflowPoint>(),
                Array.Empty<DashboardComponentChange>()));
            ApplyStarterFinance("PLN", 0);
            HasLoadError = true;
            LoadError = ex.Message;
            Status = "Nie udało się wczytać części pulpitu: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Any failure hides the reminder and clears its text rather than propagating, keeping the
    /// reminder independent of the dashboard data.
    /// </summary>
    private async Task ApplyBackupReminderAsync()
    {
        try
        {
            var status = await _backupReminderService.GetStatusAsync();
            ShowBackupReminder = status.ShouldShowReminder;
            BackupReminderMessage = status.ShouldShowReminder ? status.Message : string.Empty;
        }
        catch
        {
            ShowBackupReminder = false;
            BackupReminderMessage = string.Empty;
        }
    }

    /// <summary>
    /// Runs through `DisableBackupReminderCommand`, which is allowed only while idle and while the
    /// reminder is visible. If the service call fails, the reminder stays visible and only `Status`
    /// reports the error.
    /// </summary>
    private async Task DisableBackupReminderAsync()
    {
        try
        {
            await _backupReminderService.SetReminderEnabledAsync(false);
            ShowBackupReminder = false;
            BackupReminderMessage = string.Empty;
            Status = "Przypomnienia o kopii zapasowej zostały wyłączone.";
        }
        catch (Exception ex)
        {
            Status = "Nie udało się wyłączyć przypomnień: " + ex.Message;
        }
    }

    /// <summary>
    /// A single call re-queries all four commands, because busy and finance changes affect several
    /// predicates at once.
    /// </summary>
    private void NotifyCommands()
    {
        RefreshCommand.NotifyCanExecuteChanged();
        ShowCashflowSixMonthsCommand.NotifyCanExecuteChanged();
        ShowCashflowTwelveMonthsCommand.NotifyCanExecuteChanged();
        DisableBackupReminderCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Formats every amount with the current `Currency` property, so callers set it beforehand.
    /// Every property in this method is overwritten on each call, so nothing from an earlier
    /// overview survives.
    /// </summary>
    private void ApplyOverview(DashboardOverview overview)
    {
        NetWorth = FormatMoney(overview.NetWorth, Currency);
        NetWorthTone = UiTone.FromSigned(overview.NetWorth);

        if (overview.ChangePercent is null)
        {
            ChangePercentLabel = string.Empty;
            ChangePercentTone = "neutral";
        }
        else
        {
            var changePct = overview.ChangePercent.Value;
            // Only positive changes get an explicit "+", while negative values carry their own
            // sign from formatting. For example, 3.456 becomes "↗ +3,46% w ciągu 6 miesięcy", and
            // zero gets no arrow and no sign.
            var arrow = changePct > 0m ? "↗ " : changePct < 0m ? "↘ " : string.Empty;
            var sign = changePct > 0m ? "+" : string.Empty;
            ChangePercentLabel = $"{arrow}{sign}{changePct.ToString("0.##", Pl)}% w ciągu 6 miesięcy";
            ChangePercentTone = UiTone.FromSigned(changePct);
        }

        var changeRows = overview.ChangeBreakdown
            .Select(item =>
            {
                // The percent text is empty when a component has no percent. The fourth argument
                // flags that case, so the view can hide the percent column per row.
                var pctText = item.Percent is { } pct
                    ? (pct > 0m ? "+" : string.Empty) + pct.ToString("0.##", Pl) + "%"
                    : string.Empty;
                return new NetWorthChangeRowVm(
                    item.Label,
                    FormatSignedNet(item.Absolute, Currency),
                    pctText,
                    pctText.Length > 0,
                    UiTone.FromSigned(item.Absolute));
            })
            .ToList();
        NetWorthChangeRows = changeRows;
        HasNetWorthChangeBreakdown = changeRows.Count > 0;

        // The total is the sum of the rows' absolute changes. An empty breakdown sums to 0, which
        // `FormatSignedNet` renders without a sign.
        var totalChange = overview.ChangeBreakdown.Sum(item => item.Absolute);
        NetWorthChangeTotalText = FormatSignedNet(totalChange, Currency);
        NetWorthChangeTotalTone = UiTone.FromSigned(totalChange);

        HistoryLabels = overview.History.Labels.ToList();
        // The history values are converted from decimal to double for the chart control, and
        // `HasHistory` depends only on whether any values exist.
        HistoryValues = overview.History.Values.Select(value => (double)value).ToList();
        HasHistory = HistoryValues.Count > 0;

        StructureSegments = overview.Structure
            .Select(segment => new DonutSegment(segment.Key, segment.Label, (double)segment.Value, (double)segment.Share))
            .ToList();
        // A donut is shown only if some segment exceeds 0.0001, so a structure made entirely of
        // zero segments is hidden.
        HasStructure = StructureSegments.Any(segment => segment.Value > 0.0001);

        // Segments are looked up by key, ignoring case. A missing key leaves "—", which
        // `ApplyStarterFinance` treats as unset. The share is printed with one decimal, for
        // example 12.34 becomes "12,3%".
        var investments = overview.Structure.FirstOrDefault(segment =>
            string.Equals(segment.Key, "investments", StringComparison.OrdinalIgnoreCase));
        InvestmentsValue = investments is null ? "—" : FormatMoney(investments.Value, Currency);
        InvestmentsHint = investments is null || investments.Value <= 0m
            ? "Brak aktywnych inwestycji"
            : $"{investments.Share.ToString("0.#", Pl)}% majątku netto";

        var realEstate = overview.Structure.FirstOrDefault(segment =>
            string.Equals(segment.Key, "real_estate", StringComparison.OrdinalIgnoreCase));
        AssetsValue = realEstate is null ? "—" : FormatMoney(realEstate.Value, Currency);
        AssetsHint = realEstate is null || realEstate.Value <= 0m
            ? "Brak nieruchomości"
            : $"{realEstate.Share.ToString("0.#", Pl)}% majątku";
    }

    /// <summary>
    /// Fills the finance area with zero values in the given currency, falling back to "PLN" when
    /// the currency is blank. Investment, asset and net-worth values are replaced only while they
    /// still hold a placeholder, so figures already set by `ApplyOverview` are kept.
    /// </summary>
    private void ApplyStarterFinance(string currency, int accountCount)
    {
        Currency = string.IsNullOrWhiteSpace(currency) ? "PLN" : currency;
        // A chained assignment gives all three properties the same zero string, and the balance
        // reuses it, for example "0,00 PLN".
        Income = Expense = FixedExpense = FormatMoney(0, Currency);
        BalanceTotal = Income;
        MonthNet = FormatSignedNet(0, Currency);
        MonthNetTone = BalanceTotalTone = "neutral";
        AccountsHint = FormatActiveAccounts(accountCount);
        ExpenseHint = string.Empty;
        FixedExpenseSummary = "Brak zidentyfikowanych stałych kosztów";
        MonthBalanceMessage = "Dodaj konto i pierwszą transakcję, aby zobaczyć przepływy.";
        IncomeBarRatio = ExpenseBarRatio = 0;
        // Zero series still carry month labels, so the cashflow chart keeps its axis even with no
        // data.
        _cashflowSixMonths = BuildZeroCashflow(6);
        _cashflowTwelveMonths = BuildZeroCashflow(12);
        ApplyCashflowSeries();
        RecentTransactions.Clear();
        UpcomingPayments.Clear();
        HasRecentTransactions = false;
        HasUpcomingPayments = false;

        if (string.IsNullOrWhiteSpace(InvestmentsValue) || InvestmentsValue == "—")
        {
            InvestmentsValue = FormatMoney(0, Currency);
            InvestmentsHint = "Brak aktywnych inwestycji";
        }

        if (string.IsNullOrWhiteSpace(AssetsValue) || AssetsValue == "—")
        {
            AssetsValue = FormatMoney(0, Currency);
            AssetsHint = "Brak nieruchomości";
        }

        if (string.IsNullOrWhiteSpace(NetWorth) || NetWorth == "—")
        {
            NetWorth = FormatMoney(0, Currency);
            NetWorthTone = "neutral";
            HasNetWorthChangeBreakdown = false;
            NetWorthChangeRows = Array.Empty<NetWorthChangeRowVm>();
            NetWorthChangeTotalText = string.Empty;
            NetWorthChangeTotalTone = "neutral";
        }
    }

    /// <summary>
    /// Builds points from oldest to newest, ending at the current month. With `months` = 6, `i`
    /// runs from 5 down to 0, so in a run during March the labels cover October through March.
    /// Labels use "yyyy-MM" in the invariant culture.
    /// </summary>
    private static List<DashboardCashflowPoint> BuildZeroCashflow(int months)
    {
        var today = DateTime.Today;
        var list = new List<DashboardCashflowPoint>(months);
        for (var i = months - 1; i >= 0; i--)
        {
            var date = today.AddMonths(-i);
            list.Add(new DashboardCashflowPoint(
                date.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                0m,
                0m,
                0m));
        }

        return list;
    }

    /// <summary>
    /// New lists are created on every call, so `SetProperty` sees new references and raises change
    /// notifications even when the contents are equal.
    /// </summary>
    private void ApplyCashflowSeries()
    {
        var source = CashflowSixMonthsMode ? _cashflowSixMonths : _cashflowTwelveMonths;
        CashflowLabels = source.Select(point => point.Label).ToList();
        CashflowIncome = source.Select(point => (double)point.Income).ToList();
        CashflowExpense = source.Select(point => (double)point.Expense).ToList();
    }

    /// <summary>
    /// All numbers and dates are formatted in Polish culture. For example, 1234.5 with "N2" becomes
    /// "1 234,50", with a space as the group separator and a comma for decimals.
    /// </summary>
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    private static string FormatMoney(decimal amount, string currency)
        => $"{amount.ToString("N2", Pl)} {currency}";

    /// <summary>
    /// Prints an explicit "+" or a minus sign before the absolute value, and nothing for zero. For
    /// example, −120.5 becomes "−120,50 PLN".
    /// </summary>
    private static string FormatSignedNet(decimal amount, string currency)
    {
        var sign = amount > 0m ? "+" : amount < 0m ? "−" : string.Empty;
        return $"{sign}{Math.Abs(amount).ToString("N2", Pl)} {currency}";
    }

    /// <summary>
    /// The sign follows the type string, ignoring case, rather than the amount's own sign. Types
    /// other than income and expense get no sign.
    /// </summary>
    private static string FormatSigned(string type, decimal amount, string currency)
    {
        var sign = type.Equals("EXPENSE", StringComparison.OrdinalIgnoreCase)
            ? "−"
            : type.Equals("INCOME", StringComparison.OrdinalIgnoreCase) ? "+" : string.Empty;
        return $"{sign}{Math.Abs(amount).ToString("N2", Pl)} {currency}";
    }

    /// <summary>
    /// Prints the day without a leading zero, the abbreviated Polish month name, and a four-digit
    /// year.
    /// </summary>
    private static string FormatDisplayDate(DateOnly date)
        => date.ToString("d MMM yyyy", Pl);

    /// <summary>
    /// Picks the Polish plural form for the account count. Zero gives no text. Counts ending in
    /// 2–4, except those ending in 12–14, take "konta", so 22 gives "22 aktywne konta" while 12 and
    /// 5 give "aktywnych kont".
    /// </summary>
    private static string FormatActiveAccounts(int count)
        => count switch
        {
            0 => string.Empty,
            1 => "1 aktywne konto",
            _ when count % 10 is >= 2 and <= 4 && count % 100 is < 12 or > 14 => $"{count} aktywne konta",
            _ => $"{count} aktywnych kont"
        };

    /// <summary>
    /// Known types are matched ignoring case. Any other type string is shown unchanged.
    /// </summary>
    private static string TypeLabel(string type)
        => type switch
        {
            _ when type.Equals("INCOME", StringComparison.OrdinalIgnoreCase) => "Przychód",
            _ when type.Equals("EXPENSE", StringComparison.OrdinalIgnoreCase) => "Wydatek",
            _ when type.Equals("TRANSFER", StringComparison.OrdinalIgnoreCase) => "Transfer",
            _ => type
        };

    /// <summary>
    /// Returns a fixed glyph string for each known type and one shared glyph for all other types.
    /// </summary>
    private static string TypeGlyph(string type)
        => type switch
        {
            _ when type.Equals("INCOME", StringComparison.OrdinalIgnoreCase) => "\uE8C7",
            _ when type.Equals("EXPENSE", StringComparison.OrdinalIgnoreCase) => "\uE8C8",
            _ when type.Equals("TRANSFER", StringComparison.OrdinalIgnoreCase) => "\uE8AB",
            _ => "\uE8A5"
        };

    /// <summary>
    /// Used for both transaction types and payment kinds. Transfers and unknown values fall back to
    /// "neutral".
    /// </summary>
    private static string ToneFromType(string type)
        => type switch
        {
            _ when type.Equals("INCOME", StringComparison.OrdinalIgnoreCase) => "success",
            _ when type.Equals("EXPENSE", StringComparison.OrdinalIgnoreCase) => "danger",
            _ => "neutral"
        };

    /// <summary>
    /// Known badge strings are matched exactly, with case mattering, before the day count is
    /// considered. Otherwise 3 gives "Za 3 dni", 0 gives an empty label, and −4 gives "4 d. temu".
    /// </summary>
    private static string BadgeLabel(string badge, int daysUntil)
        => badge switch
        {
            "today" => "Dziś",
            "tomorrow" => "Jutro",
            "overdue" => "Zaległe",
            _ when daysUntil > 0 => $"Za {daysUntil} dni",
            _ when daysUntil == 0 => string.Empty,
            _ => $"{Math.Abs(daysUntil)} d. temu"
        };
}
