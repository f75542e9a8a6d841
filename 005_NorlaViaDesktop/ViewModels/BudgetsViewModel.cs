/*
 * Drives a monthly budget screen. It loads active subcategories and a month view from the budget
 * services, turns each grid row into a display record formatted with Polish culture, and splits
 * those records into income and expense lists while computing totals, balances and over-plan
 * hints. Month navigation runs LoadAsync unconditionally, and save, delete and copy-January run it
 * after their service call succeeds. IsBusy feeds the CanExecute of every async command, and
 * NotifyCommands re-queries them whenever busy, editor or selection state changes. The editor
 * window binds to the shared editor fields, and SaveAsync validates them before sending a
 * BudgetDraft with the amount reduced by the row's rule-derived part.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Finance;
using NorlaVia.Desktop.Ui;
using NorlaVia.Desktop.Views;

namespace NorlaVia.Desktop.ViewModels;

public sealed class BudgetsViewModel : ObservableObject
{
    /// <summary>
    /// Used for every money string, percentage and month name, and as the fallback culture when
    /// parsing the editor amount.
    /// </summary>
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");
    private readonly IBudgetService _budgetService;
    private readonly ICategoryService _categoryService;
    /// <summary>
    /// Owns the separate editor window. When it is open, CloseEditor closes the window and lets the
    /// onClosed callback registered in ShowBudgetEditor reset the editor state.
    /// </summary>
    private readonly EditorWindowSession _editorSession = new();
    private readonly TimeProvider _timeProvider;
    private double _executionProgressRatio;
    private string _status = string.Empty;
    private bool _isBusy;
    private bool _isEditorOpen;
    /// <summary>
    /// Overwritten with view.Currency at the start of each successful load, and appended by Money,
    /// so amounts formatted before the first load carry this initial value.
    /// </summary>
    private string _currency = "PLN";
    private string _summaryText = string.Empty;
    private string _monthLabel = "—";
    private string _incomePlanKpi = "—";
    private string _incomeActualKpi = "—";
    private string _expensePlanKpi = "—";
    private string _expenseActualKpi = "—";
    private string _remainingKpi = "—";
    private string _executionKpi = "—";
    private string _remainingKpiTone = "neutral";
    private string _executionKpiTone = "neutral";
    private string _plannedBalanceKpi = "—";
    private string _currentBalanceKpi = "—";
    private string _plannedBalanceTone = "neutral";
    private string _currentBalanceTone = "neutral";
    private string _overBudgetHint = string.Empty;
    private string _ytdText = string.Empty;
    private string _ytdPlanText = string.Empty;
    private string _ytdActualText = string.Empty;
    private string _executionDetailText = string.Empty;
    private string _remainingHint = "w pozostałych kategoriach";
    private string? _editorError;
    private string? _categoryFieldError;
    private string? _amountFieldError;
    private string? _paymentDateFieldError;
    private string? _focusField;
    private int _year;
    private int _month;
    /// <summary>
    /// Changed only by OpenCreateAsync and OpenEditAsync. IsNewBudgetItem reads it without raising
    /// notifications, so NotifyEditorChrome must follow every change.
    /// </summary>
    private bool _isNewBudgetItem = true;
    private BudgetRow? _selectedItem;
    /// <summary>
    /// Null when the editor creates an item, and taken from the source row's BudgetId when it edits
    /// one. It is passed unchanged into the BudgetDraft.
    /// </summary>
    private long? _editingBudgetId;
    private string _amountText = string.Empty;
    private CategoryLookup? _selectedCategory;
    private DateTime? _paymentDate;

    public BudgetsViewModel(IBudgetService budgetService, ICategoryService categoryService, TimeProvider timeProvider)
    {
        _budgetService = budgetService;
        _categoryService = categoryService;
        _timeProvider = timeProvider;
        // The screen starts on the current local month of the injected time provider, so tests can
        // fix the start month by supplying their own provider.
        var now = timeProvider.GetLocalNow();
        _year = now.Year;
        _month = now.Month;

        // These predicates are re-evaluated only when NotifyCommands raises CanExecuteChanged. Any
        // change to IsBusy, IsEditorOpen or SelectedItem must therefore go through the setters
        // that call it.
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        PrevMonthCommand = new AsyncRelayCommand(PrevMonthAsync, () => !IsBusy);
        NextMonthCommand = new AsyncRelayCommand(NextMonthAsync, () => !IsBusy);
        NewCommand = new AsyncRelayCommand(OpenCreateAsync, () => !IsBusy);
        EditCommand = new AsyncRelayCommand(OpenEditAsync, () => !IsBusy && SelectedItem != null);
        ShowTransactionsCommand = new AsyncRelayCommand(ShowTransactionsAsync, () => !IsBusy && SelectedItem != null);
        DeleteCommand = new AsyncRelayCommand(DeleteAsync, () => !IsBusy && SelectedItem != null);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => !IsBusy && IsEditorOpen);
        // This command has no predicate, so it stays available while busy, and NotifyCommands does
        // not touch it.
        CancelEditCommand = new RelayCommand(CloseEditor);
        CopyJanuaryCommand = new AsyncRelayCommand(CopyJanuaryAsync, () => !IsBusy);
    }

    public IAsyncRelayCommand RefreshCommand { get; }

    public IAsyncRelayCommand PrevMonthCommand { get; }

    public IAsyncRelayCommand NextMonthCommand { get; }

    public IAsyncRelayCommand NewCommand { get; }

    public IAsyncRelayCommand EditCommand { get; }

    public IAsyncRelayCommand ShowTransactionsCommand { get; }

    public IAsyncRelayCommand DeleteCommand { get; }

    public IAsyncRelayCommand SaveCommand { get; }

    public IRelayCommand CancelEditCommand { get; }

    public IAsyncRelayCommand CopyJanuaryCommand { get; }

    /// <summary>
    /// Holds every row of the loaded month, and ToManualAmount searches it. Each row is also placed
    /// in exactly one of IncomeItems and ExpenseItems.
    /// </summary>
    public ObservableCollection<BudgetRow> Items { get; } = [];

    public ObservableCollection<BudgetRow> IncomeItems { get; } = [];

    public ObservableCollection<BudgetRow> ExpenseItems { get; } = [];

    public ObservableCollection<CategoryLookup> Categories { get; } = [];

    public ObservableCollection<int> Years { get; } = [];

    public ObservableCollection<int> Months { get; } = new(Enumerable.Range(1, 12));

    /// <summary>
    /// Supplied by the hosting view. While it is null, ShowTransactionsAsync returns without doing
    /// anything.
    /// </summary>
    public Func<BudgetRow, Task>? NavigateToItemTransactionsAsync { get; set; }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string SummaryText
    {
        get => _summaryText;
        private set => SetProperty(ref _summaryText, value);
    }

    public string MonthLabel
    {
        get => _monthLabel;
        private set => SetProperty(ref _monthLabel, value);
    }

    public string IncomePlanKpi
    {
        get => _incomePlanKpi;
        private set => SetProperty(ref _incomePlanKpi, value);
    }

    public string IncomeActualKpi
    {
        get => _incomeActualKpi;
        private set => SetProperty(ref _incomeActualKpi, value);
    }

    public string ExpensePlanKpi
    {
        get => _expensePlanKpi;
        private set => SetProperty(ref _expensePlanKpi, value);
    }

    public string ExpenseActualKpi
    {
        get => _expenseActualKpi;
        private set => SetProperty(ref _expenseActualKpi, value);
    }

    public string RemainingKpi
    {
        get => _remainingKpi;
        private set => SetProperty(ref _remainingKpi, value);
    }

    public string ExecutionKpi
    {
        get => _executionKpi;
        private set => SetProperty(ref _executionKpi, value);
    }

    public string RemainingKpiTone
    {
        get => _remainingKpiTone;
        private set => SetProperty(ref _remainingKpiTone, value);
    }

    public string ExecutionKpiTone
    {
        get => _executionKpiTone;
        private set => SetProperty(ref _executionKpiTone, value);
    }

    public string PlannedBalanceKpi
    {
        get => _plannedBalanceKpi;
        private set => SetProperty(ref _plannedBalanceKpi, value);
    }

    public string CurrentBalanceKpi
    {
        get => _currentBalanceKpi;
        private set => SetProperty(ref _currentBalanceKpi, value);
    }

    public string PlannedBalanceTone
    {
        get => _plannedBalanceTone;
        private set => SetProperty(ref _plannedBalanceTone, value);
    }

    public string CurrentBalanceTone
    {
        get => _currentBalanceTone;
        private set => SetProperty(ref _currentBalanceTone, value);
    }

    public string OverBudgetHint
    {
        get => _overBudgetHint;
        private set => SetProperty(ref _overBudgetHint, value);
    }

    /// <summary>
    /// This is computed from the collection, and collection changes do not raise a change for it.
    /// LoadAsync therefore raises it explicitly after filling the lists.
    /// </summary>
    public bool HasExpenseItems => ExpenseItems.Count > 0;

    public bool HasIncomeItems => IncomeItems.Count > 0;

    public string YtdText
    {
        get => _ytdText;
        private set => SetProperty(ref _ytdText, value);
    }

    public string YtdPlanText
    {
        get => _ytdPlanText;
        private set => SetProperty(ref _ytdPlanText, value);
    }

    public string YtdActualText
    {
        get => _ytdActualText;
        private set => SetProperty(ref _ytdActualText, value);
    }

    public string ExecutionDetailText
    {
        get => _executionDetailText;
        private set => SetProperty(ref _executionDetailText, value);
    }

    public string RemainingHint
    {
        get => _remainingHint;
        private set => SetProperty(ref _remainingHint, value);
    }

    public double ExecutionProgressRatio
    {
        get => _executionProgressRatio;
        private set => SetProperty(ref _executionProgressRatio, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // SetProperty returns false when the value is unchanged, so the commands are
            // re-queried only on a real transition.
            if (SetProperty(ref _isBusy, value))
                NotifyCommands();
        }
    }

    public bool IsEditorOpen
    {
        get => _isEditorOpen;
        private set
        {
            if (SetProperty(ref _isEditorOpen, value))
                NotifyCommands();
        }
    }

    public bool IsNewBudgetItem => _isNewBudgetItem;

    /// <summary>
    /// This and the other editor labels depend on _isNewBudgetItem and have no backing field. They
    /// refresh only through NotifyEditorChrome.
    /// </summary>
    public string EditorWindowTitle => IsNewBudgetItem ? "Nowa pozycja budżetu" : "Edytuj pozycję budżetu";

    public string EditorSubtitle
    {
        get
        {
            var monthName = Pl.DateTimeFormat.GetMonthName(Month);
            return IsNewBudgetItem
                ? $"Zaplanuj kwotę w budżecie na {monthName} {Year}."
                : $"Zaktualizuj kwotę w budżecie na {monthName} {Year}.";
        }
    }

    public string SaveButtonText => IsNewBudgetItem ? "Zapisz pozycję" : "Zapisz zmiany";

    /// <summary>
    /// Falls back to "PLN" when no category is selected or the category has a blank currency. This
    /// value is sent as the draft currency on save.
    /// </summary>
    public string BudgetCurrency => string.IsNullOrWhiteSpace(SelectedCategory?.Currency) ? "PLN" : SelectedCategory.Currency;

    public string ItemKindLabel => SelectedCategory is null ? "—" : FinanceLabels.CategoryKind(SelectedCategory.Kind);

    /// <summary>
    /// Only a kind equal to "INCOME" (case-insensitive) gives "success". A missing category or any
    /// other kind, including expense kinds, gives "danger".
    /// </summary>
    public string ItemKindTone => SelectedCategory is null || !string.Equals(
        SelectedCategory.Kind, "INCOME", StringComparison.OrdinalIgnoreCase)
        ? "danger"
        : "success";

    public string ItemKindHelpText
    {
        get
        {
            if (SelectedCategory is null)
                return "Wybierz kategorię pozycji.";

            return string.Equals(SelectedCategory.Kind, "INCOME", StringComparison.OrdinalIgnoreCase)
                ? "Kategoria przychodów"
                : "Kategoria wydatków";
        }
    }

    /// <summary>
    /// With no category selected, the sign, tone and glyph below default to the same values as an
    /// expense category.
    /// </summary>
    public string AmountSign
    {
        get
        {
            if (SelectedCategory is null)
                return "−";
            return string.Equals(SelectedCategory.Kind, "INCOME", StringComparison.OrdinalIgnoreCase)
                ? "+"
                : "−";
        }
    }

    public string ItemKindGlyph
    {
        get
        {
            if (SelectedCategory is null)
                return "\uE74A";
            return string.Equals(SelectedCategory.Kind, "INCOME", StringComparison.OrdinalIgnoreCase)
                ? "\uE74B"
                : "\uE74A";
        }
    }

    public string? EditorError
    {
        get => _editorError;
        private set => SetProperty(ref _editorError, value);
    }

    public string? CategoryFieldError
    {
        get => _categoryFieldError;
        private set
        {
            // Each field-error setter also raises its Has… flag, because those flags are computed
            // and would not otherwise refresh.
            if (SetProperty(ref _categoryFieldError, value))
                OnPropertyChanged(nameof(HasCategoryFieldError));
        }
    }

    public string? AmountFieldError
    {
        get => _amountFieldError;
        private set
        {
            if (SetProperty(ref _amountFieldError, value))
                OnPropertyChanged(nameof(HasAmountFieldError));
        }
    }

    public string? PaymentDateFieldError
    {
        get => _paymentDateFieldError;
        private set
        {
            if (SetProperty(ref _paymentDateFieldError, value))
                OnPropertyChanged(nameof(HasPaymentDateFieldError));
        }
    }

    public bool HasCategoryFieldError => !string.IsNullOrWhiteSpace(CategoryFieldError);

    public bool HasAmountFieldError => !string.IsNullOrWhiteSpace(AmountFieldError);

    public bool HasPaymentDateFieldError => !string.IsNullOrWhiteSpace(PaymentDateFieldError);

    public string? FocusField
    {
        get => _focusField;
        private set => SetProperty(ref _focusField, value);
    }

    /// <summary>
    /// Year and Month are public so a picker can set them, but their setters do not reload. Data
    /// changes only when LoadAsync runs, as PrevMonthAsync and NextMonthAsync do.
    /// </summary>
    public int Year
    {
        get => _year;
        set
        {
            if (SetProperty(ref _year, value))
                OnPropertyChanged(nameof(EditorSubtitle));
        }
    }

    public int Month
    {
        get => _month;
        set
        {
            if (SetProperty(ref _month, value))
                OnPropertyChanged(nameof(EditorSubtitle));
        }
    }

    public BudgetRow? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (SetProperty(ref _selectedItem, value))
                NotifyCommands();
        }
    }

    /// <summary>
    /// Choosing a category clears its validation error and refreshes every property derived from
    /// the category's kind and currency.
    /// </summary>
    public CategoryLookup? SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            if (SetProperty(ref _selectedCategory, value))
            {
                CategoryFieldError = null;
                OnPropertyChanged(nameof(ItemKindLabel));
                OnPropertyChanged(nameof(ItemKindTone));
                OnPropertyChanged(nameof(ItemKindHelpText));
                OnPropertyChanged(nameof(AmountSign));
                OnPropertyChanged(nameof(ItemKindGlyph));
                OnPropertyChanged(nameof(BudgetCurrency));
            }
        }
    }

    /// <summary>
    /// Any edit to the text clears the amount error. PaymentDate below clears its own error in the
    /// same way.
    /// </summary>
    public string AmountText
    {
        get => _amountText;
        set
        {
            if (SetProperty(ref _amountText, value))
                AmountFieldError = null;
        }
    }

    public DateTime? PaymentDate
    {
        get => _paymentDate;
        set
        {
            if (SetProperty(ref _paymentDate, value))
                PaymentDateFieldError = null;
        }
    }

    /// <summary>
    /// Steps run in order: year list, categories, month view, rows, totals, and then status. Any
    /// exception from the two service calls is shown in Status, and the finally block always
    /// releases IsBusy.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        Status = "Ładowanie budżetu...";
        try
        {
            EnsureYears();
            var categories = await _categoryService.ListAsync(cancellationToken: CancellationToken.None);
            Categories.Clear();
            // Only active categories that have a parent are offered in the editor, and " - " in
            // their names is replaced by an em dash for display.
            foreach (var c in categories.Where(c => c.ParentId.HasValue && c.IsActive))
                Categories.Add(new CategoryLookup(
                    c.Id,
                    c.Name.Replace(" - ", " — ", StringComparison.Ordinal),
                    c.Kind,
                    c.DefaultAccountCurrency));

            var view = await _budgetService.GetMonthViewAsync(Year, Month, CancellationToken.None);
            // Set before any Money call in this load, so every amount below is suffixed with the
            // view's currency.
            _currency = view.Currency;
            MonthLabel = $"{Pl.DateTimeFormat.GetMonthName(Month)} {Year}";
            Items.Clear();
            IncomeItems.Clear();
            ExpenseItems.Clear();
            foreach (var row in view.Grid)
            {
                var isExpense = IsExpenseKind(row.Kind);
                var rowTone = UiTone.FromBudgetProgress(isExpense, row.Planned, row.Actual);
                // With no positive plan, the ratio is 1 if anything was spent and 0 otherwise.
                // Otherwise it is actual over planned, capped at 1: planned 200 and actual 50 give
                // 0.25, while actual 250 gives 1.25, shown as 1.
                var progressRatio = row.Planned <= 0
                    ? (row.Actual > 0 ? 1d : 0d)
                    : Math.Min((double)(row.Actual / row.Planned), 1d);
                // Only expense rows with a negative remaining get a hint. For example, remaining
                // -50 gives the over-plan text with "50,00" and the currency. This text later
                // drives OverBudgetHint.
                var statusHint = isExpense && row.Remaining < 0
                    ? "Przekroczono o " + Money(Math.Abs(row.Remaining), Pl)
                    : string.Empty;
                // Expense rows take their tone from Remaining. Income rows take it from actual
                // minus planned, so earning above plan counts as positive.
                var remainingTone = isExpense
                    ? UiTone.FromSigned(row.Remaining)
                    : UiTone.FromSigned(row.Actual - row.Planned);
                var vm = new BudgetRow(
                    row,
                    row.CategoryName,
                    row.Kind,
                    Money(row.Manual, Pl),
                    Money(row.FromRules, Pl),
                    Money(row.Planned, Pl),
                    Money(row.Actual, Pl),
                    Money(row.Remaining, Pl),
                    progressRatio,
                    rowTone,
                    remainingTone,
                    isExpense,
                    statusHint,
                    CurrencyBreakdown(row.ActualByCurrency, Pl));
                Items.Add(vm);
                if (isExpense)
                    ExpenseItems.Add(vm);
                else
                    IncomeItems.Add(vm);
            }

            // The KPI remaining figure is computed from the view totals, not summed from the rows.
            var expensePlanned = view.Totals.ExpensePlanned;
            var expenseActual = view.Totals.ExpenseActual;
            var expenseRemaining = expensePlanned - expenseActual;
            // With no positive expense plan the ratio is 0. Planned 1000 and actual 850 give 0.85,
            // so "85%" with progress 0.85. Actual 1200 gives "120%", but the progress bar below is
            // capped at 1.
            var executionRatio = expensePlanned <= 0 ? 0m : expenseActual / expensePlanned;

            IncomePlanKpi = Money(view.Totals.IncomePlanned, Pl);
            IncomeActualKpi = Money(view.Totals.IncomeActual, Pl);
            ExpensePlanKpi = Money(expensePlanned, Pl);
            ExpenseActualKpi = Money(expenseActual, Pl);
            RemainingKpi = Money(expenseRemaining, Pl);
            RemainingKpiTone = UiTone.FromSigned(expenseRemaining);
            ExecutionKpi = (executionRatio * 100m).ToString("N0", Pl) + "%";
            ExecutionKpiTone = UiTone.FromBudgetProgress(true, expensePlanned, expenseActual);
            ExecutionProgressRatio = expensePlanned <= 0
                ? 0d
                : (double)Math.Min(executionRatio, 1m);
            ExecutionDetailText = ExpenseActualKpi + " z " + ExpensePlanKpi;
            RemainingHint = "w pozostałych kategoriach";

            // The planned balance compares the two plans. The current balance compares actual
            // income with actual spending over the same totals.
            var plannedBalance = view.Totals.IncomePlanned - expensePlanned;
            var currentBalance = view.Totals.IncomeActual - expenseActual;
            PlannedBalanceKpi = Money(plannedBalance, Pl);
            PlannedBalanceTone = UiTone.FromSigned(plannedBalance);
            CurrentBalanceKpi = Money(currentBalance, Pl);
            CurrentBalanceTone = UiTone.FromSigned(currentBalance);

            // Counts the expense rows flagged in the loop above, since only those have a non-empty
            // StatusHint.
            var overBudget = ExpenseItems
                .Where(item => !string.IsNullOrWhiteSpace(item.StatusHint))
                .Select(item => item.Category)
                .ToList();
            // There are three cases: no overspent rows gives an empty hint, one row gives the
            // singular sentence, and any larger count gives the plural sentence with the number.
            OverBudgetHint = overBudget.Count == 0
                ? string.Empty
                : overBudget.Count == 1
                    ? "1 kategoria przekroczyła plan."
                    : $"{overBudget.Count} kategorii przekroczyło plan.";

            YtdPlanText = Money(view.YearPlan.Planned, Pl);
            YtdActualText = Money(view.YearPlan.Actual, Pl);
            YtdText = "Plan YTD: " + YtdPlanText + " · Wykonanie YTD: " + YtdActualText;
            // When the view reports FxApproximate, the summary adds a note that some amounts were
            // converted into the view currency at a current rate.
            SummaryText = view.FxApproximate
                ? "Plan i wykonanie według kategorii (kwoty w " + view.Currency
                   + ", część po bieżącym kursie NBP)"
                : "Plan i wykonanie według kategorii";
            Status = $"Budżet {MonthLabel}: {view.Grid.Count} kategorii";
            OnPropertyChanged(nameof(HasExpenseItems));
            OnPropertyChanged(nameof(HasIncomeItems));
        }
        catch (Exception ex)
        {
            Status = "Błąd: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Formats with two decimals in the given culture and appends the loaded currency. For example,
    /// 1234.5 with pl-PL gives the digits grouped and a comma decimal, followed by the currency
    /// code.
    /// </summary>
    private string Money(decimal amount, CultureInfo culture)
        => amount.ToString("N2", culture) + " " + _currency;

    /// <summary>
    /// A null or empty list gives an empty string, which makes HasCurrencyBreakdown false.
    /// Otherwise each entry becomes "code amount", joined with " · ".
    /// </summary>
    private static string CurrencyBreakdown(IReadOnlyList<CurrencyAmount>? amounts, CultureInfo culture)
    {
        if (amounts is null || amounts.Count == 0)
            return string.Empty;
        return string.Join(" · ", amounts.Select(item => item.Currency + " " + item.Amount.ToString("N2", culture)));
    }

    /// <summary>
    /// January wraps to December of the previous year, and NextMonthAsync wraps December to January
    /// of the next. The month is then reloaded.
    /// </summary>
    private async Task PrevMonthAsync()
    {
        if (Month == 1)
        {
            Month = 12;
            Year--;
        }
        else
        {
            Month--;
        }

        await LoadAsync();
    }

    private async Task NextMonthAsync()
    {
        if (Month == 12)
        {
            Month = 1;
            Year++;
        }
        else
        {
            Month++;
        }

        await LoadAsync();
    }

    /// <summary>
    /// The first category is preselected. Focus goes to the amount when a category exists, and to
    /// the category picker when the list is empty.
    /// </summary>
    private Task OpenCreateAsync()
    {
        _isNewBudgetItem = true;
        _editingBudgetId = null;
        ClearFieldErrors();
        EditorError = null;

        SelectedCategory = Categories.FirstOrDefault();
        AmountText = string.Empty;
        PaymentDate = null;
        NotifyEditorChrome();
        ShowBudgetEditor();
        RequestFocus(SelectedCategory is null ? "Category" : "Amount");
        return Task.CompletedTask;
    }

    private Task OpenEditAsync()
    {
        if (SelectedItem is null)
            return Task.CompletedTask;

        var row = SelectedItem.Source;
        _isNewBudgetItem = false;
        _editingBudgetId = row.BudgetId;
        ClearFieldErrors();
        EditorError = null;

        // If the row's category is not in Categories, for example because it is inactive or
        // top-level, the picker starts empty and saving will require a choice.
        SelectedCategory = Categories.FirstOrDefault(c => c.Id == row.CategoryId);
        // The editor shows the row's planned figure, not its manual part. SaveAsync converts back
        // by subtracting the rule-derived amount in ToManualAmount.
        AmountText = FormatEditorAmount(row.Planned);
        // The stored date-only value becomes a midnight DateTime for the date picker. SaveAsync
        // keeps only its date part.
        PaymentDate = row.PaymentDate?.ToDateTime(TimeOnly.MinValue);
        NotifyEditorChrome();
        ShowBudgetEditor();
        RequestFocus("Amount");
        return Task.CompletedTask;
    }

    private async Task ShowTransactionsAsync()
    {
        if (SelectedItem is null || NavigateToItemTransactionsAsync is null)
            return;

        await NavigateToItemTransactionsAsync(SelectedItem);
    }

    /// <summary>
    /// Validation runs in this order: category, parse, then positivity. Each failure sets both the
    /// field error and the editor error and focuses the offending field.
    /// </summary>
    private async Task SaveAsync()
    {
        ClearFieldErrors();
        EditorError = null;
        if (SelectedCategory is null)
        {
            CategoryFieldError = "Wybierz kategorię.";
            EditorError = CategoryFieldError;
            RequestFocus("Category");
            return;
        }

        decimal planned;
        // Read as empty || (!invariant && !Polish): the text is rejected only when it is blank or
        // both parses fail. For example, "12,50" becomes "12.50" and parses invariantly as 12.50.
        if (string.IsNullOrWhiteSpace(AmountText)
            || !decimal.TryParse(AmountText.Replace(',', '.'), NumberStyles.Number,
                CultureInfo.InvariantCulture, out planned)
                && !decimal.TryParse(AmountText, NumberStyles.Number, Pl, out planned))
        {
            AmountFieldError = "Nieprawidłowa kwota.";
            EditorError = AmountFieldError;
            RequestFocus("Amount");
            return;
        }

        if (planned <= 0)
        {
            AmountFieldError = "Kwota musi być większa od zera.";
            EditorError = AmountFieldError;
            RequestFocus("Amount");
            return;
        }

        IsBusy = true;
        try
        {
            // A null id here means create, and a non-null id means update. The amount is the
            // manual part, and the date is reduced to a date-only value.
            var draft = new BudgetDraft(
                _editingBudgetId,
                Year,
                Month,
                SelectedCategory.Id,
                ToManualAmount(planned),
                PaymentDate is null ? null : DateOnly.FromDateTime(PaymentDate.Value),
                BudgetCurrency);

            await _budgetService.SaveAsync(draft, CancellationToken.None);
            // The editor closes only after the service call succeeds. On failure it stays open and
            // shows the exception message in EditorError.
            CloseEditor();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            EditorError = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task DeleteAsync()
    {
        // Only rows that carry a budget id can be deleted. Otherwise the command returns without
        // asking anything.
        if (SelectedItem?.Source.BudgetId is not { } id)
            return;

        var confirmed = ConfirmDialog.Delete(
            "Usunąć pozycję budżetu „" + SelectedItem.Category + "”?",
            "Budżet",
            null,
            null,
            null,
            null,
            null,
            null,
            "Portfel: ",
            true,
            null,
            false);
        // Deletion proceeds only when the user confirms the dialog.
        if (!confirmed) return;
        IsBusy = true;
        try
        {
            await _budgetService.DeleteAsync(id, CancellationToken.None);
            CloseEditor();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Status = "Błąd usuwania: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task CopyJanuaryAsync()
    {
        IsBusy = true;
        try
        {
            // Asks the service to copy the year's January entries to the other months. The
            // returned count is reported, and then the current month is reloaded.
            var copied = await _budgetService.CopyJanuaryToRestAsync(Year, CancellationToken.None);
            Status = $"Skopiowano styczeń na pozostałe miesiące ({copied} zapisów).";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Status = "Błąd kopiowania: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The window opens only when a WPF application is running. Without one, only IsEditorOpen and
    /// the notifications change.
    /// </summary>
    private void ShowBudgetEditor()
    {
        IsEditorOpen = true;
        NotifyEditorChrome();
        if (System.Windows.Application.Current is not null)
        {
            _editorSession.Show(
                this,
                () => new BudgetItemEditorView(),
                EditorWindowTitle,
                onClosed: () =>
                {
                    // Closing the window by any route resets the same state that CloseEditor
                    // resets when no window is open.
                    IsEditorOpen = false;
                    ClearFieldErrors();
                    EditorError = null;
                    NotifyCommands();
                },
                width: 560,
                height: 520,
                helpContextId: "budget.item-editor");
            _editorSession.SetTitle(EditorWindowTitle);
        }

        NotifyCommands();
    }

    private void NotifyEditorChrome()
    {
        OnPropertyChanged(nameof(IsNewBudgetItem));
        OnPropertyChanged(nameof(EditorWindowTitle));
        OnPropertyChanged(nameof(EditorSubtitle));
        OnPropertyChanged(nameof(SaveButtonText));
    }

    /// <summary>
    /// Subtracts the current row's rule-derived amount from the entered plan, using 0 when the
    /// category has no row this month. For example, with rules giving 200, an entry of 600 saves a
    /// manual amount of 400.
    /// </summary>
    private decimal ToManualAmount(decimal plannedAmount)
    {
        if (SelectedCategory is null)
            return plannedAmount;

        var row = Items.FirstOrDefault(item => item.Source.CategoryId == SelectedCategory.Id);
        var fromRules = row?.Source.FromRules ?? 0;
        return plannedAmount - fromRules;
    }

    /// <summary>
    /// Uses invariant culture with up to two decimals and no grouping, so 1234.50 shows as
    /// "1234.5". The first parse attempt in SaveAsync reads this form back.
    /// </summary>
    private static string FormatEditorAmount(decimal amount)
        => amount.ToString("0.##", CultureInfo.InvariantCulture);

    private void CloseEditor()
    {
        // Closing the session fires the onClosed callback, which resets the state. The early
        // return keeps that reset from running twice.
        if (_editorSession.IsOpen)
        {
            _editorSession.Close();
            return;
        }

        IsEditorOpen = false;
        ClearFieldErrors();
        EditorError = null;
        NotifyCommands();
    }

    private void ClearFieldErrors()
    {
        CategoryFieldError = null;
        AmountFieldError = null;
        PaymentDateFieldError = null;
        FocusField = null;
    }

    /// <summary>
    /// Requesting the field that already has focus briefly clears it and raises a change, so the
    /// view receives a fresh notification and can focus again.
    /// </summary>
    private void RequestFocus(string field)
    {
        if (string.Equals(_focusField, field, StringComparison.Ordinal))
        {
            _focusField = null;
            OnPropertyChanged(nameof(FocusField));
        }

        FocusField = field;
    }

    /// <summary>
    /// Fills the list once, on the first load. A current year Y gives Y-3 through Y+2, which is six
    /// entries.
    /// </summary>
    private void EnsureYears()
    {
        var year = _timeProvider.GetLocalNow().Year;
        if (Years.Count > 0)
            return;

        for (var y = year - 3; y <= year + 2; y++)
            Years.Add(y);
    }

    private void NotifyCommands()
    {
        RefreshCommand.NotifyCanExecuteChanged();
        PrevMonthCommand.NotifyCanExecuteChanged();
        NextMonthCommand.NotifyCanExecuteChanged();
        NewCommand.NotifyCanExecuteChanged();
        EditCommand.NotifyCanExecuteChanged();
        ShowTransactionsCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        CopyJanuaryCommand.NotifyCanExecuteChanged();
    }

    public sealed record CategoryLookup(int Id, string Name, string Kind, string? Currency = null);

    /// <summary>
    /// Any kind containing one of these markers, in any case, is an expense. Every other kind is
    /// treated as income when rows are split.
    /// </summary>
    private static bool IsExpenseKind(string kind)
        => kind.Contains("EXPENSE", StringComparison.OrdinalIgnoreCase)
           || kind.Contains("Wydatek", StringComparison.OrdinalIgnoreCase)
           || kind.Contains("WYDATEK", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Holds display-ready strings for one grid row. Source keeps the original row, which editing,
    /// deleting and ToManualAmount read for ids and raw amounts.
    /// </summary>
    public sealed record BudgetRow(
        BudgetMonthRow Source,
        string Category,
        string Kind,
        string Manual,
        string FromRules,
        string Planned,
        string Actual,
        string Remaining,
        double ProgressRatio,
        string Tone,
        string RemainingTone,
        bool IsExpense,
        string StatusHint,
        string CurrencyBreakdown = "")
    {
        public bool HasCurrencyBreakdown => !string.IsNullOrEmpty(CurrencyBreakdown);
    }
}
