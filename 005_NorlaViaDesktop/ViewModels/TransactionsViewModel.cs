/*
 * Runs the transactions screen of a WPF desktop app. LoadAsync fetches a filtered list through
 * ITransactionService, turns each result into a TransactionRow, and narrows the rows by free-text
 * search into VisibleItems. It also builds the KPI texts and the per-currency sum labels. A single
 * editor window is bound to this same instance: OpenCreateAsync and OpenEditAsync fill the editor
 * properties, and SaveAsync turns them into a TransactionDraft and reloads the list. Filter
 * setters call RequestFilterReload, which starts LoadAsync unless _suppressFilterReload or IsBusy
 * is set, so batch updates can change several filters and reload once. Three sync flags keep
 * currency, destination currency and destination amount in step; user edits turn them off, while
 * the Set* helpers write values without touching them.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Assets;
using NorlaVia.Application.Finance;
using NorlaVia.Application.Goals;
using NorlaVia.Application.Insurance;
using NorlaVia.Application.Projects;
using NorlaVia.Desktop.Ui;
using NorlaVia.Desktop.Views;

namespace NorlaVia.Desktop.ViewModels;

public sealed class TransactionsViewModel : ObservableObject
{
    private readonly ITransactionService _transactionService;
    private readonly IProjectService _projectService;
    private readonly IGoalService _goalService;
    private readonly IAssetService _assetService;
    private readonly IInsuranceService _insuranceService;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Only one editor window exists at a time. It is created on first open and reused while it is
    /// alive. OnEditorWindowClosed sets it back to null, so the next open builds a fresh window.
    /// </summary>
    private TransactionEditorWindow? _editorWindow;
    private string _status = string.Empty;
    private bool _isBusy;
    private bool _isEditorOpen;
    /// <summary>
    /// While true, picking a source account copies that account's currency into Currency. The
    /// public Currency setter clears the flag, so a currency the user typed survives later account
    /// changes until ApplyAccountCurrency sets the flag again.
    /// </summary>
    private bool _syncCurrencyFromAccount = true;
    private bool _isTransfer;
    /// <summary>
    /// While true, choosing a destination account copies its currency into DestinationCurrency. The
    /// public DestinationCurrency setter clears the flag, and ApplyDestinationCurrency,
    /// ApplyAccountCurrency and ApplyLoadedDestinationCurrency set it again.
    /// </summary>
    private bool _syncDestinationCurrency = true;
    /// <summary>
    /// While true, RecalculateDestinationAmountFromFx may overwrite DestinationAmountText. Typing a
    /// destination amount clears it. Typing a rate, clearing the destination account or resetting
    /// the form sets it again.
    /// </summary>
    private bool _syncDestinationAmountFromFx = true;
    private string _editorTitle = "Nowa transakcja";
    private string? _editorError;
    private string? _amountFieldError;
    private string? _accountFieldError;
    private string? _focusField;
    private bool _showDuplicatePrompt;
    private string _selectedType = "EXPENSE";
    private string _amountText = string.Empty;
    private DateTime _transactionDate = DateTime.Today;
    private string _currency = "PLN";
    private string _payee = string.Empty;
    private string _description = string.Empty;
    private string _tags = string.Empty;
    private string _fxRateText = string.Empty;
    private string _destinationAmountText = string.Empty;
    private string _destinationCurrency = "PLN";
    private bool _confirmDuplicate;
    private TransactionListItem? _selectedItem;
    /// <summary>
    /// Null while the editor creates a new transaction; otherwise it holds the id of the
    /// transaction being edited. It is passed into the draft and decides CanSaveAndNext and
    /// EditorSubtitle.
    /// </summary>
    private long? _editingId;
    private TransactionLookupOption? _selectedAccount;
    private TransactionLookupOption? _selectedCategory;
    private TransactionLookupOption? _selectedProject;
    private TransactionLookupOption? _selectedGoal;
    private TransactionLookupOption? _selectedAsset;
    private TransactionLookupOption? _selectedInsurance;
    private TransactionLookupOption? _selectedDestinationAccount;
    private TransactionLookupOption? _selectedDestinationPortfolio;
    private string _summaryText = string.Empty;
    private string _countKpi = "—";
    private string _incomeKpi = "—";
    private string _expenseKpi = "—";
    private string _balanceKpi = "—";
    private string _balanceKpiTone = "neutral";
    private string _incomeHint = string.Empty;
    private string _expenseHint = string.Empty;
    private string _balanceHint = "dla wybranego okresu";
    private string _searchText = string.Empty;
    private string _filteredSumLabel = string.Empty;
    private string _filteredSumTone = "neutral";
    /// <summary>
    /// The constructor sets the period filter to the current local year and month. HasActiveFilters
    /// ignores the period, so a fresh screen reports no active filters.
    /// </summary>
    private int? _filterYear;
    private int? _filterMonth;
    private DateTime? _filterDateFrom;
    private DateTime? _filterDateTo;
    private string? _filterType;
    private TransactionLookupOption? _filterAccount;
    private TransactionLookupOption? _filterCategory;
    private TransactionLookupOption? _filterProject;
    private TransactionLookupOption? _filterGoal;
    private bool _filterPotentialDuplicates;
    private bool _filtersExpanded;
    /// <summary>
    /// These pending ids and names are written by PrepareAccountFilter and
    /// PrepareCategoryPeriodFilter. The next LoadAsync reads them once, resolves them against the
    /// freshly loaded options and clears them. This lets a caller ask for a filter before the
    /// options exist.
    /// </summary>
    private int? _pendingFilterAccountId;
    private string? _pendingFilterAccountName;
    private int? _pendingFilterCategoryId;
    private string? _pendingFilterCategoryName;
    /// <summary>
    /// Holds the total count from the last ListAsync result; ApplySearchFilter uses it as the
    /// denominator of the "shown X of Y" status.
    /// </summary>
    private int _listTotalCount;
    /// <summary>
    /// While true, filter setters do not start LoadAsync. ClearFilters, the Prepare* methods and
    /// LoadAsync itself raise this flag around their assignments, so a burst of filter changes
    /// causes at most one reload.
    /// </summary>
    private bool _suppressFilterReload;

    /// <summary>
    /// Holds every row from the last load. VisibleItems holds the same row instances narrowed by
    /// SearchText, and selection, deletion of selected rows and the filtered sum all work on
    /// VisibleItems only.
    /// </summary>
    public ObservableCollection<TransactionRow> Items { get; } = [];

    public ObservableCollection<TransactionRow> VisibleItems { get; } = [];

    public ObservableCollection<TransactionLookupOption> Accounts { get; } = [];

    public ObservableCollection<TransactionLookupOption> Portfolios { get; } = [];

    public ObservableCollection<TransactionLookupOption> Categories { get; } = [];

    public ObservableCollection<TransactionLookupOption> Projects { get; } = [];

    public ObservableCollection<TransactionLookupOption> Goals { get; } = [];

    public ObservableCollection<TransactionLookupOption> Assets { get; } = [];

    public ObservableCollection<TransactionLookupOption> Insurances { get; } = [];

    /// <summary>
    /// The Editor* link lists copy the lookup lists with NoLinkOption first. The editor can then
    /// offer an explicit "no link" choice, while the filter lists have none and use null for "any".
    /// </summary>
    public ObservableCollection<TransactionLookupOption> EditorProjects { get; } = [];

    public ObservableCollection<TransactionLookupOption> EditorGoals { get; } = [];

    public ObservableCollection<TransactionLookupOption> EditorAssets { get; } = [];

    public ObservableCollection<TransactionLookupOption> EditorInsurances { get; } = [];

    /// <summary>
    /// Holds only the categories valid for SelectedType; RefreshEditorCategories rebuilds it
    /// whenever the type or the category list changes.
    /// </summary>
    public ObservableCollection<TransactionLookupOption> EditorCategories { get; } = [];

    public ObservableCollection<UiCodeOption> TypeOptions { get; } = new(FinanceLabels.TransactionTypeOptions);

    public ObservableCollection<UiCodeOption> FilterTypeOptions { get; } = [];

    public ObservableCollection<UiCodeOption> MonthOptions { get; } = new(FinanceLabels.MonthOptions);

    public ObservableCollection<int> Years { get; } = [];

    public ObservableCollection<int> Months { get; } = new(Enumerable.Range(1, 12));

    public TransactionsViewModel(
        ITransactionService transactionService,
        IProjectService projectService,
        IGoalService goalService,
        IAssetService assetService,
        IInsuranceService insuranceService,
        TimeProvider timeProvider)
    {
        _transactionService = transactionService;
        _projectService = projectService;
        _goalService = goalService;
        _assetService = assetService;
        _insuranceService = insuranceService;
        _timeProvider = timeProvider;
        // The period filter starts at the current local year and month. Each command's CanExecute
        // lambda reads IsBusy, IsEditorOpen, SelectedItem or the visible selection. The toolkit
        // re-queries these lambdas only when NotifyCommands or NotifySelectionChanged is called.
        var now = timeProvider.GetLocalNow();
        _filterYear = now.Year;
        _filterMonth = now.Month;
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        NewCommand = new AsyncRelayCommand(OpenCreateAsync, () => !IsBusy);
        EditCommand = new AsyncRelayCommand<object?>(OpenEditAsync, _ => !IsBusy);
        DeleteCommand = new AsyncRelayCommand(DeleteAsync, () => !IsBusy && SelectedItem is not null);
        DeleteSelectedCommand = new AsyncRelayCommand(DeleteSelectedAsync, () => !IsBusy && SelectedVisibleCount > 0);
        ToggleSelectAllVisibleCommand = new RelayCommand(ToggleSelectAllVisible, () => !IsBusy && VisibleItems.Count > 0);
        SaveCommand = new AsyncRelayCommand(() => SaveAsync(false), () => !IsBusy && IsEditorOpen);
        SaveAndNextCommand = new AsyncRelayCommand(() => SaveAsync(true), () => !IsBusy && IsEditorOpen && CanSaveAndNext);
        CancelEditCommand = new RelayCommand(CloseEditorWindow);
        ToggleFiltersCommand = new RelayCommand(() => FiltersExpanded = !FiltersExpanded);
        ClearFiltersCommand = new RelayCommand(ClearFilters);

        // The first option has an empty code and stands for all types. The FilterType setter turns
        // an empty code into null, so choosing it removes the type filter.
        FilterTypeOptions.Add(new UiCodeOption(string.Empty, "Wszystkie typy"));
        foreach (var option in FinanceLabels.TransactionTypeOptions)
        {
            FilterTypeOptions.Add(option);
        }
    }

    public IAsyncRelayCommand RefreshCommand { get; }

    public IAsyncRelayCommand NewCommand { get; }

    public IAsyncRelayCommand<object?> EditCommand { get; }

    public IAsyncRelayCommand DeleteCommand { get; }

    public IAsyncRelayCommand DeleteSelectedCommand { get; }

    public IAsyncRelayCommand SaveCommand { get; }

    public IAsyncRelayCommand SaveAndNextCommand { get; }

    public IRelayCommand CancelEditCommand { get; }

    public IRelayCommand ToggleFiltersCommand { get; }

    public IRelayCommand ClearFiltersCommand { get; }

    public IRelayCommand ToggleSelectAllVisibleCommand { get; }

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

    public string CountKpi
    {
        get => _countKpi;
        private set => SetProperty(ref _countKpi, value);
    }

    public string IncomeKpi
    {
        get => _incomeKpi;
        private set => SetProperty(ref _incomeKpi, value);
    }

    public string ExpenseKpi
    {
        get => _expenseKpi;
        private set => SetProperty(ref _expenseKpi, value);
    }

    public string BalanceKpi
    {
        get => _balanceKpi;
        private set => SetProperty(ref _balanceKpi, value);
    }

    public string BalanceKpiTone
    {
        get => _balanceKpiTone;
        private set => SetProperty(ref _balanceKpiTone, value);
    }

    public string IncomeHint
    {
        get => _incomeHint;
        private set => SetProperty(ref _incomeHint, value);
    }

    public string ExpenseHint
    {
        get => _expenseHint;
        private set => SetProperty(ref _expenseHint, value);
    }

    public string BalanceHint
    {
        get => _balanceHint;
        private set => SetProperty(ref _balanceHint, value);
    }

    public string FilteredSumLabel
    {
        get => _filteredSumLabel;
        private set => SetProperty(ref _filteredSumLabel, value);
    }

    public string FilteredSumTone
    {
        get => _filteredSumTone;
        private set => SetProperty(ref _filteredSumTone, value);
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Search is applied locally to the rows already loaded and never calls the service. It
            // returns early when the text did not change, so repeated bindings do not rebuild
            // VisibleItems.
            if (!SetProperty(ref _searchText, value))
            {
                return;
            }

            ApplySearchFilter();
        }
    }

    public string? FilterMonthCode
    {
        get => FilterMonth?.ToString(CultureInfo.InvariantCulture);
        set
        {
            // Bridges the month combo box, which works with string codes, to the int? FilterMonth.
            // An empty or non-numeric code gives null, meaning the whole year. Example: "3" gives
            // 3, and "" gives null.
            FilterMonth = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var month)
                ? month
                : null;
            // This fires even when FilterMonth kept its value, so the binding reads back the
            // normalized code after an unparsable input.
            OnPropertyChanged();
        }
    }

    public bool HasItems => VisibleItems.Count > 0;

    public int SelectedVisibleCount => VisibleItems.Count(row => row.IsSelected);

    public bool HasSelectedItems => SelectedVisibleCount > 0;

    /// <summary>
    /// Year and month are left out on purpose of the checks here: they always hold a period by
    /// default, and counting them would mark every screen as filtered.
    /// </summary>
    public bool HasActiveFilters =>
        FilterDateFrom is not null
        || FilterDateTo is not null
        || !string.IsNullOrWhiteSpace(FilterType)
        || FilterAccount is not null
        || FilterCategory is not null
        || FilterProject is not null
        || FilterGoal is not null
        || FilterPotentialDuplicates
        || !string.IsNullOrWhiteSpace(SearchText);

    public string PeriodChipLabel
    {
        get
        {
            // Gives "MonthName year" when both are set, only the year when the month is null, and
            // a generic label when no year is set. It is also embedded into SummaryText.
            if (FilterYear is { } year && FilterMonth is { } month)
            {
                return $"{FinanceLabels.MonthName(month)} {year}";
            }

            return FilterYear is { } onlyYear ? onlyYear.ToString(CultureInfo.InvariantCulture) : "Wybrany okres";
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Every command's CanExecute depends on IsBusy, so a real change re-queries all of
            // them and disables the buttons while work is running.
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
            if (SetProperty(ref _isEditorOpen, value))
            {
                OnPropertyChanged(nameof(CanSaveAndNext));
                NotifyCommands();
            }
        }
    }

    /// <summary>
    /// Save-and-next only applies to new transactions: after an edit there is no "next" form to
    /// keep the type and account for.
    /// </summary>
    public bool CanSaveAndNext => IsEditorOpen && _editingId is null;

    public bool IsTransfer
    {
        get => _isTransfer;
        private set
        {
            if (SetProperty(ref _isTransfer, value))
            {
                OnPropertyChanged(nameof(ShowTransferFxFields));
            }
        }
    }

    /// <summary>
    /// A transfer goes either to an account or to a portfolio. Each choice disables the other
    /// control, and the setters below clear the opposite selection.
    /// </summary>
    public bool IsDestinationAccountEnabled => SelectedDestinationPortfolio is null;

    public bool IsDestinationPortfolioEnabled => SelectedDestinationAccount is null;

    public bool ShowTransferFxFields => IsTransfer && SelectedDestinationAccount is not null;

    public string EditorTitle
    {
        get => _editorTitle;
        private set => SetProperty(ref _editorTitle, value);
    }

    public string EditorSubtitle =>
        _editingId is null
            ? "Uzupełnij najważniejsze informacje. Pozostałe pola są opcjonalne."
            : "Zmień wybrane pola i zapisz transakcję.";

    public string? EditorError
    {
        get => _editorError;
        private set => SetProperty(ref _editorError, value);
    }

    public string? AmountFieldError
    {
        get => _amountFieldError;
        private set
        {
            if (SetProperty(ref _amountFieldError, value))
            {
                OnPropertyChanged(nameof(HasAmountFieldError));
            }
        }
    }

    public string? AccountFieldError
    {
        get => _accountFieldError;
        private set
        {
            if (SetProperty(ref _accountFieldError, value))
            {
                OnPropertyChanged(nameof(HasAccountFieldError));
            }
        }
    }

    public bool HasAmountFieldError => !string.IsNullOrWhiteSpace(AmountFieldError);

    public bool HasAccountFieldError => !string.IsNullOrWhiteSpace(AccountFieldError);

    public bool ShowDuplicatePrompt
    {
        get => _showDuplicatePrompt;
        private set => SetProperty(ref _showDuplicatePrompt, value);
    }

    public string? FocusField
    {
        get => _focusField;
        private set => SetProperty(ref _focusField, value);
    }

    /// <summary>
    /// Shows "+" for income, "−" for expense and "↔" for anything else, which includes transfers.
    /// </summary>
    public string AmountSign => SelectedType.Equals("INCOME", StringComparison.OrdinalIgnoreCase)
        ? "+"
        : SelectedType.Equals("EXPENSE", StringComparison.OrdinalIgnoreCase)
            ? "−"
            : "↔";

    public string AmountSignTone => ToneFromType(SelectedType);

    public string SelectedType
    {
        get => _selectedType;
        set
        {
            // Changing the type recomputes IsTransfer, the sign and its tone, and refilters
            // EditorCategories, because categories are tied to a type through their Extra value.
            if (SetProperty(ref _selectedType, value))
            {
                IsTransfer = value.Equals("TRANSFER", StringComparison.OrdinalIgnoreCase);
                OnPropertyChanged(nameof(AmountSign));
                OnPropertyChanged(nameof(AmountSignTone));
                RefreshEditorCategories();
            }
        }
    }

    public string AmountText
    {
        get => _amountText;
        set
        {
            // Any amount change may recompute the destination amount of a cross-currency transfer;
            // RecalculateDestinationAmountFromFx decides whether that happens.
            if (SetProperty(ref _amountText, value))
            {
                RecalculateDestinationAmountFromFx();
            }
        }
    }

    public DateTime TransactionDate
    {
        get => _transactionDate;
        set => SetProperty(ref _transactionDate, value);
    }

    public TransactionLookupOption? SelectedAccount
    {
        get => _selectedAccount;
        set
        {
            // The account currency is applied only if the user has not typed a currency and the
            // selection really changed. ResetCreateForm calls ApplyAccountCurrency again to cover
            // the case where the account stayed the same.
            if (SetProperty(ref _selectedAccount, value) && _syncCurrencyFromAccount)
            {
                ApplyAccountCurrency();
            }
        }
    }

    public TransactionLookupOption? SelectedCategory
    {
        get => _selectedCategory;
        set => SetProperty(ref _selectedCategory, value);
    }

    public TransactionLookupOption? SelectedProject
    {
        get => _selectedProject;
        set => SetProperty(ref _selectedProject, value);
    }

    public TransactionLookupOption? SelectedGoal
    {
        get => _selectedGoal;
        set => SetProperty(ref _selectedGoal, value);
    }

    public TransactionLookupOption? SelectedAsset
    {
        get => _selectedAsset;
        set => SetProperty(ref _selectedAsset, value);
    }

    public TransactionLookupOption? SelectedInsurance
    {
        get => _selectedInsurance;
        set => SetProperty(ref _selectedInsurance, value);
    }

    public TransactionLookupOption? SelectedDestinationAccount
    {
        get => _selectedDestinationAccount;
        set
        {
            // A destination account and a portfolio exclude each other. Choosing an account clears
            // the portfolio, refreshes the FX visibility and may copy the account currency into
            // DestinationCurrency.
            if (!SetProperty(ref _selectedDestinationAccount, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsDestinationPortfolioEnabled));
            OnPropertyChanged(nameof(ShowTransferFxFields));

            // Clearing the portfolio here re-enters its setter with null. That path only raises
            // IsDestinationAccountEnabled, so it cannot clear this account again.
            if (value is not null && SelectedDestinationPortfolio is not null)
            {
                SelectedDestinationPortfolio = null;
            }

            if (_syncDestinationCurrency)
            {
                ApplyDestinationCurrency();
            }

            // Without a destination account there is no FX case, so the rate and the converted
            // amount are cleared and automatic recalculation is turned back on for the next
            // account.
            if (value is null)
            {
                _fxRateText = string.Empty;
                OnPropertyChanged(nameof(FxRateText));
                SetDestinationAmountText(string.Empty);
                _syncDestinationAmountFromFx = true;
            }
            else
            {
                RecalculateDestinationAmountFromFx();
            }
        }
    }

    public TransactionLookupOption? SelectedDestinationPortfolio
    {
        get => _selectedDestinationPortfolio;
        set
        {
            if (!SetProperty(ref _selectedDestinationPortfolio, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsDestinationAccountEnabled));

            // Assigning null to the destination account runs its null branch, which also clears
            // the FX rate and the destination amount.
            if (value is not null && SelectedDestinationAccount is not null)
            {
                SelectedDestinationAccount = null;
            }

            // A portfolio target has no FX step: the rate and the destination amount are cleared,
            // and the destination currency is set to the source currency through the helper, so
            // the sync flags stay in automatic mode.
            if (value is not null)
            {
                _fxRateText = string.Empty;
                OnPropertyChanged(nameof(FxRateText));
                SetDestinationAmountText(string.Empty);
                SetDestinationCurrency(Currency);
                _syncDestinationCurrency = true;
                _syncDestinationAmountFromFx = true;
            }
        }
    }

    public string Currency
    {
        get => _currency;
        set
        {
            // Only user edits arrive through this setter, so a real change marks the currency as
            // chosen by hand. Code paths use SetCurrency instead, which leaves the flag alone.
            if (SetProperty(ref _currency, value))
            {
                _syncCurrencyFromAccount = false;
            }
        }
    }

    public string Payee
    {
        get => _payee;
        set => SetProperty(ref _payee, value);
    }

    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    public string Tags
    {
        get => _tags;
        set => SetProperty(ref _tags, value);
    }

    public string FxRateText
    {
        get => _fxRateText;
        set
        {
            // A new rate means the user wants the converted amount recomputed. Automatic mode is
            // turned back on before recalculating, even if the destination amount was typed by
            // hand earlier.
            if (SetProperty(ref _fxRateText, value))
            {
                _syncDestinationAmountFromFx = true;
                RecalculateDestinationAmountFromFx();
            }
        }
    }

    public string DestinationAmountText
    {
        get => _destinationAmountText;
        set
        {
            // A typed destination amount must survive later amount or rate edits, so automatic
            // recalculation is switched off until the rate is edited or the form is reset.
            if (SetProperty(ref _destinationAmountText, value))
            {
                _syncDestinationAmountFromFx = false;
            }
        }
    }

    public string DestinationCurrency
    {
        get => _destinationCurrency;
        set
        {
            // A currency picked by hand stops the destination account from overriding it. The
            // conversion is re-checked because a changed currency can make the transfer
            // cross-currency or not.
            if (SetProperty(ref _destinationCurrency, value))
            {
                _syncDestinationCurrency = false;
                RecalculateDestinationAmountFromFx();
            }
        }
    }

    public bool ConfirmDuplicate
    {
        get => _confirmDuplicate;
        set => SetProperty(ref _confirmDuplicate, value);
    }

    public TransactionListItem? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (SetProperty(ref _selectedItem, value))
            {
                NotifyCommands();
            }
        }
    }

    public int? FilterYear
    {
        get => _filterYear;
        set
        {
            // Changing the year or the month reloads from the service, because the period is
            // applied on the server side through BuildFilters.
            if (SetProperty(ref _filterYear, value))
            {
                OnPropertyChanged(nameof(PeriodChipLabel));
                RequestFilterReload();
            }
        }
    }

    public int? FilterMonth
    {
        get => _filterMonth;
        set
        {
            if (SetProperty(ref _filterMonth, value))
            {
                OnPropertyChanged(nameof(FilterMonthCode));
                OnPropertyChanged(nameof(PeriodChipLabel));
                RequestFilterReload();
            }
        }
    }

    public DateTime? FilterDateFrom
    {
        get => _filterDateFrom;
        set
        {
            if (SetProperty(ref _filterDateFrom, value))
            {
                OnPropertyChanged(nameof(HasActiveFilters));
                RequestFilterReload();
            }
        }
    }

    public DateTime? FilterDateTo
    {
        get => _filterDateTo;
        set
        {
            if (SetProperty(ref _filterDateTo, value))
            {
                OnPropertyChanged(nameof(HasActiveFilters));
                RequestFilterReload();
            }
        }
    }

    public string? FilterType
    {
        get => _filterType;
        set
        {
            // Blank values become null, so the "all types" option and a cleared selection compare
            // equal. Switching between them then triggers no reload.
            var normalized = string.IsNullOrWhiteSpace(value) ? null : value;
            if (SetProperty(ref _filterType, normalized))
            {
                OnPropertyChanged(nameof(HasActiveFilters));
                RequestFilterReload();
            }
        }
    }

    public TransactionLookupOption? FilterAccount
    {
        get => _filterAccount;
        set
        {
            if (SetProperty(ref _filterAccount, value))
            {
                OnPropertyChanged(nameof(HasActiveFilters));
                RequestFilterReload();
            }
        }
    }

    public TransactionLookupOption? FilterCategory
    {
        get => _filterCategory;
        set
        {
            if (SetProperty(ref _filterCategory, value))
            {
                OnPropertyChanged(nameof(HasActiveFilters));
                RequestFilterReload();
            }
        }
    }

    public TransactionLookupOption? FilterProject
    {
        get => _filterProject;
        set
        {
            if (SetProperty(ref _filterProject, value))
            {
                OnPropertyChanged(nameof(HasActiveFilters));
                RequestFilterReload();
            }
        }
    }

    public TransactionLookupOption? FilterGoal
    {
        get => _filterGoal;
        set
        {
            if (SetProperty(ref _filterGoal, value))
            {
                OnPropertyChanged(nameof(HasActiveFilters));
                RequestFilterReload();
            }
        }
    }

    public bool FilterPotentialDuplicates
    {
        get => _filterPotentialDuplicates;
        set
        {
            if (SetProperty(ref _filterPotentialDuplicates, value))
            {
                OnPropertyChanged(nameof(HasActiveFilters));
                RequestFilterReload();
            }
        }
    }

    public bool FiltersExpanded
    {
        get => _filtersExpanded;
        private set
        {
            if (SetProperty(ref _filtersExpanded, value))
            {
                OnPropertyChanged(nameof(FiltersToggleLabel));
            }
        }
    }

    public string FiltersToggleLabel => FiltersExpanded ? "Mniej filtrów" : "Więcej filtrów";

    /// <summary>
    /// Reloads the lookup options and the filtered list in one pass. It keeps the filter selections
    /// by id, builds the rows with date-group flags and fills the KPIs from the service summary. It
    /// ends with ApplySearchFilter for the local search step. Errors only set Status, so callers
    /// that start it without awaiting it see no exception.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        Status = "Ładowanie transakcji...";
        FilteredSumLabel = string.Empty;
        FilteredSumTone = "neutral";
        // Filter selections are reassigned below to instances from the rebuilt lists. Without this
        // flag each of those assignments would start another LoadAsync.
        _suppressFilterReload = true;
        try
        {
            var options = await _transactionService.GetFormOptionsAsync();

            // The ids are captured before the collections are cleared. Pending ids from the
            // Prepare* methods take priority over the current selection, and the pending values
            // are cleared right away, so they apply to exactly one load.
            var preferredAccountId = _pendingFilterAccountId ?? FilterAccount?.Id;
            var preferredAccountName = _pendingFilterAccountName;
            var preferredCategoryId = _pendingFilterCategoryId ?? FilterCategory?.Id;
            var preferredCategoryName = _pendingFilterCategoryName;
            var preferredProjectId = FilterProject?.Id;
            var preferredGoalId = FilterGoal?.Id;
            var preferredGoalScope = FilterGoal?.Extra;
            _pendingFilterAccountId = null;
            _pendingFilterAccountName = null;
            _pendingFilterCategoryId = null;
            _pendingFilterCategoryName = null;

            // Projects, goals, assets and insurances are cleared here and refilled by
            // LoadProjectGoalAndAssetOptionsAsync. The editor copies are then rebuilt from them.
            Accounts.Clear();
            Portfolios.Clear();
            Categories.Clear();
            Projects.Clear();
            Goals.Clear();
            Assets.Clear();
            Insurances.Clear();
            foreach (var account in options.Accounts)
            {
                Accounts.Add(account);
            }

            foreach (var portfolio in options.Portfolios)
            {
                Portfolios.Add(portfolio);
            }

            foreach (var category in options.Categories)
            {
                Categories.Add(category);
            }

            await LoadProjectGoalAndAssetOptionsAsync();
            RebuildEditorLinkOptions();

            if (preferredProjectId is not null)
            {
                // A project or goal that no longer exists resolves to null, which silently drops
                // that filter. Goals are matched on id and scope together, because BuildFilters
                // sends both.
                FilterProject = Projects.FirstOrDefault(project => project.Id == preferredProjectId.Value);
            }

            if (preferredGoalId is not null)
            {
                FilterGoal = Goals.FirstOrDefault(goal =>
                    goal.Id == preferredGoalId.Value
                    && string.Equals(goal.Extra, preferredGoalScope, StringComparison.OrdinalIgnoreCase));
            }

            // An account that is not among the loaded options still gets a placeholder option, so
            // a filter requested by id from elsewhere stays in effect. The placeholder is inserted
            // first and uses the given name or "Konto #id".
            if (preferredAccountId is not null)
            {
                FilterAccount = Accounts.FirstOrDefault(account => account.Id == preferredAccountId.Value);
                if (FilterAccount is null)
                {
                    FilterAccount = new TransactionLookupOption(
                        preferredAccountId.Value,
                        string.IsNullOrWhiteSpace(preferredAccountName) ? $"Konto #{preferredAccountId.Value}" : preferredAccountName!,
                        null);
                    Accounts.Insert(0, FilterAccount);
                }
            }

            if (preferredCategoryId is not null)
            {
                FilterCategory = Categories.FirstOrDefault(category => category.Id == preferredCategoryId.Value);
                if (FilterCategory is null)
                {
                    FilterCategory = new TransactionLookupOption(
                        preferredCategoryId.Value,
                        string.IsNullOrWhiteSpace(preferredCategoryName) ? $"Kategoria #{preferredCategoryId.Value}" : preferredCategoryName!,
                        null);
                    Categories.Insert(0, FilterCategory);
                }
            }

            // EnsureYears fills the year list only once. RefreshEditorCategories must run after
            // Categories is rebuilt, or the editor would keep the old category instances.
            EnsureYears();
            RefreshEditorCategories();

            var result = await _transactionService.ListAsync(BuildFilters());
            Items.Clear();
            var culture = CultureInfo.GetCultureInfo("pl-PL");
            var incomeEntries = 0;
            var expenseEntries = 0;
            DateOnly? previousDate = null;
            // Rows are sorted newest first, with the id as a tie-breaker so rows on the same date
            // keep a stable order. Income and expense counts feed the KPI hints, while transfers
            // fall into neither count.
            foreach (var item in result.Items.OrderByDescending(x => x.TransactionDate).ThenByDescending(x => x.Id))
            {
                if (item.Type.Equals("INCOME", StringComparison.OrdinalIgnoreCase))
                {
                    incomeEntries++;
                }
                else if (item.Type.Equals("EXPENSE", StringComparison.OrdinalIgnoreCase))
                {
                    expenseEntries++;
                }

                // Marks the first row of each date, so the view can draw one date header per day.
                // ApplySearchFilter recomputes this flag for the visible subset.
                var isFirstInDateGroup = previousDate is null || previousDate.Value != item.TransactionDate;
                previousDate = item.TransactionDate;

                var labels = FormatRowLabels(item);
                var row = new TransactionRow(
                    item,
                    item.TransactionDate.ToString("d MMMM", culture),
                    FinanceLabels.TransactionType(item.Type),
                    FormatListAmount(item, culture),
                    labels.Account,
                    labels.Category,
                    labels.Details,
                    labels.Meta,
                    ToneFromType(item.Type),
                    isFirstInDateGroup)
                {
                    SelectionChanged = NotifySelectionChanged
                };
                Items.Add(row);
            }

            // The KPIs come from the service summary for the whole server-side filter, not from
            // the search-narrowed rows. With several currencies each KPI lists one part per
            // currency, and the balance tone falls back to neutral.
            CountKpi = result.Summary.Count.ToString(culture);
            IncomeKpi = FormatCurrencyBreakdown(result.Summary.ByCurrency, item => item.TotalIncome, signed: false, culture);
            ExpenseKpi = FormatCurrencyBreakdown(result.Summary.ByCurrency, item => item.TotalExpense, signed: false, culture);
            BalanceKpi = FormatCurrencyBreakdown(result.Summary.ByCurrency, item => item.TotalIncome - item.TotalExpense, signed: true, culture);
            BalanceKpiTone = ToneFromCurrencyNets(result.Summary.ByCurrency.Select(item => item.TotalIncome - item.TotalExpense).ToList());
            IncomeHint = FormatOperationsHint(incomeEntries);
            ExpenseHint = FormatOperationsHint(expenseEntries);
            BalanceHint = "dla wybranego okresu";
            SummaryText = $"{result.Summary.Count} operacji · {PeriodChipLabel}";
            _listTotalCount = result.TotalCount;
            // Runs after _listTotalCount is set, because it builds the status text from that
            // value.
            ApplySearchFilter();
            OnPropertyChanged(nameof(PeriodChipLabel));
            OnPropertyChanged(nameof(HasActiveFilters));
        }
        catch (Exception exception)
        {
            Status = "Błąd: " + exception.Message;
            FilteredSumLabel = string.Empty;
            FilteredSumTone = "neutral";
        }
        finally
        {
            // The flag is cleared before IsBusy goes false, so a filter change made after loading
            // can trigger a reload again.
            _suppressFilterReload = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Resets every filter to defaults, with the period set to the current month again. Reloads are
    /// suppressed during the resets, so only the explicit LoadAsync at the end hits the service.
    /// The returned task is not awaited; LoadAsync reports its own errors in Status.
    /// </summary>
    private void ClearFilters()
    {
        _suppressFilterReload = true;
        var now = _timeProvider.GetLocalNow();
        FilterYear = now.Year;
        FilterMonth = now.Month;
        FilterDateFrom = null;
        FilterDateTo = null;
        FilterType = null;
        FilterAccount = null;
        FilterCategory = null;
        FilterProject = null;
        FilterGoal = null;
        FilterPotentialDuplicates = false;
        SearchText = string.Empty;
        _suppressFilterReload = false;
        _ = LoadAsync();
    }

    /// <summary>
    /// Setters are synchronous, so the load is started and not awaited. A change made while a load
    /// is running is skipped, not queued.
    /// </summary>
    private void RequestFilterReload()
    {
        if (_suppressFilterReload || IsBusy)
        {
            return;
        }

        _ = LoadAsync();
    }

    /// <summary>
    /// Rebuilds VisibleItems from Items by a case-insensitive substring match over the details,
    /// category, account and meta texts and the transfer's destination account name. Leading and
    /// trailing spaces in the query are ignored, and a blank query shows every row.
    /// </summary>
    private void ApplySearchFilter()
    {
        VisibleItems.Clear();
        var query = SearchText?.Trim() ?? string.Empty;
        IEnumerable<TransactionRow> filtered = Items;
        if (!string.IsNullOrWhiteSpace(query))
        {
            filtered = Items.Where(row =>
                row.Details.Contains(query, StringComparison.OrdinalIgnoreCase)
                || row.Category.Contains(query, StringComparison.OrdinalIgnoreCase)
                || row.Account.Contains(query, StringComparison.OrdinalIgnoreCase)
                || row.Meta.Contains(query, StringComparison.OrdinalIgnoreCase)
                || (row.Source.DestinationAccountName?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        // Date headers are recomputed on the filtered sequence. If the search hides the first row
        // of a day, the next visible row of that day shows the header.
        DateOnly? previousDate = null;
        foreach (var row in filtered)
        {
            var showDateHeader = previousDate is null || previousDate.Value != row.Source.TransactionDate;
            previousDate = row.Source.TransactionDate;
            row.ShowDateHeader = showDateHeader;
            VisibleItems.Add(row);
        }

        UpdateFilteredSum();

        // Status stays empty only when nothing is loaded at all. Otherwise it reads "shown X of
        // Y", where Y is the server total and not the local count.
        Status = VisibleItems.Count == 0 && Items.Count == 0
            ? string.Empty
            : $"Wyświetlono {VisibleItems.Count} z {_listTotalCount} operacji";
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(HasActiveFilters));
        NotifySelectionChanged();
    }

    /// <summary>
    /// Sums only income and expense rows, leaving transfers out, per normalized currency, with
    /// blank codes counted as PLN. Example: visible rows of +100 PLN, −30 PLN and −10 EUR give
    /// "Suma −10,00 EUR · +70,00 PLN", ordered by code with a neutral tone because two currencies
    /// are present.
    /// </summary>
    private void UpdateFilteredSum()
    {
        var culture = CultureInfo.GetCultureInfo("pl-PL");
        var byCurrency = VisibleItems
            .Where(row => row.Source.Type.Equals("INCOME", StringComparison.OrdinalIgnoreCase)
                || row.Source.Type.Equals("EXPENSE", StringComparison.OrdinalIgnoreCase))
            .GroupBy(row => NormalizeCurrencyCode(row.Source.Currency))
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => new TransactionCurrencyTotals(
                group.Key,
                group.Where(row => row.Source.Type.Equals("INCOME", StringComparison.OrdinalIgnoreCase)).Sum(row => row.Source.Amount),
                group.Where(row => row.Source.Type.Equals("EXPENSE", StringComparison.OrdinalIgnoreCase)).Sum(row => row.Source.Amount)))
            .ToList();
        var nets = byCurrency.Select(item => item.TotalIncome - item.TotalExpense).ToList();

        FilteredSumLabel = VisibleItems.Count == 0 ? string.Empty : FormatNet(byCurrency, culture);
        FilteredSumTone = ToneFromCurrencyNets(nets);
    }

    /// <summary>
    /// Picks the Polish plural form. 1 gives "operacja". Counts ending in 2 to 4, except 12 to 14,
    /// give "operacje". All others, including 0, 5, 11 and 21, give "operacji". Examples: 22 gives
    /// "22 operacje", and 13 gives "13 operacji".
    /// </summary>
    private static string FormatOperationsHint(int count)
    {
        var word = count == 1
            ? "operacja"
            : count % 10 is >= 2 and <= 4 && count % 100 is < 12 or > 14
                ? "operacje"
                : "operacji";
        return $"{count} {word}";
    }

    /// <summary>
    /// Queues an account filter for the next LoadAsync and clears the other narrowing filters
    /// without reloading. The period, the date range and the search stay as they are. The pending
    /// id wins over any current FilterAccount.
    /// </summary>
    public void PrepareAccountFilter(int accountId, string? accountName = null)
    {
        _suppressFilterReload = true;
        _pendingFilterAccountId = accountId;
        _pendingFilterAccountName = accountName;
        FilterType = null;
        FilterCategory = null;
        FilterProject = null;
        FilterGoal = null;
        FilterPotentialDuplicates = false;
        _suppressFilterReload = false;
    }

    /// <summary>
    /// Sets up a category view for one month without loading. The caller must run LoadAsync
    /// afterwards, which resolves the pending category id. Any pending account is dropped so that
    /// it cannot override the category view, and the filter panel is expanded so the applied
    /// filters are visible.
    /// </summary>
    public void PrepareCategoryPeriodFilter(int categoryId, string categoryName, int year, int month, string? type = null)
    {
        _suppressFilterReload = true;
        _pendingFilterCategoryId = categoryId;
        _pendingFilterCategoryName = categoryName;
        _pendingFilterAccountId = null;
        _pendingFilterAccountName = null;
        FilterYear = year;
        FilterMonth = month;
        FilterDateFrom = null;
        FilterDateTo = null;
        FilterType = string.IsNullOrWhiteSpace(type) ? null : type;
        FilterAccount = null;
        FilterCategory = null;
        FilterProject = null;
        FilterGoal = null;
        FilterPotentialDuplicates = false;
        SearchText = string.Empty;
        FiltersExpanded = true;
        _suppressFilterReload = false;
    }

    public Task OpenFilteredByAccountAsync(int accountId, string? accountName = null)
    {
        PrepareAccountFilter(accountId, accountName);
        return LoadAsync();
    }

    /// <summary>
    /// Date pickers may carry a time of day, so only the date part is sent. Goals are sent as scope
    /// plus id, matching how Goals identifies them.
    /// </summary>
    private TransactionListFilters BuildFilters() => new(
        FilterDateFrom is { } from ? DateOnly.FromDateTime(from.Date) : null,
        FilterDateTo is { } to ? DateOnly.FromDateTime(to.Date) : null,
        FilterYear,
        FilterMonth,
        FilterAccount?.Id,
        string.IsNullOrWhiteSpace(FilterType) ? null : FilterType,
        FilterCategory?.Id,
        FilterProject?.Id,
        FilterGoal?.Extra,
        FilterGoal?.Id,
        FilterPotentialDuplicates);

    /// <summary>
    /// Waits up to 40 × 25 ms, about one second, for a running load to finish. It keeps the UI
    /// context, because the editor window is created afterwards. If the load is still running, it
    /// reports that in Status instead of opening.
    /// </summary>
    public async Task BeginCreateAsync()
    {
        for (var attempt = 0; attempt < 40 && IsBusy; attempt++)
        {
            await Task.Delay(25).ConfigureAwait(true);
        }

        if (IsBusy)
        {
            Status = "Trwa ładowanie listy transakcji. Spróbuj ponownie za chwilę.";
            return;
        }

        await OpenCreateAsync();
    }

    /// <summary>
    /// Loads the options if none exist yet, so the account default has something to pick. The focus
    /// request comes after the window is shown, so the view can act on it.
    /// </summary>
    private async Task OpenCreateAsync()
    {
        await EnsureOptionsAsync();
        ResetCreateForm(preserveTypeAndAccount: false);
        EditorTitle = "Nowa transakcja";
        OnPropertyChanged(nameof(EditorSubtitle));
        ShowEditorWindow();
        RequestFocus("Amount");
    }

    /// <summary>
    /// Accepts a list item as the command parameter, or falls back to SelectedItem. The sync flags
    /// are turned off before the fields are filled, so the stored currencies are not overwritten by
    /// account defaults while the selections are assigned.
    /// </summary>
    private async Task OpenEditAsync(object? parameter)
    {
        var item = parameter as TransactionListItem ?? SelectedItem;
        if (item is null)
        {
            Status = "Wybierz transakcję do edycji.";
            return;
        }

        SelectedItem = item;
        await EnsureOptionsAsync();
        _editingId = item.Id;
        EditorTitle = $"Edycja transakcji #{item.Id}";
        OnPropertyChanged(nameof(EditorSubtitle));
        ResetEditorFeedback();
        _syncCurrencyFromAccount = false;
        _syncDestinationCurrency = false;
        SelectedType = item.Type;
        AmountText = item.Amount.ToString(CultureInfo.InvariantCulture);
        TransactionDate = item.TransactionDate.ToDateTime(TimeOnly.MinValue);
        SelectedAccount = Accounts.FirstOrDefault(account => account.Id == item.FinancialAccountId);
        SelectedDestinationAccount = item.DestinationFinancialAccountId is { } destinationAccountId
            ? Accounts.FirstOrDefault(account => account.Id == destinationAccountId)
            : null;
        SelectedDestinationPortfolio = item.DestinationPortfolioId is { } destinationPortfolioId
            ? Portfolios.FirstOrDefault(portfolio => portfolio.Id == destinationPortfolioId)
            : null;
        SetCurrency(item.Currency);
        Payee = item.Payee ?? string.Empty;
        Description = item.Description ?? string.Empty;
        Tags = string.Empty;
        ApplyLoadedDestinationCurrency(item);
        _syncDestinationAmountFromFx = true;
        _fxRateText = item.FxRate?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        OnPropertyChanged(nameof(FxRateText));
        SetDestinationAmountText(item.DestinationAmount?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
        // For a cross-currency transfer with no rate and a destination amount equal to the source
        // amount, the destination amount is blanked and left to automatic recalculation. When a
        // positive rate is stored, the amount is recomputed from that rate, which replaces the
        // stored destination amount.
        if (IsCrossCurrencyTransfer()
            && ((item.FxRate is null && item.DestinationAmount is { } existingDestinationAmount && existingDestinationAmount == item.Amount)))
        {
            SetDestinationAmountText(string.Empty);
            _syncDestinationAmountFromFx = true;
        }
        else if (IsCrossCurrencyTransfer() && item.FxRate is > 0)
        {
            _syncDestinationAmountFromFx = true;
            RecalculateDestinationAmountFromFx();
        }

        RefreshEditorCategories();
        SelectedCategory = EditorCategories.FirstOrDefault(category => category.Id == item.CategoryId);
        // Link ids outside the int range, or not positive, map to NoLinkOption, because the lookup
        // ids are int. A link missing from the current options also shows as NoLinkOption, which
        // sends no link if the form is saved unchanged.
        SelectedProject = item.ProjectId is { } projectId and > 0 and <= int.MaxValue
            ? EditorProjects.FirstOrDefault(project => project.Id == (int)projectId) ?? NoLinkOption
            : NoLinkOption;
        SelectedGoal = item.GoalId is { } goalId && goalId > 0
            ? EditorGoals.FirstOrDefault(goal => goal.Id == goalId && string.Equals(goal.Extra, item.GoalScope, StringComparison.OrdinalIgnoreCase)) ?? NoLinkOption
            : NoLinkOption;
        SelectedAsset = item.AssetId is { } assetId and > 0 and <= int.MaxValue
            ? EditorAssets.FirstOrDefault(asset => asset.Id == (int)assetId) ?? NoLinkOption
            : NoLinkOption;
        SelectedInsurance = item.InsuranceId is { } insuranceId and > 0 and <= int.MaxValue
            ? EditorInsurances.FirstOrDefault(insurance => insurance.Id == (int)insuranceId) ?? NoLinkOption
            : NoLinkOption;
        ShowEditorWindow();
        RequestFocus("Amount");
    }

    /// <summary>
    /// Validates locally, builds a TransactionDraft from the editor fields and saves it through the
    /// service. On success it either resets the form for the next entry or closes the editor, then
    /// reloads. Duplicate and validation exceptions become editor messages, and the window stays
    /// open.
    /// </summary>
    private async Task SaveAsync(bool saveAndNext)
    {
        ClearFieldErrors();
        EditorError = null;
        IsBusy = true;
        try
        {
            // A comma decimal separator is accepted by turning it into a dot before the invariant
            // parse, so "12,50" and "12.50" both give 12.50.
            if (!decimal.TryParse(AmountText.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
            {
                AmountFieldError = "Nieprawidłowa kwota.";
                EditorError = AmountFieldError;
                RequestFocus("Amount");
                return;
            }

            if (SelectedAccount is null)
            {
                AccountFieldError = "Wybierz konto.";
                EditorError = AccountFieldError;
                RequestFocus("Account");
                return;
            }

            // For a transfer to an account, the destination currency is forced to the account's
            // currency at save time, which overrides any manual change.
            if (SelectedType == "TRANSFER"
                && SelectedDestinationAccount is not null
                && !string.IsNullOrWhiteSpace(SelectedDestinationAccount.Extra))
            {
                SetDestinationCurrency(SelectedDestinationAccount.Extra.Trim().ToUpperInvariant());
                _syncDestinationCurrency = true;
            }

            // An unparsable rate or destination amount is sent as null, not treated as an error;
            // only the amount and the account are required here.
            decimal? fxRate = null;
            if (!string.IsNullOrWhiteSpace(FxRateText)
                && decimal.TryParse(FxRateText.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedFx))
            {
                fxRate = parsedFx;
            }

            decimal? destinationAmount = null;
            if (!string.IsNullOrWhiteSpace(DestinationAmountText)
                && decimal.TryParse(DestinationAmountText.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedDestinationAmount))
            {
                destinationAmount = parsedDestinationAmount;
            }

            // A blank currency becomes PLN and codes are uppercased. The Resolve* helpers turn
            // NoLinkOption and null into null links.
            var draft = new TransactionDraft(
                _editingId,
                SelectedType,
                amount,
                DateOnly.FromDateTime(TransactionDate),
                SelectedAccount.Id,
                SelectedCategory?.Id,
                string.IsNullOrWhiteSpace(Currency) ? "PLN" : Currency.Trim().ToUpperInvariant(),
                Payee,
                Description,
                Tags,
                SelectedDestinationAccount?.Id,
                SelectedDestinationPortfolio?.Id,
                fxRate,
                destinationAmount,
                string.IsNullOrWhiteSpace(DestinationCurrency) ? null : DestinationCurrency.Trim().ToUpperInvariant(),
                ConfirmDuplicate,
                ResolveOptionalLinkId(SelectedProject),
                ResolveOptionalGoalScope(SelectedGoal),
                ResolveOptionalGoalId(SelectedGoal),
                ResolveOptionalLinkId(SelectedAsset),
                ResolveOptionalLinkId(SelectedInsurance));
            await _transactionService.SaveAsync(draft);

            // Save-and-next keeps the type and the accounts, so entering a series of similar
            // transactions needs fewer clicks. It only applies while creating.
            if (saveAndNext && _editingId is null)
            {
                ResetCreateForm(preserveTypeAndAccount: true);
                Status = "Zapisano transakcję. Możesz dodać kolejną.";
                await LoadAsync();
                RequestFocus("Amount");
                return;
            }

            // The status is set after LoadAsync, so the load's own status text does not replace
            // it.
            CloseEditorWindow();
            await LoadAsync();
            Status = "Zapisano transakcję.";
        }
        catch (DuplicateTransactionException duplicate)
        {
            // The confirmation flag is pre-set, so the next save sends ConfirmDuplicate = true and
            // the service accepts the duplicate. ResetEditorFeedback clears it again.
            ShowDuplicatePrompt = true;
            ConfirmDuplicate = true;
            EditorError = duplicate.Message + " Zaznacz potwierdzenie i zapisz ponownie.";
            RequestFocus(nameof(ConfirmDuplicate));
        }
        catch (TransactionValidationException exception)
        {
            EditorError = exception.Message;
            MapValidationFocus(exception.Message);
        }
        catch (Exception exception)
        {
            EditorError = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Asks for confirmation with a summary of the date, the signed amount, and the account and
    /// category when present. Only then does it delete through the service and reload. Failures
    /// only set Status.
    /// </summary>
    private async Task DeleteAsync()
    {
        if (SelectedItem is null)
        {
            return;
        }

        var culture = CultureInfo.GetCultureInfo("pl-PL");
        var summaryHighlights = new List<string>();
        if (!string.IsNullOrWhiteSpace(SelectedItem.AccountName))
        {
            summaryHighlights.Add("Konto: " + SelectedItem.AccountName);
        }

        if (!string.IsNullOrWhiteSpace(SelectedItem.CategoryName))
        {
            summaryHighlights.Add("Kategoria: " + SelectedItem.CategoryName);
        }

        if (!Ui.ConfirmDialog.Delete(
                "Sprawdź dane przed trwałym usunięciem wpisu.",
                "Usuwanie transakcji",
                "Usunąć tę transakcję?",
                "Usuń transakcję",
                null,
                null,
                "Transakcja zniknie z historii. Tej operacji nie można cofnąć.",
                summary: new ConfirmationDialogSummary(
                    "Data transakcji",
                    SelectedItem.TransactionDate.ToString("d MMMM yyyy", culture),
                    FormatListAmount(SelectedItem, culture),
                    summaryHighlights.Count > 0 ? string.Join(" · ", summaryHighlights) : null,
                    null,
                    null,
                    true,
                    ConfirmationBadgeTone.Success,
                    null,
                    ConfirmationSummaryLayout.InlineAmount)))
        {
            return;
        }

        // SelectedItem is cleared after the delete, because the row no longer exists once the list
        // reloads.
        IsBusy = true;
        try
        {
            await _transactionService.DeleteAsync(SelectedItem.Id);
            SelectedItem = null;
            await LoadAsync();
        }
        catch (Exception exception)
        {
            Status = "Usuwanie nie powiodło się: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Selects every visible row unless all are already selected, in which case it clears them all.
    /// Rows hidden by the search keep their state.
    /// </summary>
    private void ToggleSelectAllVisible()
    {
        if (VisibleItems.Count == 0)
        {
            return;
        }

        var selectAll = !VisibleItems.All(row => row.IsSelected);
        foreach (var row in VisibleItems)
        {
            row.IsSelected = selectAll;
        }

        NotifySelectionChanged();
    }

    /// <summary>
    /// Deletes every selected visible row after one confirmation. The selection is copied first,
    /// because LoadAsync rebuilds the rows.
    /// </summary>
    private async Task DeleteSelectedAsync()
    {
        var selected = VisibleItems.Where(row => row.IsSelected).ToList();
        if (selected.Count == 0)
        {
            Status = "Zaznacz transakcje do usunięcia.";
            return;
        }

        var count = selected.Count;
        var confirmed = Ui.ConfirmDialog.Show(
            "Usuwanie transakcji",
            FormatDeleteSelectedHeadline(count),
            "Z historii zostaną trwale usunięte zaznaczone transakcje z aktualnego widoku (po filtrach).",
            "Usuń zaznaczone",
            "Anuluj",
            "Tej operacji nie można cofnąć.");
        if (!confirmed)
        {
            return;
        }

        IsBusy = true;
        Status = $"Usuwanie {count} transakcji...";
        try
        {
            // Deletes run one at a time. If one fails, the earlier ones stay deleted, and the
            // catch reloads so the list shows what is actually left.
            foreach (var row in selected)
            {
                await _transactionService.DeleteAsync(row.Source.Id);
            }

            if (SelectedItem is not null && selected.Any(row => row.Source.Id == SelectedItem.Id))
            {
                SelectedItem = null;
            }

            await LoadAsync();
            Status = count == 1
                ? "Usunięto 1 zaznaczoną transakcję."
                : $"Usunięto {count} zaznaczonych transakcji.";
        }
        catch (Exception exception)
        {
            Status = "Usuwanie nie powiodło się: " + exception.Message;
            await LoadAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Row checkboxes call this through SelectionChanged, so the selection count and both selection
    /// commands follow each toggle.
    /// </summary>
    private void NotifySelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedVisibleCount));
        OnPropertyChanged(nameof(HasSelectedItems));
        DeleteSelectedCommand.NotifyCanExecuteChanged();
        ToggleSelectAllVisibleCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Uses the same Polish plural rule as FormatOperationsHint. Example: 3 gives "zaznaczone
    /// transakcje", and 12 or 25 give "zaznaczonych transakcji".
    /// </summary>
    private static string FormatDeleteSelectedHeadline(int count)
    {
        if (count == 1)
        {
            return "Usunąć 1 zaznaczoną transakcję?";
        }

        var word = count % 100 is not (>= 12 and <= 14)
            && count % 10 is >= 2 and <= 4
                ? "zaznaczone transakcje"
                : "zaznaczonych transakcji";
        return $"Usunąć {count} {word}?";
    }

    private void ResetCreateForm(bool preserveTypeAndAccount)
    {
        // The current values are captured first, because the setters below overwrite them. The
        // preserve flag decides whether they are restored.
        var type = SelectedType;
        var account = SelectedAccount;
        var destinationAccount = SelectedDestinationAccount;
        var destinationPortfolio = SelectedDestinationPortfolio;
        _editingId = null;
        ResetEditorFeedback();
        _syncCurrencyFromAccount = true;
        _syncDestinationCurrency = true;
        SelectedType = preserveTypeAndAccount ? type : "EXPENSE";
        OnPropertyChanged(nameof(EditorSubtitle));
        AmountText = string.Empty;
        TransactionDate = _timeProvider.GetLocalNow().DateTime.Date;
        SelectedAccount = preserveTypeAndAccount ? account ?? Accounts.FirstOrDefault() : Accounts.FirstOrDefault();
        SelectedCategory = null;
        SelectedProject = NoLinkOption;
        SelectedGoal = NoLinkOption;
        SelectedAsset = NoLinkOption;
        SelectedInsurance = NoLinkOption;
        SelectedDestinationAccount = preserveTypeAndAccount ? destinationAccount : null;
        SelectedDestinationPortfolio = preserveTypeAndAccount ? destinationPortfolio : null;
        // These are called explicitly because the setters above skip the currency sync when the
        // selection object did not change. Example: when save-and-next keeps the same account, the
        // currency would otherwise not be re-derived.
        ApplyAccountCurrency();
        Description = Tags = Payee = string.Empty;
        _fxRateText = string.Empty;
        OnPropertyChanged(nameof(FxRateText));
        SetDestinationAmountText(string.Empty);
        _syncDestinationAmountFromFx = true;
        ApplyDestinationCurrency();
        RefreshEditorCategories();
        OnPropertyChanged(nameof(CanSaveAndNext));
        NotifyCommands();
    }

    /// <summary>
    /// Reuses the open window and only brings it forward with the new title, or creates one with
    /// this view model as DataContext. IsEditorOpen is set first, so the save commands are enabled
    /// by the time the window appears.
    /// </summary>
    private void ShowEditorWindow()
    {
        IsEditorOpen = true;
        if (_editorWindow is not null)
        {
            _editorWindow.Title = EditorTitle;
            if (!_editorWindow.IsVisible)
            {
                _editorWindow.Show();
            }

            _editorWindow.Activate();
            _editorWindow.Focus();
            return;
        }

        // The main window is preferred as the owner; the second resolver is a fallback when no
        // main window is found.
        var owner = WindowOwner.ResolveMain() ?? WindowOwner.Resolve();
        _editorWindow = new TransactionEditorWindow
        {
            Owner = owner,
            DataContext = this
        };
        _editorWindow.Closed += OnEditorWindowClosed;
        _editorWindow.Show();
        _editorWindow.Activate();
    }

    /// <summary>
    /// Closed runs whether the window is closed by the user or by code. The handler unhooks itself
    /// and drops the reference, so a closed window is never reused. It resets the editor state and
    /// gives activation back to the owner.
    /// </summary>
    private void OnEditorWindowClosed(object? sender, EventArgs e)
    {
        Window? owner = null;
        if (_editorWindow is not null)
        {
            owner = _editorWindow.Owner;
            _editorWindow.Closed -= OnEditorWindowClosed;
            _editorWindow = null;
        }

        IsEditorOpen = false;
        ResetEditorFeedback();
        NotifyCommands();
        WindowOwner.Activate(owner);
    }

    /// <summary>
    /// With a window open, Close raises Closed, and OnEditorWindowClosed does the cleanup. Without
    /// one, the state is reset directly.
    /// </summary>
    private void CloseEditorWindow()
    {
        if (_editorWindow is not null)
        {
            _editorWindow.Close();
            return;
        }

        IsEditorOpen = false;
        ResetEditorFeedback();
    }

    private void ClearFieldErrors()
    {
        AmountFieldError = null;
        AccountFieldError = null;
        FocusField = null;
    }

    private void ResetEditorFeedback()
    {
        ClearFieldErrors();
        ShowDuplicatePrompt = false;
        EditorError = null;
        ConfirmDuplicate = false;
    }

    /// <summary>
    /// The view reacts to changes of FocusField. Asking for the field that is already set would
    /// raise nothing, so the value is first pushed to null to force a second notification.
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
    /// Maps a service validation message to a field by substring: "kwot" marks the amount field,
    /// and "konto" or "account" marks the account field. Other messages are shown only in
    /// EditorError.
    /// </summary>
    private void MapValidationFocus(string message)
    {
        if (message.Contains("kwot", StringComparison.OrdinalIgnoreCase))
        {
            AmountFieldError = message;
            RequestFocus("Amount");
            return;
        }

        if (message.Contains("konto", StringComparison.OrdinalIgnoreCase)
            || message.Contains("account", StringComparison.OrdinalIgnoreCase))
        {
            AccountFieldError = message;
            RequestFocus("Account");
        }
    }

    /// <summary>
    /// A blank account currency falls back to PLN. For non-transfers the destination currency
    /// mirrors the source, because no second currency applies. Both flags are set back to
    /// automatic.
    /// </summary>
    private void ApplyAccountCurrency()
    {
        var currency = string.IsNullOrWhiteSpace(SelectedAccount?.Extra)
            ? "PLN"
            : SelectedAccount.Extra.Trim().ToUpperInvariant();
        SetCurrency(currency);
        _syncCurrencyFromAccount = true;

        if (!IsTransfer)
        {
            SetDestinationCurrency(currency);
            _syncDestinationCurrency = true;
        }
    }

    /// <summary>
    /// Does nothing without a destination account. An account with no currency inherits the source
    /// currency, which makes the transfer same-currency and skips conversion.
    /// </summary>
    private void ApplyDestinationCurrency()
    {
        if (SelectedDestinationAccount is null)
        {
            return;
        }

        var currency = string.IsNullOrWhiteSpace(SelectedDestinationAccount.Extra)
            ? Currency
            : SelectedDestinationAccount.Extra.Trim().ToUpperInvariant();
        SetDestinationCurrency(currency);
        _syncDestinationCurrency = true;
        RecalculateDestinationAmountFromFx();
    }

    /// <summary>
    /// Chooses the destination currency of a loaded transaction. A portfolio target uses the source
    /// currency. No target uses the stored destination currency or the source currency. An account
    /// target uses that account's currency, or the source currency when the account has none.
    /// </summary>
    private void ApplyLoadedDestinationCurrency(TransactionListItem item)
    {
        if (SelectedDestinationPortfolio is not null)
        {
            SetDestinationCurrency(item.Currency);
            _syncDestinationCurrency = true;
            return;
        }

        if (SelectedDestinationAccount is null)
        {
            SetDestinationCurrency(string.IsNullOrWhiteSpace(item.DestinationCurrency)
                ? item.Currency
                : item.DestinationCurrency.Trim().ToUpperInvariant());
            _syncDestinationCurrency = true;
            return;
        }

        var currency = string.IsNullOrWhiteSpace(SelectedDestinationAccount.Extra)
            ? item.Currency
            : SelectedDestinationAccount.Extra.Trim().ToUpperInvariant();
        SetDestinationCurrency(currency);
        _syncDestinationCurrency = true;
    }

    /// <summary>
    /// Runs only in automatic mode, for a cross-currency transfer, with a positive amount and a
    /// positive rate; otherwise the destination amount is left unchanged.
    /// </summary>
    private void RecalculateDestinationAmountFromFx()
    {
        if (!_syncDestinationAmountFromFx || !IsCrossCurrencyTransfer())
        {
            return;
        }

        if (!TryParseEditorDecimal(AmountText, out var amount) || amount <= 0)
        {
            return;
        }

        if (!TryParseEditorDecimal(FxRateText, out var fxRate) || fxRate <= 0)
        {
            return;
        }

        // The rate is read as PLN per unit of the foreign currency, so a PLN source is divided and
        // any other source is multiplied. Example: 400 PLN at 4 gives 100.00; 100 EUR at 4.3 gives
        // 430.00; 10 PLN at 3 gives 3.33.
        var converted = NormalizeCurrencyCode(Currency) == "PLN"
            ? amount / fxRate
            : amount * fxRate;
        var rounded = Math.Round(converted, 2, MidpointRounding.AwayFromZero);
        SetDestinationAmountText(rounded.ToString(CultureInfo.InvariantCulture));
        _syncDestinationAmountFromFx = true;
    }

    /// <summary>
    /// Only a transfer to an account can be cross-currency; portfolio targets are excluded. Blank
    /// codes count as PLN, so a blank code and "PLN" count as the same currency.
    /// </summary>
    private bool IsCrossCurrencyTransfer() =>
        IsTransfer
        && SelectedDestinationAccount is not null
        && !string.Equals(
            NormalizeCurrencyCode(Currency),
            NormalizeCurrencyCode(DestinationCurrency),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Treats blank as PLN and compares codes in uppercase without surrounding spaces, so " eur"
    /// and "EUR" match.
    /// </summary>
    private static string NormalizeCurrencyCode(string? currency) =>
        string.IsNullOrWhiteSpace(currency) ? "PLN" : currency.Trim().ToUpperInvariant();

    private static bool TryParseEditorDecimal(string? text, out decimal value) =>
        decimal.TryParse((text ?? string.Empty).Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// These helpers write the backing field and raise the change directly. Going through the
    /// public setters would flip the sync flags and mark code-made values as user edits.
    /// </summary>
    private void SetCurrency(string currency)
    {
        _currency = currency;
        OnPropertyChanged(nameof(Currency));
    }

    private void SetDestinationCurrency(string currency)
    {
        _destinationCurrency = currency;
        OnPropertyChanged(nameof(DestinationCurrency));
    }

    private void SetDestinationAmountText(string value)
    {
        _destinationAmountText = value;
        OnPropertyChanged(nameof(DestinationAmountText));
    }

    /// <summary>
    /// Loads the options only when Accounts is empty; otherwise the lists from the last LoadAsync
    /// are reused as they are.
    /// </summary>
    private async Task EnsureOptionsAsync()
    {
        if (Accounts.Count > 0)
        {
            return;
        }

        var options = await _transactionService.GetFormOptionsAsync();
        foreach (var account in options.Accounts)
        {
            Accounts.Add(account);
        }

        foreach (var portfolio in options.Portfolios)
        {
            Portfolios.Add(portfolio);
        }

        foreach (var category in options.Categories)
        {
            Categories.Add(category);
        }

        await LoadProjectGoalAndAssetOptionsAsync();
        RebuildEditorLinkOptions();
    }

    /// <summary>
    /// Each linked area is loaded in its own try block, so a failure in one still lets the others
    /// fill. Each area is queried only when its service reports that its schema is ready.
    /// </summary>
    private async Task LoadProjectGoalAndAssetOptionsAsync()
    {
        try
        {
            if (await _projectService.IsSchemaReadyAsync())
            {
                foreach (var project in (await _projectService.GetOverviewAsync()).Items.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    // The lookup ids are int, so only projects whose id fits in int are offered;
                    // the range check keeps the cast from overflowing.
                    if (project.Id is <= int.MaxValue and >= int.MinValue)
                    {
                        Projects.Add(new TransactionLookupOption((int)project.Id, project.Name));
                    }
                }
            }
        }
        catch
        {
            // Stary schemat bazy nie powinien blokować dodawania transakcji.
        }

        try
        {
            if (await _goalService.IsSchemaReadyAsync())
            {
                foreach (var scope in GoalScopes.All)
                {
                    foreach (var goal in (await _goalService.ListAsync(scope)).OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase))
                    {
                        Goals.Add(new TransactionLookupOption(goal.Id, FormatGoalFilterLabel(goal), goal.Scope));
                    }
                }
            }
        }
        catch
        {
            // Stary schemat bazy nie powinien blokować dodawania transakcji.
        }

        try
        {
            if (await _assetService.IsSchemaReadyAsync())
            {
                // Only items of kind "asset" are offered. Active ones come first, inactive ones
                // are labelled as such, and the type label is kept in Extra.
                foreach (var asset in (await _assetService.GetOverviewAsync()).Items
                             .Where(item => string.Equals(item.Kind, "asset", StringComparison.OrdinalIgnoreCase))
                             .OrderByDescending(item => item.IsActive)
                             .ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    if (asset.Id is <= int.MaxValue and >= int.MinValue)
                    {
                        var assetLabel = asset.IsActive ? asset.Name : $"{asset.Name} (nieaktywny)";
                        Assets.Add(new TransactionLookupOption((int)asset.Id, assetLabel, asset.TypeLabel));
                    }
                }
            }
        }
        catch
        {
            // Stary schemat bazy nie powinien blokować dodawania transakcji.
        }

        try
        {
            if (await _insuranceService.IsSchemaReadyAsync())
            {
                foreach (var insurance in (await _insuranceService.ListAsync(new InsuranceListFilters())).OrderByDescending(item => item.IsActive).ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    if (insurance.Id is <= int.MaxValue and >= int.MinValue)
                    {
                        var insuranceLabel = insurance.IsActive ? insurance.Name : $"{insurance.Name} (nieaktywne)";
                        Insurances.Add(new TransactionLookupOption((int)insurance.Id, insuranceLabel, insurance.TypeLabel));
                    }
                }
            }
        }
        catch
        {
            // Stary schemat bazy nie powinien blokować dodawania transakcji.
        }
    }

    /// <summary>
    /// Rebuilds each editor list as NoLinkOption followed by the current lookup items, so the
    /// editor's first entry is always "no link".
    /// </summary>
    private void RebuildEditorLinkOptions()
    {
        EditorProjects.Clear();
        EditorProjects.Add(NoLinkOption);
        foreach (var project in Projects)
        {
            EditorProjects.Add(project);
        }

        EditorGoals.Clear();
        EditorGoals.Add(NoLinkOption);
        foreach (var goal in Goals)
        {
            EditorGoals.Add(goal);
        }

        EditorAssets.Clear();
        EditorAssets.Add(NoLinkOption);
        foreach (var asset in Assets)
        {
            EditorAssets.Add(asset);
        }

        EditorInsurances.Clear();
        EditorInsurances.Add(NoLinkOption);
        foreach (var insurance in Insurances)
        {
            EditorInsurances.Add(insurance);
        }
    }

    /// <summary>
    /// NoLinkOption has id 0, so a zero or negative id, and null, all map to "no link".
    /// </summary>
    private static long? ResolveOptionalLinkId(TransactionLookupOption? option)
    {
        return option is { Id: > 0 } ? option.Id : null;
    }

    private static int? ResolveOptionalGoalId(TransactionLookupOption? option)
    {
        return option is { Id: > 0 } ? option.Id : null;
    }

    private static string? ResolveOptionalGoalScope(TransactionLookupOption? option)
    {
        return option is { Id: > 0 } ? option.Extra : null;
    }

    /// <summary>
    /// Every scope other than "STRATEGIC" is labelled short-term, so the label reads "Name
    /// (strategiczny)" or "Name (krótkoterminowy)".
    /// </summary>
    private static string FormatGoalFilterLabel(GoalListItem goal)
    {
        var scopeLabel = string.Equals(goal.Scope, "STRATEGIC", StringComparison.OrdinalIgnoreCase)
            ? "strategiczny"
            : "krótkoterminowy";
        return $"{goal.Name} ({scopeLabel})";
    }

    /// <summary>
    /// A single shared option with id 0 means "no link". Every editor list holds this same
    /// instance, so it stays selectable after the lists are rebuilt.
    /// </summary>
    private static readonly TransactionLookupOption NoLinkOption = new(0, "—");

    /// <summary>
    /// A transfer may use any category. Other types show only categories whose Extra equals the
    /// type code. The list is sorted by name with Polish, case-insensitive rules.
    /// </summary>
    private void RefreshEditorCategories()
    {
        EditorCategories.Clear();
        var culture = CultureInfo.GetCultureInfo("pl-PL");
        foreach (var category in Categories
                     .Where(category => SelectedType.Equals("TRANSFER", StringComparison.OrdinalIgnoreCase)
                                        || string.Equals(category.Extra, SelectedType, StringComparison.OrdinalIgnoreCase))
                     .OrderBy(category => category.Name, StringComparer.Create(culture, true)))
        {
            EditorCategories.Add(category);
        }
    }

    /// <summary>
    /// Filled once with the current year minus five through the current year plus one, seven
    /// entries in all. Later loads keep the list.
    /// </summary>
    private void EnsureYears()
    {
        if (Years.Count > 0)
        {
            return;
        }

        var currentYear = _timeProvider.GetLocalNow().Year;
        for (var year = currentYear - 5; year <= currentYear + 1; year++)
        {
            Years.Add(year);
        }
    }

    /// <summary>
    /// Re-queries every command's CanExecute. It is called after changes to IsBusy, IsEditorOpen or
    /// SelectedItem, and after a form reset.
    /// </summary>
    private void NotifyCommands()
    {
        RefreshCommand.NotifyCanExecuteChanged();
        NewCommand.NotifyCanExecuteChanged();
        EditCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        DeleteSelectedCommand.NotifyCanExecuteChanged();
        ToggleSelectAllVisibleCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        SaveAndNextCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Maps income to "success" and expense to "danger"; every other type, including transfers, is
    /// "neutral". The comparison ignores case.
    /// </summary>
    private static string ToneFromType(string type) => type.ToUpperInvariant() switch
    {
        "INCOME" => "success",
        "EXPENSE" => "danger",
        _ => "neutral"
    };

    /// <summary>
    /// Expenses get "−", income gets "+", and transfers get no sign. The amount uses two decimals
    /// in the given culture, e.g. an expense of 12.5 PLN gives "−12,50 PLN" in pl-PL.
    /// </summary>
    private static string FormatSigned(string type, decimal amount, string currency, CultureInfo culture)
    {
        var sign = type.Equals("EXPENSE", StringComparison.OrdinalIgnoreCase) ? "−"
            : type.Equals("INCOME", StringComparison.OrdinalIgnoreCase) ? "+"
            : string.Empty;
        return sign + amount.ToString("N2", culture) + " " + currency;
    }

    /// <summary>
    /// A transfer shows its destination side when a positive destination amount and a currency are
    /// stored, so a 100 EUR transfer converted to 430 PLN is listed as "430,00 PLN". Otherwise the
    /// source amount is shown.
    /// </summary>
    private static string FormatListAmount(TransactionListItem item, CultureInfo culture)
    {
        var amount = item.Amount;
        var currency = item.Currency;
        if (item.Type.Equals("TRANSFER", StringComparison.OrdinalIgnoreCase)
            && item.DestinationAmount is { } destinationAmount
            && destinationAmount > 0
            && !string.IsNullOrWhiteSpace(item.DestinationCurrency))
        {
            amount = destinationAmount;
            currency = item.DestinationCurrency.Trim().ToUpperInvariant();
        }

        return FormatSigned(item.Type, amount, currency, culture);
    }

    private static string FormatNet(IReadOnlyList<TransactionCurrencyTotals> byCurrency, CultureInfo culture) =>
        "Suma " + FormatCurrencyBreakdown(byCurrency, item => item.TotalIncome - item.TotalExpense, signed: true, culture);

    /// <summary>
    /// With no totals it returns "0,00 PLN", so an empty period still shows a value. Otherwise it
    /// joins one part per currency with " · ". Signed mode writes the absolute value with "+" or
    /// "−", and zero gets no sign.
    /// </summary>
    private static string FormatCurrencyBreakdown(
        IReadOnlyList<TransactionCurrencyTotals> byCurrency,
        Func<TransactionCurrencyTotals, decimal> selector,
        bool signed,
        CultureInfo culture)
    {
        if (byCurrency.Count == 0)
        {
            return "0,00 PLN";
        }

        var parts = byCurrency.Select(item =>
        {
            var value = selector(item);
            if (!signed)
            {
                return value.ToString("N2", culture) + " " + item.Currency;
            }

            var sign = value < 0 ? "−" : value > 0 ? "+" : string.Empty;
            return sign + Math.Abs(value).ToString("N2", culture) + " " + item.Currency;
        }).ToList();

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// A single currency takes its tone from the sign of its net. With none, or with several, the
    /// result is neutral, because nets in different currencies cannot be added.
    /// </summary>
    private static string ToneFromCurrencyNets(IReadOnlyList<decimal> nets)
    {
        if (nets.Count == 1)
        {
            return UiTone.FromSigned(nets[0]);
        }

        return "neutral";
    }

    /// <summary>
    /// Builds the row texts used for display and search. For ordinary types, the title is the
    /// payee, then the description, then "—". The meta text starts with " · " and repeats account
    /// and category, so the search finds them.
    /// </summary>
    private static (string Details, string Account, string Category, string Meta) FormatRowLabels(TransactionListItem item)
    {
        var account = string.IsNullOrWhiteSpace(item.AccountName) ? "—" : item.AccountName.Trim();
        var category = string.IsNullOrWhiteSpace(item.CategoryName) ? "—" : item.CategoryName.Trim();
        var payeeDescription = FirstNonEmpty(item.Payee, item.Description);

        // For transfers the account slot shows the route "A → B". If there is no payee or
        // description, the route becomes the title and is not repeated in the meta text. Example:
        // no payee and no category give title "A → B" with empty meta.
        if (item.Type.Equals("TRANSFER", StringComparison.OrdinalIgnoreCase))
        {
            var destination = string.IsNullOrWhiteSpace(item.DestinationAccountName) ? "—" : item.DestinationAccountName.Trim();
            var route = account + " → " + destination;
            var title = payeeDescription ?? route;
            var metaParts = new List<string>();
            if (payeeDescription is not null)
            {
                metaParts.Add(route);
            }

            if (!string.IsNullOrWhiteSpace(item.CategoryName))
            {
                metaParts.Add(item.CategoryName.Trim());
            }

            var searchMeta = metaParts.Count > 0 ? " · " + string.Join(" · ", metaParts) : string.Empty;
            return (title, route, category, searchMeta);
        }

        return (
            payeeDescription ?? "—",
            account,
            category,
            " · " + account + " · " + category);
    }

    /// <summary>
    /// Returns the first value that is not blank, trimmed, or null when all are blank, so a
    /// whitespace-only payee falls through to the description.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return null;
    }
}
