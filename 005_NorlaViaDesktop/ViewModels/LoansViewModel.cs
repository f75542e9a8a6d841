/*
 * Backs the loans screen: it loads loan rows and portfolio KPIs from ILoanService and drives four
 * child windows (loan editor, payment entry, payment history and overpayment simulation), each
 * through its own EditorWindowSession. Every Show*Window method first closes the other three and
 * sets its own Is*Open flag. Those flags, IsBusy and the current selections feed the CanExecute
 * lambdas that NotifyCommands refreshes. Form input is held as text and parsed only when needed,
 * with dates kept as yyyy-MM-dd strings behind DateTime? properties for the pickers. After each
 * write the code reloads the loan detail or the whole list, so the figures shown come from the
 * service.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Finance;
using NorlaVia.Desktop.Ui;
using NorlaVia.Desktop.Views;

namespace NorlaVia.Desktop.ViewModels;

public sealed partial class LoansViewModel : ObservableObject
{
    /// <summary>
    /// Polish culture used for every N2 money string and every d.MM.yyyy display date, and as one
    /// of the two cultures tried when parsing typed amounts. Stored date text uses the invariant
    /// culture instead.
    /// </summary>
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");
    private readonly ILoanService _loanService;
    /// <summary>
    /// Supplies today's date for the payment, simulation, rate and holiday defaults and for the
    /// fallback start date of an initial rate. Going through the injected TimeProvider lets the
    /// current date be substituted.
    /// </summary>
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// There is one session per child window. The Close* methods check the session's IsOpen: when a
    /// window is up they only close it, otherwise they reset the matching state themselves.
    /// </summary>
    private readonly EditorWindowSession _editorSession = new();
    private readonly EditorWindowSession _paymentSession = new();
    private readonly EditorWindowSession _historySession = new();
    private readonly EditorWindowSession _simulationSession = new();
    private string _status = string.Empty;
    private string _summaryText = string.Empty;
    /// <summary>
    /// KPI texts start as a dash placeholder and are set back to it when the schema check in
    /// LoadAsync fails.
    /// </summary>
    private string _activeKpi = "—";
    private string _outstandingKpi = "—";
    private string _outstandingTone = "neutral";
    private string _totalPrincipalPaidKpi = "—";
    private string _paidKpi = "—";
    private string _rateKpi = "—";
    private double _detailProgressRatio;
    private string _detailProgressTone = "neutral";
    private bool _isBusy;
    private bool _isEditorOpen;
    private bool _isPaymentOpen;
    private bool _isHistoryOpen;
    private bool _isSimulationOpen;
    private string _historyTitle = "Historia spłat";
    private string _historyPrincipalKpi = "—";
    private string _historyInterestKpi = "—";
    private string _historyEmptyText = string.Empty;
    private string? _editorError;
    private string? _productNameFieldError;
    private string? _bankNameFieldError;
    private string? _contractNumberFieldError;
    private string? _amountFieldError;
    private string? _termFieldError;
    private string? _rateFieldError;
    private string? _accountFieldError;
    private string? _firstDueFieldError;
    private string? _maturityFieldError;
    private string? _focusField;
    private LoanListItem? _selectedItem;
    private long? _editingLoanId;
    /// <summary>
    /// Outstanding balance of the loan shown in the editor. PopulateEditor copies it from the
    /// detail and OpenNew sets it to zero. StatusLabel reads it, so an active loan with a balance
    /// of 0 or less is labelled as paid off.
    /// </summary>
    private decimal _editorOutstanding;
    private string _outstandingSummaryText = "Brak danych";
    private string _paidSummaryText = "Brak danych";
    private string _rateSummaryText = "Brak danych";
    private string _nextInstallmentSummaryText = "Brak danych";
    /// <summary>
    /// While this is true, the MaturityDate setter writes the text silently: it neither flags a
    /// user edit nor clears the maturity error. It is raised only around code-driven assignments in
    /// OpenNew, PopulateEditor and SyncMaturityFromTerm, and is lowered right after each one.
    /// </summary>
    private bool _suppressMaturityAuto;
    /// <summary>
    /// Once this is true, changes to the term or the first due date no longer recompute the
    /// maturity date. Any MaturityDate assignment made while suppression is off sets it.
    /// PopulateEditor sets it so a loaded loan keeps its stored maturity, and OpenNew clears it.
    /// </summary>
    private bool _maturityUserEdited;
    /// <summary>
    /// Typed initial rate. It is checked and applied only for a new loan; for an existing loan
    /// PopulateEditor fills it with the current rate for display only.
    /// </summary>
    private string _interestRateText = string.Empty;
    private TransactionLookupOption? _repaymentAccount;
    private string _contractNumber = string.Empty;
    private string _productName = string.Empty;
    private string _bankName = string.Empty;
    /// <summary>
    /// These defaults match the values OpenNew assigns, so a fresh instance and a reset editor
    /// start with the same form.
    /// </summary>
    private string _loanType = "Kredyt hipoteczny";
    private string _installmentType = "EQUAL";
    private string _amountGrantedText = string.Empty;
    private string _termMonthsText = "360";
    private string _commissionText = string.Empty;
    private string _note = string.Empty;
    private string _firstDueText = string.Empty;
    private string _maturityText = string.Empty;
    private string _signedText = string.Empty;
    private bool _isActive = true;
    private string _rateValidFromText = string.Empty;
    private string _rateValueText = string.Empty;
    private string _rateNote = string.Empty;
    private string _holidayFromText = string.Empty;
    private string _holidayToText = string.Empty;
    private string _holidayNote = string.Empty;
    private string _detailKpis = string.Empty;
    private string _simulationSummary = string.Empty;
    private string? _simulationError;
    private bool _hasSimulationResult;
    /// <summary>
    /// Raised only by MarkSimulationStale while a result exists, and cleared by each successful run
    /// and by each reset. Together with HasSimulationResult it drives the stale banner.
    /// </summary>
    private bool _simulationNeedsRecalculation;
    private string _simulationLoanTitle = string.Empty;
    private string _simulationAsOfText = string.Empty;
    private string _simulationInterestMethod = "MONTHLY";
    private string _simulationDraftAmountText = string.Empty;
    private string _simulationDraftMode = "REDUCE_TERM";
    private string _simulationDraftDateText = string.Empty;
    private string _simulationBaseInterestText = "—";
    private string _simulationBaseEndText = "—";
    private string _simulationScenarioInterestText = "—";
    private string _simulationScenarioEndText = "—";
    private string _simulationInterestSavedText = "—";
    private string _simulationShorteningText = "—";
    /// <summary>
    /// Overpayment row currently loaded into the draft fields. While it is set,
    /// AddSimulationOverpayment replaces this row in place instead of appending a new one.
    /// </summary>
    private LoanSimOverpaymentRow? _editingSimulationOverpayment;
    private int _simulationScheduleTabIndex;
    private LoanSimOverpaymentRow? _selectedSimulationOverpayment;
    private TransactionLookupOption? _paymentAccount;
    private string _paymentKind = "PLAN";
    private DateTime? _paymentDate;
    private string _paymentPrincipalText = string.Empty;
    private string _paymentInterestText = string.Empty;
    private string _paymentDescription = "Spłata kredytu";
    /// <summary>
    /// Amounts parsed from the payment text fields. RecalculatePaymentAmounts refreshes them on
    /// every change and ValidatePaymentForm does so again on save; text that does not parse counts
    /// as 0.
    /// </summary>
    private decimal _paymentPrincipal;
    private decimal _paymentInterest;
    private decimal _paymentTotal;
    private bool _canSavePayment;
    private string? _paymentAccountFieldError;
    private string? _paymentDateFieldError;
    private string? _paymentPrincipalFieldError;
    private string? _paymentInterestFieldError;
    private string? _paymentAmountError;
    private string? _paymentEditorError;

    /// <summary>
    /// Display rows built by LoanRow.From. Each row keeps its LoanListItem in Source, which
    /// OpenLoanAsync searches by id.
    /// </summary>
    public ObservableCollection<LoanRow> Items { get; } = [];
    public ObservableCollection<UiCodeOption> LoanTypeOptions { get; } = [];
    public ObservableCollection<UiCodeOption> InstallmentTypeOptions { get; } =
        new(FinanceLabels.LoanInstallmentTypeOptions);
    public ObservableCollection<TransactionLookupOption> Accounts { get; } = [];
    /// <summary>Kategorie wydatków spłat (rata/nadpłata × kapitał/odsetki) — z nich liczy się spłacony kapitał.</summary>
    public ObservableCollection<TransactionLookupOption> ExpenseCategories { get; } = [];
    /// <summary>
    /// Plain auto-properties with no change notification of their own. SelectLoanCategories assigns
    /// them by id from ExpenseCategories and raises the notifications itself. SaveAsync sends their
    /// ids, or null when nothing is chosen.
    /// </summary>
    public TransactionLookupOption? InstallmentPrincipalCategory { get; set; }
    public TransactionLookupOption? InstallmentInterestCategory { get; set; }
    public TransactionLookupOption? PrepayPrincipalCategory { get; set; }
    public TransactionLookupOption? PrepayInterestCategory { get; set; }
    /// <summary>
    /// PopulateEditor clears Rates, Holidays and Payments and refills them from the LoanDetail
    /// after every load and after every rate or holiday change.
    /// </summary>
    public ObservableCollection<LoanRateItem> Rates { get; } = [];
    public ObservableCollection<LoanHolidayItem> Holidays { get; } = [];
    public ObservableCollection<LoanPaymentItem> Payments { get; } = [];
    public ObservableCollection<LoanPaymentHistoryRow> HistoryItems { get; } = [];
    /// <summary>
    /// Holds at most the first 12 rows of the detail's projected schedule.
    /// </summary>
    public ObservableCollection<LoanScheduleRowItem> ScheduleRows { get; } = [];
    public ObservableCollection<UiCodeOption> PaymentKindOptions { get; } =
        new(FinanceLabels.LoanPaymentKindOptions);
    public ObservableCollection<UiCodeOption> SimulationInterestMethodOptions { get; } =
        new(FinanceLabels.LoanInterestMethodOptions);
    public ObservableCollection<UiCodeOption> SimulationOverpaymentModeOptions { get; } =
        new(FinanceLabels.LoanOverpaymentModeOptions);
    /// <summary>
    /// Hypothetical overpayments kept only in this view model. They are sent as input on every
    /// simulation run and cleared each time the simulation window opens.
    /// </summary>
    public ObservableCollection<LoanSimOverpaymentRow> SimulationOverpayments { get; } = [];
    public ObservableCollection<LoanScheduleRowItem> SimulationBaseRows { get; } = [];
    public ObservableCollection<LoanScheduleRowItem> SimulationScenarioRows { get; } = [];
    /// <summary>
    /// These selections raise no change notification. DeleteRateCommand and DeleteHolidayCommand
    /// test them, and the enabled state of those commands is refreshed only when NotifyCommands
    /// runs.
    /// </summary>
    public LoanRateItem? SelectedRate { get; set; }
    public LoanHolidayItem? SelectedHoliday { get; set; }

    /// <summary>
    /// Builds all commands up front. Each CanExecute lambda reads IsBusy, an Is*Open flag,
    /// CanSavePayment or a current selection. The setters of most of those properties notify the
    /// commands, so buttons follow the state without the view repeating the rules.
    /// </summary>
    public LoansViewModel(ILoanService loanService, TimeProvider timeProvider)
    {
        _loanService = loanService;
        _timeProvider = timeProvider;
        LoadCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        NewCommand = new RelayCommand(OpenNew, () => !IsBusy);
        EditCommand = new AsyncRelayCommand(OpenEditAsync, () => !IsBusy && SelectedItem is not null);
        DeleteCommand = new AsyncRelayCommand(DeleteAsync, () => !IsBusy && SelectedItem is not null);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => !IsBusy && IsEditorOpen);
        CancelCommand = new RelayCommand(CloseEditor, () => IsEditorOpen && !IsBusy);
        AddRateCommand = new AsyncRelayCommand(AddRateAsync, () => !IsBusy);
        DeleteRateCommand = new AsyncRelayCommand(DeleteRateAsync, () => !IsBusy && SelectedRate is not null);
        AddHolidayCommand = new AsyncRelayCommand(AddHolidayAsync, () => !IsBusy);
        DeleteHolidayCommand = new AsyncRelayCommand(DeleteHolidayAsync, () => !IsBusy && SelectedHoliday is not null);
        OpenPaymentCommand = new AsyncRelayCommand(
            OpenPaymentAsync,
            () => !IsBusy && SelectedItem is not null);
        // The history and simulation commands take a parameter so a list row can pass its own
        // LoanListItem. A null parameter, or one of another type, falls back to SelectedItem.
        OpenHistoryCommand = new AsyncRelayCommand<object?>(
            OpenHistoryAsync,
            _ => !IsBusy);
        OpenSimulationCommand = new AsyncRelayCommand<object?>(
            OpenSimulationAsync,
            _ => !IsBusy);
        CloseHistoryCommand = new RelayCommand(CloseHistory, () => IsHistoryOpen && !IsBusy);
        CloseSimulationCommand = new RelayCommand(CloseSimulation, () => IsSimulationOpen && !IsBusy);
        AddSimulationOverpaymentCommand = new RelayCommand(AddSimulationOverpayment, () => IsSimulationOpen && !IsBusy);
        EditSimulationOverpaymentCommand = new RelayCommand(EditSimulationOverpayment, () => IsSimulationOpen && !IsBusy && SelectedSimulationOverpayment is not null);
        CopySimulationOverpaymentToNextMonthCommand = new RelayCommand(CopySimulationOverpaymentToNextMonth, () => IsSimulationOpen && !IsBusy && SelectedSimulationOverpayment is not null);
        RemoveSimulationOverpaymentCommand = new RelayCommand(RemoveSimulationOverpayment, () => IsSimulationOpen && !IsBusy && SelectedSimulationOverpayment is not null);
        RunSimulationCommand = new AsyncRelayCommand(RunSimulationAsync, () => IsSimulationOpen && !IsBusy);
        // Besides needing the payment window open, saving needs CanSavePayment, which
        // RecalculatePaymentAmounts updates as the user types.
        SavePaymentCommand = new AsyncRelayCommand(
            SavePaymentAsync,
            () => !IsBusy && IsPaymentOpen && CanSavePayment);
        CancelPaymentCommand = new RelayCommand(
            ClosePayment,
            () => IsPaymentOpen && !IsBusy);
    }

    public IAsyncRelayCommand LoadCommand { get; }
    public IRelayCommand NewCommand { get; }
    public IAsyncRelayCommand EditCommand { get; }
    public IAsyncRelayCommand DeleteCommand { get; }
    public IAsyncRelayCommand SaveCommand { get; }
    public IRelayCommand CancelCommand { get; }
    public IAsyncRelayCommand AddRateCommand { get; }
    public IAsyncRelayCommand DeleteRateCommand { get; }
    public IAsyncRelayCommand AddHolidayCommand { get; }
    public IAsyncRelayCommand DeleteHolidayCommand { get; }
    public IAsyncRelayCommand OpenPaymentCommand { get; }
    public IAsyncRelayCommand<object?> OpenHistoryCommand { get; }
    public IAsyncRelayCommand<object?> OpenSimulationCommand { get; }
    public IRelayCommand CloseHistoryCommand { get; }
    public IRelayCommand CloseSimulationCommand { get; }
    public IRelayCommand AddSimulationOverpaymentCommand { get; }
    public IRelayCommand EditSimulationOverpaymentCommand { get; }
    public IRelayCommand CopySimulationOverpaymentToNextMonthCommand { get; }
    public IRelayCommand RemoveSimulationOverpaymentCommand { get; }
    public IAsyncRelayCommand RunSimulationCommand { get; }
    public IAsyncRelayCommand SavePaymentCommand { get; }
    public IRelayCommand CancelPaymentCommand { get; }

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

    public string ActiveKpi
    {
        get => _activeKpi;
        private set => SetProperty(ref _activeKpi, value);
    }

    public string OutstandingKpi
    {
        get => _outstandingKpi;
        private set => SetProperty(ref _outstandingKpi, value);
    }

    public string OutstandingTone
    {
        get => _outstandingTone;
        private set => SetProperty(ref _outstandingTone, value);
    }

    public string TotalPrincipalPaidKpi
    {
        get => _totalPrincipalPaidKpi;
        private set => SetProperty(ref _totalPrincipalPaidKpi, value);
    }

    /// <summary>
    /// Derived from Items.Count without observing the collection, so LoadAsync raises its change
    /// explicitly after refilling Items.
    /// </summary>
    public bool HasItems => Items.Count > 0;
    public bool ShowEmptyState => !HasItems && !IsBusy;

    public string PaidKpi
    {
        get => _paidKpi;
        private set => SetProperty(ref _paidKpi, value);
    }

    public string RateKpi
    {
        get => _rateKpi;
        private set => SetProperty(ref _rateKpi, value);
    }

    public double DetailProgressRatio
    {
        get => _detailProgressRatio;
        private set => SetProperty(ref _detailProgressRatio, value);
    }

    public string DetailProgressTone
    {
        get => _detailProgressTone;
        private set => SetProperty(ref _detailProgressTone, value);
    }

    /// <summary>
    /// Every command's CanExecute checks !IsBusy, so each change refreshes all of them.
    /// ShowEmptyState is re-raised because it depends on this flag. Assigning an equal value does
    /// nothing, since SetProperty then returns false.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetProperty(ref _isBusy, value))
                return;
            OnPropertyChanged(nameof(ShowEmptyState));
            NotifyCommands();
        }
    }

    /// <summary>
    /// Save and Cancel depend on this flag, so a change refreshes the commands.
    /// </summary>
    public bool IsEditorOpen
    {
        get => _isEditorOpen;
        private set
        {
            if (!SetProperty(ref _isEditorOpen, value))
                return;
            NotifyCommands();
        }
    }

    public bool IsPaymentOpen
    {
        get => _isPaymentOpen;
        private set
        {
            if (!SetProperty(ref _isPaymentOpen, value))
                return;
            NotifyCommands();
        }
    }

    public bool IsHistoryOpen
    {
        get => _isHistoryOpen;
        private set
        {
            if (!SetProperty(ref _isHistoryOpen, value))
                return;
            NotifyCommands();
        }
    }

    public bool IsSimulationOpen
    {
        get => _isSimulationOpen;
        private set
        {
            if (!SetProperty(ref _isSimulationOpen, value))
                return;
            NotifyCommands();
        }
    }

    public string HistoryTitle
    {
        get => _historyTitle;
        private set => SetProperty(ref _historyTitle, value);
    }

    public string HistoryPrincipalKpi
    {
        get => _historyPrincipalKpi;
        private set => SetProperty(ref _historyPrincipalKpi, value);
    }

    public string HistoryInterestKpi
    {
        get => _historyInterestKpi;
        private set => SetProperty(ref _historyInterestKpi, value);
    }

    public string HistoryEmptyText
    {
        get => _historyEmptyText;
        private set => SetProperty(ref _historyEmptyText, value);
    }

    public string? EditorError
    {
        get => _editorError;
        private set => SetProperty(ref _editorError, value);
    }

    /// <summary>
    /// New-loan mode means that no loan id is being edited. SaveAsync stores the returned id, which
    /// switches a freshly added loan into edit mode. These computed properties do not notify on
    /// their own, so NotifyEditorModeChanged must follow any change of _editingLoanId.
    /// </summary>
    public bool IsNewLoan => _editingLoanId is null;
    public string EditorTitle => IsNewLoan ? "Dodaj kredyt" : "Edytuj kredyt";
    public string EditorSubtitle => IsNewLoan
        ? "Uzupełnij dane umowy, parametry kredytu i harmonogram spłaty."
        : "Uzupełnij dane umowy, parametry kredytu i harmonogram spłaty.";
    public string SaveButtonText => IsNewLoan ? "Dodaj kredyt" : "Zapisz zmiany";
    public bool ShowLoanSummary => !IsNewLoan;
    public bool ShowStatusBadge => !IsNewLoan;
    /// <summary>
    /// The initial rate field is shown only for a new loan. For an existing loan the typed rate is
    /// not validated, and rates are managed through the Rates list.
    /// </summary>
    public bool ShowInitialRateField => IsNewLoan;

    /// <summary>
    /// An inactive loan is always labelled as suspended, whatever its balance. An active loan is
    /// labelled paid off when its outstanding balance is 0 or less, and active otherwise; for
    /// example, an active loan with a balance of 0 gives Spłacony.
    /// </summary>
    public string StatusLabel
    {
        get
        {
            if (!_isActive)
                return "Wstrzymany";
            return _editorOutstanding <= 0 ? "Spłacony" : "Aktywny";
        }
    }

    /// <summary>
    /// Gives warning for an inactive loan and success for an active one.
    /// </summary>
    public string StatusBadgeTone
    {
        get
        {
            if (!_isActive)
                return "warning";
            return _editorOutstanding <= 0 ? "success" : "success";
        }
    }

    public string OutstandingSummaryText
    {
        get => _outstandingSummaryText;
        private set => SetProperty(ref _outstandingSummaryText, value);
    }

    public string PaidSummaryText
    {
        get => _paidSummaryText;
        private set => SetProperty(ref _paidSummaryText, value);
    }

    public string RateSummaryText
    {
        get => _rateSummaryText;
        private set => SetProperty(ref _rateSummaryText, value);
    }

    public string NextInstallmentSummaryText
    {
        get => _nextInstallmentSummaryText;
        private set => SetProperty(ref _nextInstallmentSummaryText, value);
    }

    /// <summary>
    /// Currency code taken from the repayment account's Extra text, trimmed and upper-cased, so '
    /// eur ' gives EUR. With no account, or with a blank Extra, it falls back to PLN.
    /// </summary>
    public string LoanCurrency
    {
        get
        {
            var currency = RepaymentAccount?.Extra?.Trim();
            if (!string.IsNullOrWhiteSpace(currency))
                return currency.ToUpperInvariant();
            return "PLN";
        }
    }

    /// <summary>
    /// Every *FieldError setter also raises its Has* flag. That flag treats null, empty or
    /// whitespace text as no error.
    /// </summary>
    public string? ProductNameFieldError
    {
        get => _productNameFieldError;
        private set
        {
            if (!SetProperty(ref _productNameFieldError, value))
                return;
            OnPropertyChanged(nameof(HasProductNameFieldError));
        }
    }

    public bool HasProductNameFieldError => !string.IsNullOrWhiteSpace(ProductNameFieldError);

    public string? BankNameFieldError
    {
        get => _bankNameFieldError;
        private set
        {
            if (!SetProperty(ref _bankNameFieldError, value))
                return;
            OnPropertyChanged(nameof(HasBankNameFieldError));
        }
    }

    public bool HasBankNameFieldError => !string.IsNullOrWhiteSpace(BankNameFieldError);

    public string? ContractNumberFieldError
    {
        get => _contractNumberFieldError;
        private set
        {
            if (!SetProperty(ref _contractNumberFieldError, value))
                return;
            OnPropertyChanged(nameof(HasContractNumberFieldError));
        }
    }

    public bool HasContractNumberFieldError => !string.IsNullOrWhiteSpace(ContractNumberFieldError);

    public string? AmountFieldError
    {
        get => _amountFieldError;
        private set
        {
            if (!SetProperty(ref _amountFieldError, value))
                return;
            OnPropertyChanged(nameof(HasAmountFieldError));
        }
    }

    public bool HasAmountFieldError => !string.IsNullOrWhiteSpace(AmountFieldError);

    public string? TermFieldError
    {
        get => _termFieldError;
        private set
        {
            if (!SetProperty(ref _termFieldError, value))
                return;
            OnPropertyChanged(nameof(HasTermFieldError));
        }
    }

    public bool HasTermFieldError => !string.IsNullOrWhiteSpace(TermFieldError);

    public string? RateFieldError
    {
        get => _rateFieldError;
        private set
        {
            if (!SetProperty(ref _rateFieldError, value))
                return;
            OnPropertyChanged(nameof(HasRateFieldError));
        }
    }

    public bool HasRateFieldError => !string.IsNullOrWhiteSpace(RateFieldError);

    public string? AccountFieldError
    {
        get => _accountFieldError;
        private set
        {
            if (!SetProperty(ref _accountFieldError, value))
                return;
            OnPropertyChanged(nameof(HasAccountFieldError));
        }
    }

    public bool HasAccountFieldError => !string.IsNullOrWhiteSpace(AccountFieldError);

    public string? FirstDueFieldError
    {
        get => _firstDueFieldError;
        private set
        {
            if (!SetProperty(ref _firstDueFieldError, value))
                return;
            OnPropertyChanged(nameof(HasFirstDueFieldError));
        }
    }

    public bool HasFirstDueFieldError => !string.IsNullOrWhiteSpace(FirstDueFieldError);

    public string? MaturityFieldError
    {
        get => _maturityFieldError;
        private set
        {
            if (!SetProperty(ref _maturityFieldError, value))
                return;
            OnPropertyChanged(nameof(HasMaturityFieldError));
        }
    }

    public bool HasMaturityFieldError => !string.IsNullOrWhiteSpace(MaturityFieldError);

    public string? FocusField
    {
        get => _focusField;
        private set => SetProperty(ref _focusField, value);
    }

    public LoanListItem? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (!SetProperty(ref _selectedItem, value))
                return;
            NotifyCommands();
        }
    }

    public string ContractNumber
    {
        get => _contractNumber;
        set
        {
            // Editing a field clears only that field's error, so the message disappears as soon as
            // the user starts correcting the value.
            if (!SetProperty(ref _contractNumber, value))
                return;
            if (ContractNumberFieldError is not null)
                ContractNumberFieldError = null;
        }
    }

    public string ProductName
    {
        get => _productName;
        set
        {
            if (!SetProperty(ref _productName, value))
                return;
            if (ProductNameFieldError is not null)
                ProductNameFieldError = null;
        }
    }

    public string BankName
    {
        get => _bankName;
        set
        {
            if (!SetProperty(ref _bankName, value))
                return;
            if (BankNameFieldError is not null)
                BankNameFieldError = null;
        }
    }

    public string LoanType
    {
        get => _loanType;
        set => SetProperty(ref _loanType, value);
    }

    public string InstallmentType
    {
        get => _installmentType;
        set => SetProperty(ref _installmentType, value);
    }

    public string AmountGrantedText
    {
        get => _amountGrantedText;
        set
        {
            if (!SetProperty(ref _amountGrantedText, value))
                return;
            if (AmountFieldError is not null)
                AmountFieldError = null;
        }
    }

    public string TermMonthsText
    {
        get => _termMonthsText;
        set
        {
            if (!SetProperty(ref _termMonthsText, value))
                return;
            if (TermFieldError is not null)
                TermFieldError = null;
            // A change of term recomputes the maturity date, unless the user has set the maturity
            // by hand.
            if (!_maturityUserEdited)
                SyncMaturityFromTerm();
        }
    }

    public string CommissionText
    {
        get => _commissionText;
        set => SetProperty(ref _commissionText, value);
    }

    public string Note
    {
        get => _note;
        set => SetProperty(ref _note, value);
    }

    /// <summary>
    /// Text side of the first due date. It is written only through FirstDueDate, which keeps it in
    /// yyyy-MM-dd form.
    /// </summary>
    public string FirstDueText
    {
        get => _firstDueText;
        private set => SetProperty(ref _firstDueText, value);
    }

    public string MaturityText
    {
        get => _maturityText;
        private set => SetProperty(ref _maturityText, value);
    }

    public string SignedText
    {
        get => _signedText;
        private set => SetProperty(ref _signedText, value);
    }

    public DateTime? FirstDueDate
    {
        // The getter re-parses the text on each read, so text that is not exactly yyyy-MM-dd reads
        // as null.
        get => ToDateTime(ParseDate(_firstDueText));
        set
        {
            var text = ToDateText(value);
            // Passing the name of the text property makes SetProperty notify FirstDueText.
            // FirstDueDate is then raised separately, because both views of the value changed.
            if (!SetProperty(ref _firstDueText, text, nameof(FirstDueText)))
                return;
            OnPropertyChanged(nameof(FirstDueDate));
            if (FirstDueFieldError is not null)
                FirstDueFieldError = null;
            // A new first due date also shifts an auto-computed maturity date, again unless the
            // maturity was set by hand.
            if (!_maturityUserEdited)
                SyncMaturityFromTerm();
        }
    }

    public DateTime? MaturityDate
    {
        get => ToDateTime(ParseDate(_maturityText));
        set
        {
            // Code-driven writes take this branch: the text is updated, but neither the user-edit
            // flag nor the maturity error changes.
            if (_suppressMaturityAuto)
            {
                var silentText = ToDateText(value);
                if (SetProperty(ref _maturityText, silentText, nameof(MaturityText)))
                    OnPropertyChanged(nameof(MaturityDate));
                return;
            }

            // This flag is set before the equality check, so even picking the same date again
            // stops later automatic maturity updates.
            _maturityUserEdited = true;
            var text = ToDateText(value);
            if (!SetProperty(ref _maturityText, text, nameof(MaturityText)))
                return;
            OnPropertyChanged(nameof(MaturityDate));
            if (MaturityFieldError is not null)
                MaturityFieldError = null;
        }
    }

    public DateTime? SignedDate
    {
        get => ToDateTime(ParseDate(_signedText));
        set
        {
            var text = ToDateText(value);
            if (!SetProperty(ref _signedText, text, nameof(SignedText)))
                return;
            OnPropertyChanged(nameof(SignedDate));
        }
    }

    public bool IsActive
    {
        get => _isActive;
        set
        {
            // Both status properties depend on the active flag, so they are raised here.
            if (!SetProperty(ref _isActive, value))
                return;
            OnPropertyChanged(nameof(StatusLabel));
            OnPropertyChanged(nameof(StatusBadgeTone));
        }
    }

    /// <summary>
    /// Looks up each category by id in ExpenseCategories. An id that is null, or not in the list,
    /// leaves that selection null, so OpenNew's four nulls clear all four selections.
    /// </summary>
    private void SelectLoanCategories(int? installmentPrincipalId, int? installmentInterestId, int? prepayPrincipalId, int? prepayInterestId)
    {
        InstallmentPrincipalCategory = ExpenseCategories.FirstOrDefault(category => category.Id == installmentPrincipalId);
        InstallmentInterestCategory = ExpenseCategories.FirstOrDefault(category => category.Id == installmentInterestId);
        PrepayPrincipalCategory = ExpenseCategories.FirstOrDefault(category => category.Id == prepayPrincipalId);
        PrepayInterestCategory = ExpenseCategories.FirstOrDefault(category => category.Id == prepayInterestId);
        OnPropertyChanged(nameof(InstallmentPrincipalCategory));
        OnPropertyChanged(nameof(InstallmentInterestCategory));
        OnPropertyChanged(nameof(PrepayPrincipalCategory));
        OnPropertyChanged(nameof(PrepayInterestCategory));
    }

    public TransactionLookupOption? RepaymentAccount
    {
        get => _repaymentAccount;
        set
        {
            if (!SetProperty(ref _repaymentAccount, value))
                return;
            // LoanCurrency is derived from the account, so it is re-raised on every account
            // change.
            OnPropertyChanged(nameof(LoanCurrency));
            if (AccountFieldError is not null)
                AccountFieldError = null;
        }
    }

    public string InterestRateText
    {
        get => _interestRateText;
        set
        {
            if (!SetProperty(ref _interestRateText, value))
                return;
            if (RateFieldError is not null)
                RateFieldError = null;
        }
    }

    public string RateValidFromText
    {
        get => _rateValidFromText;
        private set => SetProperty(ref _rateValidFromText, value);
    }

    public DateTime? RateValidFromDate
    {
        get => ToDateTime(ParseDate(_rateValidFromText));
        set
        {
            var text = ToDateText(value);
            if (!SetProperty(ref _rateValidFromText, text, nameof(RateValidFromText)))
                return;
            OnPropertyChanged(nameof(RateValidFromDate));
        }
    }

    public string RateValueText
    {
        get => _rateValueText;
        set => SetProperty(ref _rateValueText, value);
    }

    public string RateNote
    {
        get => _rateNote;
        set => SetProperty(ref _rateNote, value);
    }

    public string HolidayFromText
    {
        get => _holidayFromText;
        private set => SetProperty(ref _holidayFromText, value);
    }

    public string HolidayToText
    {
        get => _holidayToText;
        private set => SetProperty(ref _holidayToText, value);
    }

    public DateTime? HolidayFromDate
    {
        get => ToDateTime(ParseDate(_holidayFromText));
        set
        {
            var text = ToDateText(value);
            if (!SetProperty(ref _holidayFromText, text, nameof(HolidayFromText)))
                return;
            OnPropertyChanged(nameof(HolidayFromDate));
        }
    }

    public DateTime? HolidayToDate
    {
        get => ToDateTime(ParseDate(_holidayToText));
        set
        {
            var text = ToDateText(value);
            if (!SetProperty(ref _holidayToText, text, nameof(HolidayToText)))
                return;
            OnPropertyChanged(nameof(HolidayToDate));
        }
    }

    public string HolidayNote
    {
        get => _holidayNote;
        set => SetProperty(ref _holidayNote, value);
    }

    public string DetailKpis
    {
        get => _detailKpis;
        private set => SetProperty(ref _detailKpis, value);
    }

    public string SimulationSummary
    {
        get => _simulationSummary;
        private set => SetProperty(ref _simulationSummary, value);
    }

    public string SimulationLoanTitle
    {
        get => _simulationLoanTitle;
        private set => SetProperty(ref _simulationLoanTitle, value);
    }

    /// <summary>
    /// Changing the as-of date marks an existing simulation result stale. On a fresh open no result
    /// exists yet, so the call has no effect.
    /// </summary>
    public DateTime? SimulationAsOfDate
    {
        get => ToDateTime(ParseDate(_simulationAsOfText));
        set
        {
            var text = ToDateText(value);
            if (!SetProperty(ref _simulationAsOfText, text, nameof(SimulationAsOfText)))
                return;
            OnPropertyChanged(nameof(SimulationAsOfDate));
            MarkSimulationStale();
        }
    }

    public string SimulationAsOfText
    {
        get => _simulationAsOfText;
        private set => SetProperty(ref _simulationAsOfText, value);
    }

    /// <summary>
    /// The interest method is a simulation input, so a change to it marks the result stale.
    /// </summary>
    public string SimulationInterestMethod
    {
        get => _simulationInterestMethod;
        set
        {
            if (!SetProperty(ref _simulationInterestMethod, value))
                return;
            MarkSimulationStale();
        }
    }

    /// <summary>
    /// Draft fields do not mark the result stale. Only adding, editing, copying or removing an
    /// overpayment row does.
    /// </summary>
    public DateTime? SimulationDraftDate
    {
        get => ToDateTime(ParseDate(_simulationDraftDateText));
        set
        {
            var text = ToDateText(value);
            if (!SetProperty(ref _simulationDraftDateText, text, nameof(SimulationDraftDateText)))
                return;
            OnPropertyChanged(nameof(SimulationDraftDate));
        }
    }

    public string SimulationDraftDateText
    {
        get => _simulationDraftDateText;
        private set => SetProperty(ref _simulationDraftDateText, value);
    }

    public string SimulationDraftAmountText
    {
        get => _simulationDraftAmountText;
        set => SetProperty(ref _simulationDraftAmountText, value);
    }

    public string SimulationDraftMode
    {
        get => _simulationDraftMode;
        set => SetProperty(ref _simulationDraftMode, value);
    }

    /// <summary>
    /// Only the three commands that need a selected row are refreshed here, not the full
    /// NotifyCommands set.
    /// </summary>
    public LoanSimOverpaymentRow? SelectedSimulationOverpayment
    {
        get => _selectedSimulationOverpayment;
        set
        {
            if (!SetProperty(ref _selectedSimulationOverpayment, value))
                return;
            EditSimulationOverpaymentCommand.NotifyCanExecuteChanged();
            CopySimulationOverpaymentToNextMonthCommand.NotifyCanExecuteChanged();
            RemoveSimulationOverpaymentCommand.NotifyCanExecuteChanged();
        }
    }

    public string? SimulationError
    {
        get => _simulationError;
        private set => SetProperty(ref _simulationError, value);
    }

    public bool HasSimulationResult
    {
        get => _hasSimulationResult;
        private set
        {
            if (!SetProperty(ref _hasSimulationResult, value))
                return;
            OnPropertyChanged(nameof(ShowSimulationStaleBanner));
        }
    }

    public bool SimulationNeedsRecalculation
    {
        get => _simulationNeedsRecalculation;
        private set
        {
            if (!SetProperty(ref _simulationNeedsRecalculation, value))
                return;
            OnPropertyChanged(nameof(ShowSimulationStaleBanner));
        }
    }

    /// <summary>
    /// The banner shows only when a result exists and an input has changed since that result was
    /// computed.
    /// </summary>
    public bool ShowSimulationStaleBanner => HasSimulationResult && SimulationNeedsRecalculation;

    public bool IsEditingSimulationOverpayment => _editingSimulationOverpayment is not null;
    public string SimulationOverpaymentCommitLabel => IsEditingSimulationOverpayment ? "Zapisz" : "Dodaj";

    public int SimulationScheduleTabIndex
    {
        get => _simulationScheduleTabIndex;
        set => SetProperty(ref _simulationScheduleTabIndex, value);
    }

    public string SimulationBaseInterestText
    {
        get => _simulationBaseInterestText;
        private set => SetProperty(ref _simulationBaseInterestText, value);
    }

    public string SimulationBaseEndText
    {
        get => _simulationBaseEndText;
        private set => SetProperty(ref _simulationBaseEndText, value);
    }

    public string SimulationScenarioInterestText
    {
        get => _simulationScenarioInterestText;
        private set => SetProperty(ref _simulationScenarioInterestText, value);
    }

    public string SimulationScenarioEndText
    {
        get => _simulationScenarioEndText;
        private set => SetProperty(ref _simulationScenarioEndText, value);
    }

    public string SimulationInterestSavedText
    {
        get => _simulationInterestSavedText;
        private set => SetProperty(ref _simulationInterestSavedText, value);
    }

    public string SimulationShorteningText
    {
        get => _simulationShorteningText;
        private set => SetProperty(ref _simulationShorteningText, value);
    }

    public TransactionLookupOption? PaymentAccount
    {
        get => _paymentAccount;
        set
        {
            if (!SetProperty(ref _paymentAccount, value))
                return;
            // A new account clears the account error and refreshes every text that shows the
            // payment currency. It then recomputes the totals and the save flag.
            PaymentAccountFieldError = null;
            NotifyPaymentPresentation();
            RecalculatePaymentAmounts();
        }
    }

    public string PaymentKind
    {
        get => _paymentKind;
        set
        {
            if (!SetProperty(ref _paymentKind, value))
                return;
            NotifyPaymentPresentation();
            RecalculatePaymentAmounts();
        }
    }

    public DateTime? PaymentDate
    {
        get => _paymentDate;
        set
        {
            if (!SetProperty(ref _paymentDate, value))
                return;
            // Date and amount changes clear their own messages and recompute the save flag. Either
            // amount field also clears the message about the amount sum.
            PaymentDateFieldError = null;
            RecalculatePaymentAmounts();
        }
    }

    public string PaymentPrincipalText
    {
        get => _paymentPrincipalText;
        set
        {
            if (!SetProperty(ref _paymentPrincipalText, value))
                return;
            PaymentPrincipalFieldError = null;
            PaymentAmountError = null;
            RecalculatePaymentAmounts();
        }
    }

    public string PaymentInterestText
    {
        get => _paymentInterestText;
        set
        {
            if (!SetProperty(ref _paymentInterestText, value))
                return;
            PaymentInterestFieldError = null;
            PaymentAmountError = null;
            RecalculatePaymentAmounts();
        }
    }

    public string PaymentDescription
    {
        get => _paymentDescription;
        set => SetProperty(ref _paymentDescription, value);
    }

    public string PaymentLoanTitle => SelectedItem?.ProductName ?? "—";

    public string PaymentLoanSubtitle
    {
        get
        {
            if (SelectedItem is null)
                return string.Empty;

            var bank = SelectedItem.BankName;
            var contract = SelectedItem.ContractNumber;
            return string.IsNullOrWhiteSpace(contract)
                ? bank
                : $"{bank} · umowa {contract}";
        }
    }

    /// <summary>
    /// Shows the loan's balance with the payment account's currency code from PaymentCurrency, not
    /// with LoanCurrency.
    /// </summary>
    public string PaymentOutstandingText =>
        SelectedItem is null
            ? "—"
            : $"{SelectedItem.Outstanding.ToString("N2", Pl)} {PaymentCurrency}";

    public string PaymentCurrency
    {
        get
        {
            var currency = PaymentAccount?.Extra?.Trim();
            if (!string.IsNullOrWhiteSpace(currency))
                return currency.ToUpperInvariant();
            return "PLN";
        }
    }

    /// <summary>
    /// Looks up the label, ignoring case, first in the bound options and then in the static
    /// FinanceLabels list. It shows a dash when neither list knows the code.
    /// </summary>
    public string PaymentKindLabel =>
        PaymentKindOptions.FirstOrDefault(option =>
            string.Equals(option.Code, PaymentKind, StringComparison.OrdinalIgnoreCase))?.Label
        ?? FinanceLabels.LoanPaymentKindOptions.FirstOrDefault(option =>
            string.Equals(option.Code, PaymentKind, StringComparison.OrdinalIgnoreCase))?.Label
        ?? "—";

    /// <summary>
    /// PREPAY is the only kind treated as an overpayment; it changes the hint text shown under the
    /// amounts.
    /// </summary>
    public bool IsPrepayment =>
        string.Equals(PaymentKind, "PREPAY", StringComparison.OrdinalIgnoreCase);

    public string PaymentSplitHint =>
        IsPrepayment
            ? "Dla nadpłaty odsetki mogą pozostać równe 0."
            : "Wpisz wartości zgodnie z harmonogramem raty.";

    public decimal PaymentPrincipal
    {
        get => _paymentPrincipal;
        private set => SetProperty(ref _paymentPrincipal, value);
    }

    public decimal PaymentInterest
    {
        get => _paymentInterest;
        private set => SetProperty(ref _paymentInterest, value);
    }

    public decimal PaymentTotal
    {
        get => _paymentTotal;
        private set => SetProperty(ref _paymentTotal, value);
    }

    public string PaymentTotalText =>
        $"{PaymentTotal.ToString("N2", Pl)} {PaymentCurrency}";

    public bool CanSavePayment
    {
        get => _canSavePayment;
        private set
        {
            if (!SetProperty(ref _canSavePayment, value))
                return;
            // SavePaymentCommand reads this flag, so a change re-evaluates only that command.
            SavePaymentCommand.NotifyCanExecuteChanged();
        }
    }

    public string? PaymentAccountFieldError
    {
        get => _paymentAccountFieldError;
        private set
        {
            if (!SetProperty(ref _paymentAccountFieldError, value))
                return;
            OnPropertyChanged(nameof(HasPaymentAccountFieldError));
        }
    }

    public string? PaymentDateFieldError
    {
        get => _paymentDateFieldError;
        private set
        {
            if (!SetProperty(ref _paymentDateFieldError, value))
                return;
            OnPropertyChanged(nameof(HasPaymentDateFieldError));
        }
    }

    public string? PaymentPrincipalFieldError
    {
        get => _paymentPrincipalFieldError;
        private set
        {
            if (!SetProperty(ref _paymentPrincipalFieldError, value))
                return;
            OnPropertyChanged(nameof(HasPaymentPrincipalFieldError));
        }
    }

    public string? PaymentInterestFieldError
    {
        get => _paymentInterestFieldError;
        private set
        {
            if (!SetProperty(ref _paymentInterestFieldError, value))
                return;
            OnPropertyChanged(nameof(HasPaymentInterestFieldError));
        }
    }

    public string? PaymentAmountError
    {
        get => _paymentAmountError;
        private set => SetProperty(ref _paymentAmountError, value);
    }

    public string? PaymentEditorError
    {
        get => _paymentEditorError;
        private set => SetProperty(ref _paymentEditorError, value);
    }

    public bool HasPaymentAccountFieldError => !string.IsNullOrWhiteSpace(PaymentAccountFieldError);
    public bool HasPaymentDateFieldError => !string.IsNullOrWhiteSpace(PaymentDateFieldError);
    public bool HasPaymentPrincipalFieldError => !string.IsNullOrWhiteSpace(PaymentPrincipalFieldError);
    public bool HasPaymentInterestFieldError => !string.IsNullOrWhiteSpace(PaymentInterestFieldError);

    /// <summary>
    /// Reloads the form options and the loan list, then recomputes the summary KPIs. Callers that
    /// are busy themselves (SaveAsync, DeleteAsync, SavePaymentAsync) get IsBusy reset to false by
    /// this method's finally before they finish.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        Status = "Ładowanie kredytów...";
        try
        {
            // Without the loan tables, the list and KPIs are reset and the method returns early;
            // the finally still clears IsBusy.
            if (!await _loanService.IsSchemaReadyAsync())
            {
                Items.Clear();
                SummaryText = "Brak tabel kredytów w bazie (pf_loans).";
                ActiveKpi = "—";
                OutstandingKpi = "—";
                TotalPrincipalPaidKpi = "—";
                OutstandingTone = "neutral";
                Status = SummaryText;
                OnPropertyChanged(nameof(HasItems));
                OnPropertyChanged(nameof(ShowEmptyState));
                return;
            }

            // Options are refreshed on every load. Loan type codes get display labels, and
            // accounts and expense categories are replaced in full; the editor's lookups by id
            // depend on these lists.
            var options = await _loanService.GetFormOptionsAsync();
            LoanTypeOptions.Clear();
            foreach (var code in options.LoanTypes)
                LoanTypeOptions.Add(new UiCodeOption(code, FinanceLabels.LoanType(code)));
            Accounts.Clear();
            foreach (var account in options.Accounts)
                Accounts.Add(account);
            ExpenseCategories.Clear();
            foreach (var category in options.ExpenseCategories)
                ExpenseCategories.Add(category);

            var items = await _loanService.ListAsync();
            Items.Clear();
            foreach (var item in items)
                Items.Add(LoanRow.From(item, Pl));

            // Only active loans add to the outstanding total, while paid principal counts every
            // loan, active or not. For example, two active loans owing 100 000 and 50 000 plus one
            // inactive loan give 150 000 outstanding and '2 z 3' active.
            var activeItems = items.Where(item => item.IsActive);
            var activeOutstanding = activeItems.Sum(item => item.Outstanding);
            var totalPrincipalPaid = items.Sum(item => item.PrincipalPaid);
            var activeCount = items.Count(item => item.IsActive);
            // The KPI label is fixed to PLN, and the amounts from all loans are added as they
            // come.
            const string currency = "PLN";
            ActiveKpi = $"{activeCount} z {items.Count}";
            OutstandingKpi = $"{activeOutstanding.ToString("N2", Pl)} {currency}";
            OutstandingTone = activeOutstanding <= 0 ? "success" : "neutral";
            TotalPrincipalPaidKpi = $"{totalPrincipalPaid.ToString("N2", Pl)} {currency}";
            SummaryText = FormatActiveSummary(activeCount, items.Count, OutstandingKpi);
            Status = $"Załadowano {items.Count} kredytów.";
            // Both properties are computed from Items and IsBusy, so they are raised by hand after
            // the refill.
            OnPropertyChanged(nameof(HasItems));
            OnPropertyChanged(nameof(ShowEmptyState));
        }
        catch (Exception exception)
        {
            // A failure shows the message in Status. The collections keep whatever state they had
            // reached when the exception was thrown.
            Status = $"Błąd: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Builds the summary with Polish plural forms. A count of 1 gives the singular; counts ending
    /// in 2 to 4, except 12 to 14, give the paucal form; all others give the genitive plural.
    /// Tracing: 3 and 22 give 'aktywne kredyty', while 5, 12 and 25 give 'aktywnych kredytów'. Zero
    /// loans in total, and zero active loans, each get their own text.
    /// </summary>
    private static string FormatActiveSummary(int activeCount, int totalCount, string outstandingKpi)
    {
        if (totalCount == 0)
            return "Brak kredytów";
        if (activeCount == 0)
            return $"Brak aktywnych kredytów · {totalCount} łącznie";
        var label = activeCount == 1
            ? "1 aktywny kredyt"
            : activeCount % 10 is >= 2 and <= 4 && activeCount % 100 is < 12 or > 14
                ? $"{activeCount} aktywne kredyty"
                : $"{activeCount} aktywnych kredytów";
        return $"{label} · {outstandingKpi} pozostało do spłaty";
    }

    /// <summary>
    /// Opens the editor for a loan chosen by id. The list is loaded only when it is empty, so the
    /// id must be in the most recently loaded list; otherwise only Status reports that the loan was
    /// not found.
    /// </summary>
    public async Task OpenLoanAsync(long loanId)
    {
        if (Items.Count == 0)
            await LoadAsync();

        var item = Items.FirstOrDefault(row => row.Source.Id == loanId)?.Source;
        if (item is null)
        {
            Status = "Nie znaleziono kredytu.";
            return;
        }
        SelectedItem = item;
        await OpenEditAsync();
    }

    private void OpenNew()
    {
        // A null id puts the editor in new-loan mode. The user-edit flag is cleared so the
        // maturity date follows the term and the first due date.
        _editingLoanId = null;
        _maturityUserEdited = false;
        _editorOutstanding = 0;
        ContractNumber = string.Empty;
        ProductName = string.Empty;
        BankName = string.Empty;
        LoanType = "Kredyt hipoteczny";
        InstallmentType = "EQUAL";
        AmountGrantedText = string.Empty;
        // Setting the term can recompute the maturity date from the previous loan's first due
        // date. The date block below clears both dates, so it must stay after this line.
        TermMonthsText = "360";
        CommissionText = string.Empty;
        Note = string.Empty;
        // Dates are cleared under suppression so that wiping the maturity date is not counted as a
        // user edit.
        _suppressMaturityAuto = true;
        FirstDueDate = null;
        MaturityDate = null;
        SignedDate = null;
        _suppressMaturityAuto = false;
        _maturityUserEdited = false;
        InterestRateText = string.Empty;
        IsActive = true;
        // Defaults to the first account. With no accounts loaded the selection is null, and
        // validation then asks for an account on save.
        RepaymentAccount = Accounts.FirstOrDefault();
        SelectLoanCategories(null, null, null, null);
        Rates.Clear();
        Holidays.Clear();
        Payments.Clear();
        ScheduleRows.Clear();
        DetailKpis = string.Empty;
        SimulationSummary = string.Empty;
        OutstandingSummaryText = "Brak danych";
        PaidSummaryText = "Brak danych";
        RateSummaryText = "Brak danych";
        NextInstallmentSummaryText = "Brak danych";
        ClearFieldErrors();
        EditorError = null;
        NotifyEditorModeChanged();
        ShowEditorWindow();
        // Focus goes to the product name, the first field that TryValidateEditor checks.
        RequestFocus(nameof(ProductName));
    }

    private async Task OpenEditAsync()
    {
        // Fetches the full detail for the selected row. If the service returns null, only Status
        // reports it and no window opens.
        if (SelectedItem is null)
            return;
        IsBusy = true;
        try
        {
            var detail = await _loanService.GetAsync(SelectedItem.Id);
            if (detail is null)
            {
                Status = "Nie znaleziono kredytu.";
                return;
            }
            PopulateEditor(detail);
            ShowEditorWindow();
            RequestFocus(nameof(ProductName));
        }
        catch (Exception exception)
        {
            Status = $"Błąd: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SaveAsync()
    {
        IsBusy = true;
        // Errors are cleared before validation, so only the messages from this attempt remain.
        ClearFieldErrors();
        EditorError = null;
        try
        {
            // On failure the validator has already set the field error, EditorError and the focus;
            // returning here still runs the finally.
            if (!TryValidateEditor(out var amount, out var termMonths, out var commission))
                return;

            // Blank or unparseable date texts go into the draft as null. Account and category
            // selections go in as their ids, or as null when nothing is selected.
            var draft = new LoanDraft(
                _editingLoanId,
                ContractNumber,
                LoanType,
                ProductName,
                BankName,
                amount,
                termMonths,
                InstallmentType,
                ParseDate(FirstDueText),
                ParseDate(MaturityText),
                ParseDate(SignedText),
                0,
                IsActive,
                Note,
                commission,
                RepaymentAccount?.Id,
                InstallmentPrincipalCategory?.Id,
                InstallmentInterestCategory?.Id,
                PrepayPrincipalCategory?.Id,
                PrepayInterestCategory?.Id);
            // Captured before the id is overwritten below, because it decides both whether to add
            // the initial rate and which status text to show.
            var wasNew = _editingLoanId is null;
            var saved = await _loanService.SaveAsync(draft);
            _editingLoanId = saved.Id;
            // The typed initial rate is added only for a new loan, only when the text parses, and
            // only if the saved loan came back with no rates. The rate starts on the first due
            // date, or today when that date is empty. The detail is then read again, keeping the
            // saved copy if that read returns null.
            if (wasNew && !string.IsNullOrWhiteSpace(InterestRateText) && TryParseDecimal(InterestRateText, out var initialRate))
            {
                if (saved.Rates.Count == 0)
                {
                    var rateFrom = ParseDate(FirstDueText)
                        ?? DateOnly.FromDateTime(_timeProvider.GetLocalNow().DateTime);
                    await _loanService.AddRateAsync(saved.Id, new LoanRateDraft(rateFrom, initialRate, string.Empty));
                    saved = await _loanService.GetAsync(saved.Id) ?? saved;
                }
            }
            // The editor is refilled from the service's copy before the list reload, so it shows
            // the stored values.
            PopulateEditor(saved);
            await LoadAsync();
            Status = wasNew ? "Dodano kredyt." : "Zapisano kredyt.";
            // After a first save the title changes from add to edit, so the window title is
            // updated to match.
            _editorSession.SetTitle(EditorTitle);
        }
        catch (LoanValidationException exception)
        {
            // Validation errors from the service carry a field name, which
            // ApplyValidationFieldError maps to a field message and a focus target.
            EditorError = exception.Message;
            ApplyValidationFieldError(exception);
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

    private async Task DeleteAsync()
    {
        if (SelectedItem is null)
            return;

        // The amount uses LoanCurrency, which reads the editor's repayment account.
        var currency = LoanCurrency;
        var money = SelectedItem.Outstanding.ToString("N2", Pl) + " " + currency;
        var bank = SelectedItem.BankName?.Trim();
        var type = FinanceLabels.LoanType(SelectedItem.LoanType);
        var details = new List<string>();
        if (!string.IsNullOrWhiteSpace(bank))
            details.Add(bank);
        // The bank and type labels are joined with ' · ' when present; a blank type, or the dash
        // label, is left out.
        if (!string.IsNullOrWhiteSpace(type) && type != "—")
            details.Add(type);

        // Nothing is deleted unless the confirmation dialog returns true.
        if (!ConfirmDialog.Delete(
                "Sprawdź zobowiązanie przed trwałym usunięciem.",
                "Usuwanie kredytu",
                "Usunąć ten kredyt?",
                "Usuń kredyt",
                null,
                null,
                "Kredyt zniknie z listy zobowiązań. Tej operacji nie można cofnąć.",
                new ConfirmationDialogSummary(
                    string.Empty,
                    SelectedItem.ProductName,
                    money,
                    details.Count > 0 ? string.Join(" · ", details) : null,
                    "Pozostało do spłaty",
                    null,
                    true,
                    ConfirmationBadgeTone.Success,
                    null,
                    ConfirmationSummaryLayout.StackedDetail)))
        {
            return;
        }

        IsBusy = true;
        try
        {
            // After the delete, the editor is closed, since it may show the removed loan, and the
            // list is reloaded.
            await _loanService.DeleteAsync(SelectedItem.Id);
            CloseEditor();
            await LoadAsync();
            Status = "Usunięto kredyt.";
        }
        catch (Exception exception)
        {
            Status = exception.Message;
            // Besides the Status text, a failed delete is also shown in a message box.
            System.Windows.MessageBox.Show(exception.Message, "Kredyty", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task AddRateAsync()
    {
        // Rates can be added only to a loan that is already saved; a new loan has no id yet, so
        // the call does nothing.
        if (_editingLoanId is null)
            return;
        var validFrom = ParseDate(RateValidFromText);
        // The rate text is tried first under the invariant culture with commas turned into dots,
        // then as typed under Polish, so both '7,25' and '7.25' give 7.25. No range check is made
        // at this step.
        if (validFrom is null || (!decimal.TryParse(RateValueText.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var rate)
            && !decimal.TryParse(RateValueText, NumberStyles.Number, Pl, out rate)))
        {
            EditorError = "Podaj datę i oprocentowanie.";
            return;
        }
        IsBusy = true;
        try
        {
            await _loanService.AddRateAsync(_editingLoanId.Value, new LoanRateDraft(validFrom.Value, rate, RateNote));
            // Rates come back from the service, so the editor is refilled from a fresh detail.
            // PopulateEditor also resets the valid-from date to today.
            var detail = await _loanService.GetAsync(_editingLoanId.Value);
            if (detail is not null)
                PopulateEditor(detail);
            // The value and the note are cleared, ready for the next entry.
            RateValueText = string.Empty;
            RateNote = string.Empty;
            EditorError = null;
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

    private async Task DeleteRateAsync()
    {
        if (_editingLoanId is null || SelectedRate is null)
            return;
        // Deleting a rate, like deleting a holiday, asks for confirmation first.
        if (!ConfirmDialog.Delete("Usunąć wybraną stopę procentową?", "Kredyty"))
            return;
        IsBusy = true;
        try
        {
            await _loanService.DeleteRateAsync(_editingLoanId.Value, SelectedRate.Id);
            var detail = await _loanService.GetAsync(_editingLoanId.Value);
            if (detail is not null)
                PopulateEditor(detail);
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

    private async Task AddHolidayAsync()
    {
        if (_editingLoanId is null)
            return;
        var from = ParseDate(HolidayFromText);
        var to = ParseDate(HolidayToText);
        // Both ends of the range are required; their order is not checked here.
        if (from is null || to is null)
        {
            EditorError = "Podaj zakres dat wakacji.";
            return;
        }
        IsBusy = true;
        try
        {
            // The note is the only user text in the draft; the remaining four arguments are fixed
            // codes.
            await _loanService.AddHolidayAsync(
                _editingLoanId.Value,
                new LoanHolidayDraft(from.Value, to.Value, HolidayNote, "GOV_2022", "FULL", "NONE", "EXTEND"));
            var detail = await _loanService.GetAsync(_editingLoanId.Value);
            if (detail is not null)
                PopulateEditor(detail);
            HolidayNote = string.Empty;
            EditorError = null;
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

    private async Task DeleteHolidayAsync()
    {
        if (_editingLoanId is null || SelectedHoliday is null)
            return;
        if (!ConfirmDialog.Delete("Usunąć wybrane wakacje kredytowe?", "Kredyty"))
            return;
        IsBusy = true;
        try
        {
            await _loanService.DeleteHolidayAsync(_editingLoanId.Value, SelectedHoliday.Id);
            var detail = await _loanService.GetAsync(_editingLoanId.Value);
            if (detail is not null)
                PopulateEditor(detail);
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

    private async Task OpenPaymentAsync()
    {
        // Prepares and opens the payment window for the selected loan. Unlike most of the
        // service-calling methods, it does not set IsBusy.
        if (SelectedItem is null)
            return;

        ClearPaymentFieldErrors();
        PaymentEditorError = null;
        // The kind, date and amount setters recompute the totals when their values change. The
        // form therefore starts as a PLAN payment dated today, with zero amounts and saving
        // disabled.
        PaymentKind = "PLAN";
        PaymentDate = _timeProvider.GetLocalNow().DateTime.Date;
        PaymentPrincipalText = string.Empty;
        PaymentInterestText = string.Empty;
        PaymentDescription = "Spłata kredytu";

        // Accounts are fetched here only if the list is still empty. A failure ends the method
        // before the window opens.
        if (Accounts.Count == 0)
        {
            try
            {
                var options = await _loanService.GetFormOptionsAsync();
                Accounts.Clear();
                foreach (var account in options.Accounts)
                    Accounts.Add(account);
            }
            catch (Exception exception)
            {
                Status = $"Błąd: {exception.Message}";
                return;
            }
        }

        // The loan's own repayment account is preferred. If the detail call fails, the error is
        // ignored and the first account is used, as it also is when the stored account is not in
        // the list.
        int? preferredAccountId = null;
        try
        {
            preferredAccountId = (await _loanService.GetAsync(SelectedItem.Id))?.RepaymentAccountId;
        }
        catch
        {
        }
        PaymentAccount = preferredAccountId is { } accountId
            ? Accounts.FirstOrDefault(account => account.Id == accountId) ?? Accounts.FirstOrDefault()
            : Accounts.FirstOrDefault();
        // Presentation and totals are recomputed once more, because the account setter returns
        // early when the same account is assigned again.
        NotifyPaymentPresentation();
        RecalculatePaymentAmounts();

        ShowPaymentWindow();
    }

    private async Task OpenHistoryAsync(object? parameter)
    {
        // A LoanListItem passed from a row wins over the current selection and becomes the new
        // selection.
        var item = parameter as LoanListItem ?? SelectedItem;
        if (item is null)
        {
            Status = "Wybierz kredyt, aby zobaczyć historię spłat.";
            return;
        }
        SelectedItem = item;
        IsBusy = true;
        try
        {
            var result = await _loanService.ListPaymentsAsync(item.Id);
            // A null result means the loan was not found; the window is not opened.
            if (result is null)
            {
                Status = "Nie znaleziono kredytu.";
                return;
            }
            HistoryTitle = $"Historia spłat — {result.BankName} / {result.ProductName} ({result.ContractNumber})";
            HistoryPrincipalKpi = result.PrincipalPaid.ToString("N2", Pl);
            HistoryInterestKpi = result.InterestPaid.ToString("N2", Pl);
            HistoryItems.Clear();
            foreach (var payment in result.Items)
                HistoryItems.Add(LoanPaymentHistoryRow.From(payment, Pl));
            // The empty text is set only when there are no rows, so the view can show it in place
            // of an empty list.
            HistoryEmptyText = HistoryItems.Count == 0
                ? "Brak zarejestrowanych spłat."
                : string.Empty;
            ShowHistoryWindow();
            Status = HistoryItems.Count == 0
                ? "Brak historii spłat dla wybranego kredytu."
                : $"Historia spłat: {HistoryItems.Count} pozycji.";
        }
        catch (Exception exception)
        {
            Status = $"Błąd: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void CloseHistory()
    {
        // Closes the history window when one is open; otherwise clears the history state directly.
        if (_historySession.IsOpen)
        {
            _historySession.Close();
            return;
        }
        ResetHistoryState();
    }

    private async Task OpenSimulationAsync(object? parameter)
    {
        var item = parameter as LoanListItem ?? SelectedItem;
        if (item is null)
        {
            Status = "Wybierz kredyt, aby otworzyć symulację nadpłaty.";
            return;
        }
        // Every open starts clean: previous results, errors, the row being edited and the
        // overpayment list are cleared, and the defaults are restored.
        SelectedItem = item;
        ResetSimulationResult();
        SimulationError = null;
        ClearSimulationOverpaymentEdit();
        SimulationOverpayments.Clear();
        SelectedSimulationOverpayment = null;

        SimulationInterestMethod = "MONTHLY";
        SimulationDraftMode = "REDUCE_TERM";
        SimulationDraftAmountText = string.Empty;

        var asOf = _timeProvider.GetLocalNow().DateTime.Date;
        // Setting the as-of date here marks nothing stale, since the result was just reset.
        SimulationAsOfDate = asOf;
        SimulationDraftDate = asOf;
        SimulationLoanTitle = $"{item.BankName} / {item.ProductName} ({item.ContractNumber})";
        SimulationScheduleTabIndex = 0;

        // The window is shown before the first run, so a failure appears as SimulationError inside
        // it.
        ShowSimulationWindow();
        IsBusy = true;
        try
        {
            // With the list emptied above, the first run has no overpayments in its scenario.
            await RunSimulationCoreAsync(item.Id);
            Status = HasSimulationResult
                ? $"Symulacja: {SimulationScenarioRows.Count} rat · odsetki {SimulationScenarioInterestText} · koniec {SimulationScenarioEndText}"
                : "Brak danych do symulacji.";
            // The summary changes only when a result exists; otherwise the previous summary text
            // stays.
            SimulationSummary = Status.StartsWith("Symulacja:", StringComparison.Ordinal) ? Status : SimulationSummary;
        }
        catch (Exception exception)
        {
            SimulationError = exception.Message;
            Status = $"Błąd: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void CloseSimulation()
    {
        // Closes the simulation window when one is open; otherwise resets the simulation state
        // directly.
        if (_simulationSession.IsOpen)
        {
            _simulationSession.Close();
            return;
        }
        ResetSimulationState();
    }

    private void AddSimulationOverpayment()
    {
        // Adds the draft as a new row, or replaces the row being edited.
        SimulationError = null;
        if (SimulationDraftDate is null)
        {
            SimulationError = "Podaj datę nadpłaty.";
            return;
        }
        // With allowEmpty set to false, blank text fails to parse. Zero passes the parser, so the
        // next check rejects it.
        if (!TryParsePaymentAmount(SimulationDraftAmountText, out var amount, allowEmpty: false))
        {
            SimulationError = "Podaj dodatnią kwotę nadpłaty.";
            return;
        }
        if (amount <= 0)
        {
            SimulationError = "Podaj dodatnią kwotę nadpłaty.";
            return;
        }
        // A blank mode falls back to REDUCE_TERM.
        var mode = string.IsNullOrWhiteSpace(SimulationDraftMode) ? "REDUCE_TERM" : SimulationDraftMode;

        var row = new LoanSimOverpaymentRow(DateOnly.FromDateTime(SimulationDraftDate.Value.Date), amount, mode);

        if (_editingSimulationOverpayment is not null)
        {
            var index = SimulationOverpayments.IndexOf(_editingSimulationOverpayment);
            // If the edited row was removed in the meantime, the draft is appended as a new row
            // instead.
            if (index < 0)
            {
                ClearSimulationOverpaymentEdit();
                SimulationOverpayments.Add(row);
            }
            else
            {
                // Replacing through the indexer keeps the row's position, and the new row is
                // selected so it stays highlighted.
                SimulationOverpayments[index] = row;
                SelectedSimulationOverpayment = row;
                ClearSimulationOverpaymentEdit();
            }
        }
        else
        {
            SimulationOverpayments.Add(row);
        }

        // Only the amount is cleared; the date and mode stay for the next row. A change to the
        // list marks an existing result stale.
        SimulationDraftAmountText = string.Empty;
        MarkSimulationStale();
    }

    private void EditSimulationOverpayment()
    {
        // Copies the selected row into the draft fields and enters edit mode.
        if (SelectedSimulationOverpayment is null)
            return;

        _editingSimulationOverpayment = SelectedSimulationOverpayment;
        SimulationDraftDate = SelectedSimulationOverpayment.Date.ToDateTime(TimeOnly.MinValue);
        // The amount is formatted with Polish grouping, for example 1 000,00;
        // TryParsePaymentAmount strips the group spaces when the row is committed.
        SimulationDraftAmountText = SelectedSimulationOverpayment.Amount.ToString("N2", Pl);
        SimulationDraftMode = SelectedSimulationOverpayment.Mode;
        SimulationError = null;
        OnPropertyChanged(nameof(IsEditingSimulationOverpayment));
        OnPropertyChanged(nameof(SimulationOverpaymentCommitLabel));
    }

    private void CopySimulationOverpaymentToNextMonth()
    {
        // Appends a copy one month later and selects it, so repeated use builds a monthly series.
        // DateOnly.AddMonths clamps the day to the last day of a shorter month.
        if (SelectedSimulationOverpayment is null)
            return;

        var source = SelectedSimulationOverpayment;
        var copy = new LoanSimOverpaymentRow(
            source.Date.AddMonths(1),
            source.Amount,
            source.Mode);
        SimulationOverpayments.Add(copy);
        SelectedSimulationOverpayment = copy;
        MarkSimulationStale();
    }

    private void RemoveSimulationOverpayment()
    {
        if (SelectedSimulationOverpayment is null)
            return;

        var row = SelectedSimulationOverpayment;
        // If the removed row is the one being edited, edit mode ends first, so a later commit
        // appends instead of looking for a row no longer in the list.
        if (ReferenceEquals(_editingSimulationOverpayment, row))
            ClearSimulationOverpaymentEdit();

        SimulationOverpayments.Remove(row);
        SelectedSimulationOverpayment = null;
        MarkSimulationStale();
    }

    private async Task RunSimulationAsync()
    {
        // Runs with the current inputs. IsBusy is raised only after the selection check.
        if (SelectedItem is null)
        {
            SimulationError = "Wybierz kredyt.";
            return;
        }
        IsBusy = true;
        SimulationError = null;
        try
        {
            await RunSimulationCoreAsync(SelectedItem.Id);
            // Status and summary change only when a result exists.
            if (HasSimulationResult)
            {
                SimulationSummary = $"Symulacja: {SimulationScenarioRows.Count} rat · " +
                                    $"odsetki {SimulationScenarioInterestText} · " +
                                    $"koniec {SimulationScenarioEndText}";
                Status = SimulationSummary;
            }
        }
        catch (Exception exception)
        {
            SimulationError = exception.Message;
            Status = $"Błąd: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Runs the simulation twice for the same loan, date and method: once without overpayments as
    /// the baseline, and once with the current list as the scenario. It then fills both schedules
    /// and the comparison texts.
    /// </summary>
    private async Task RunSimulationCoreAsync(long loanId)
    {
        // A missing as-of date falls back to today, and a blank method falls back to MONTHLY.
        var asOf = SimulationAsOfDate is { } date
            ? DateOnly.FromDateTime(date.Date)
            : DateOnly.FromDateTime(_timeProvider.GetLocalNow().DateTime);
        var method = string.IsNullOrWhiteSpace(SimulationInterestMethod)
            ? "MONTHLY"
            : SimulationInterestMethod;

        // The rows are copied into service inputs before either call.
        var overpayments = SimulationOverpayments.Select(item => new LoanOverpaymentInput(
            item.Date,
            item.Amount,
            item.Mode)).ToList();

        var baseline = await _loanService.SimulateAsync(
            loanId,
            asOf,
            method,
            null);
        var scenario = await _loanService.SimulateAsync(
            loanId,
            asOf,
            method,
            overpayments,
            default);

        // Rows are replaced only after both calls succeed; a failure leaves the previous schedules
        // and flags untouched.
        SimulationBaseRows.Clear();
        foreach (var row in baseline.Schedule)
            SimulationBaseRows.Add(new LoanScheduleRowItem(row));

        SimulationScenarioRows.Clear();
        foreach (var row in scenario.Schedule)
            SimulationScenarioRows.Add(new LoanScheduleRowItem(row));

        SimulationBaseInterestText = baseline.TotalInterest.ToString("N2", Pl);
        SimulationBaseEndText = baseline.EndDate?.ToString("d.MM.yyyy", Pl) ?? "Brak danych";
        SimulationScenarioInterestText = scenario.TotalInterest.ToString("N2", Pl);
        SimulationScenarioEndText = scenario.EndDate?.ToString("d.MM.yyyy", Pl) ?? "Brak danych";
        // Saved interest is shown with a minus sign: a baseline of 120 000 and a scenario of 95
        // 000 give -25 000,00. A scenario that costs more shows the difference with a plus sign.
        var interestDelta = baseline.TotalInterest - scenario.TotalInterest;
        SimulationInterestSavedText = interestDelta >= 0
            ? $"-{interestDelta.ToString("N2", Pl)}"
            : $"+{Math.Abs(interestDelta).ToString("N2", Pl)}";
        // The change in months is signed the same way: 360 baseline months and 300 scenario months
        // give -60 mies., while equal counts give Bez zmian.
        var months = baseline.Months - scenario.Months;
        SimulationShorteningText = months == 0
            ? "Bez zmian"
            : months > 0
                ? $"-{months} mies."
                : $"+{Math.Abs(months)} mies.";
        // Set last, so the stale flag cleared here matches the inputs just used.
        HasSimulationResult = true;
        SimulationNeedsRecalculation = false;
    }

    private void MarkSimulationStale()
    {
        // Only an existing result can go stale; before the first run this does nothing.
        if (!HasSimulationResult)
            return;

        SimulationNeedsRecalculation = true;
    }

    private void ClearSimulationOverpaymentEdit()
    {
        // Ends overpayment edit mode and refreshes the commit label; does nothing when no row is
        // being edited.
        if (_editingSimulationOverpayment is null)
            return;

        _editingSimulationOverpayment = null;
        OnPropertyChanged(nameof(IsEditingSimulationOverpayment));
        OnPropertyChanged(nameof(SimulationOverpaymentCommitLabel));
    }

    private async Task SavePaymentAsync()
    {
        if (SelectedItem is null)
            return;
        // The form is validated again on save so the field messages appear; CanSavePayment alone
        // sets no messages.
        if (!ValidatePaymentForm())
            return;

        IsBusy = true;
        PaymentEditorError = null;
        try
        {
            // The null-forgiving operators rely on ValidatePaymentForm having rejected a missing
            // date or account.
            var date = DateOnly.FromDateTime(PaymentDate!.Value.Date);
            var draft = new LoanPaymentDraft(
                SelectedItem.Id,
                date,
                PaymentAccount!.Id,
                PaymentKind,
                PaymentPrincipal,
                PaymentInterest,
                SelectedItem.BankName,
                PaymentDescription);
            await _loanService.SavePaymentAsync(draft);
            // On success the window closes and the list reloads. On failure the window stays open
            // with the message in PaymentEditorError.
            ClosePayment();
            await LoadAsync();
            Status = "Zapisano spłatę kredytu.";
        }
        catch (Exception exception)
        {
            PaymentEditorError = exception.Message;
            Status = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void PopulateEditor(LoanDetail detail)
    {
        // Copies a loan detail into every editor field, into the rate, holiday, payment and
        // schedule lists, and into the summary and KPI texts.
        _editingLoanId = detail.Id;
        // Set before the term and dates are assigned, so assigning them does not overwrite the
        // stored maturity date.
        _maturityUserEdited = true;
        _editorOutstanding = detail.Outstanding;
        ContractNumber = detail.ContractNumber;
        ProductName = detail.ProductName;
        BankName = detail.BankName;
        LoanType = detail.LoanType;
        InstallmentType = detail.InstallmentType;
        // The 0.## format keeps up to two decimals, with a Polish comma and no grouping, for
        // example 350000,5. TryParseDecimal reads this back after turning the comma into a dot.
        AmountGrantedText = detail.AmountGranted.ToString("0.##", Pl);
        // Written as invariant text, because TryValidateEditor parses the term with the invariant
        // culture.
        TermMonthsText = detail.TermMonths.ToString(CultureInfo.InvariantCulture);
        CommissionText = detail.Commission?.ToString("0.##", Pl) ?? string.Empty;
        Note = detail.Note ?? string.Empty;
        // Suppression keeps the stored maturity date from being flagged as a user edit.
        _suppressMaturityAuto = true;
        FirstDueDate = ToDateTime(detail.FirstDueDate);
        MaturityDate = ToDateTime(detail.MaturityDate);
        SignedDate = ToDateTime(detail.ContractSignedDate);
        _suppressMaturityAuto = false;
        IsActive = detail.IsActive;
        // A repayment account missing from Accounts leaves the selection null.
        RepaymentAccount = Accounts.FirstOrDefault(account => account.Id == detail.RepaymentAccountId);
        SelectLoanCategories(detail.CategoryInstallmentPrincipalId, detail.CategoryInstallmentInterestId, detail.CategoryPrepayPrincipalId, detail.CategoryPrepayInterestId);
        // Shows the current rate. For an existing loan, SaveAsync neither validates nor saves this
        // value.
        InterestRateText = detail.CurrentRate?.ToString("0.##", Pl) ?? string.Empty;
        var today = _timeProvider.GetLocalNow().DateTime;
        // The rate and holiday entry dates are reset to today on every refill, including the
        // refill after adding a rate or a holiday.
        RateValidFromDate = today.Date;
        HolidayFromDate = today.Date;
        HolidayToDate = today.Date;

        Rates.Clear();
        foreach (var rate in detail.Rates)
            Rates.Add(rate);
        Holidays.Clear();
        foreach (var holiday in detail.Holidays)
            Holidays.Add(holiday);
        Payments.Clear();
        foreach (var payment in detail.RecentPayments)
            Payments.Add(payment);
        ScheduleRows.Clear();
        foreach (var row in detail.Simulation.Schedule.Take(12))
            ScheduleRows.Add(new LoanScheduleRowItem(row));

        // Read after RepaymentAccount is set above, so these texts use this loan's currency.
        var currency = LoanCurrency;
        OutstandingSummaryText = $"{detail.Outstanding.ToString("N2", Pl)} {currency}";
        PaidSummaryText = $"{detail.PrincipalPaid.ToString("N2", Pl)} {currency}";
        RateSummaryText = detail.CurrentRate is { } currentRate
            ? $"{currentRate.ToString("N2", Pl)}%"
            : "Brak danych";
        // The next installment is the first row of the projected schedule; an empty schedule gives
        // Brak danych.
        NextInstallmentSummaryText = detail.Simulation.Schedule.Count > 0
            ? $"{detail.Simulation.Schedule[0].Installment.ToString("N2", Pl)} {currency}"
            : "Brak danych";

        DetailKpis =
            $"Kapitał spłacony: {detail.PrincipalPaid.ToString("N2", Pl)} · " +
            $"Odsetki: {detail.InterestPaid.ToString("N2", Pl)} · " +
            $"Pozostało: {detail.Outstanding.ToString("N2", Pl)} · " +
            $"Stopa: {detail.CurrentRate?.ToString("N2", Pl) ?? "Brak danych"}%";
        PaidKpi = detail.PrincipalPaid.ToString("N2", Pl);
        RateKpi = detail.CurrentRate is { } kpiRate ? $"{kpiRate.ToString("N2", Pl)}%" : "Brak danych";
        // Share of the granted principal that has been paid, capped at 1, and 0 when nothing was
        // granted. For example, 120 000 paid of 400 000 gives 0.3, shown as danger; from 0.4 up to
        // but not including 0.8 is warning, and 0.8 or more is success.
        DetailProgressRatio = detail.AmountGranted <= 0
            ? 0
            : Math.Min((double)(detail.PrincipalPaid / detail.AmountGranted), 1.0);
        DetailProgressTone = DetailProgressRatio >= 0.8
            ? "success"
            : DetailProgressRatio >= 0.4
                ? "warning"
                : "danger";
        SimulationSummary =
            $"Symulacja: {detail.Simulation.Months} rat · " +
            $"odsetki {detail.Simulation.TotalInterest.ToString("N2", Pl)} · " +
            $"koniec {detail.Simulation.EndDate?.ToString("d.MM.yyyy", Pl) ?? "Brak danych"}";
        // Old errors are cleared and the mode properties re-raised, since _editingLoanId may have
        // changed from null.
        ClearFieldErrors();
        EditorError = null;
        NotifyEditorModeChanged();
    }

    private void ShowEditorWindow()
    {
        // The other three windows are closed first, so only one child window is open at a time.
        ClosePayment();
        CloseHistory();
        CloseSimulation();
        IsEditorOpen = true;
        NotifyCommands();
        _editorSession.Show(
            this,
            () => new LoanEditorView(),
            EditorTitle,
            onClosed: () =>
            {
                // When the window closes, the editor leaves edit mode: the flag and errors are
                // cleared, the id is dropped, and the mode properties and commands are refreshed.
                IsEditorOpen = false;
                EditorError = null;
                ClearFieldErrors();
                _editingLoanId = null;
                NotifyEditorModeChanged();
                NotifyCommands();
            },
            width: 700,
            height: 780,
            helpContextId: "loans.editor");
        // The title is set again after Show so that it matches the current mode.
        _editorSession.SetTitle(EditorTitle);
    }

    private void ShowPaymentWindow()
    {
        // Follows the editor's pattern: the other windows close first, and closing this one clears
        // its flag and errors.
        CloseEditor();
        CloseHistory();
        CloseSimulation();
        IsPaymentOpen = true;
        NotifyCommands();
        _paymentSession.Show(
            this,
            () => new LoanPaymentEditorView(),
            "Spłata kredytu",
            onClosed: () =>
            {
                IsPaymentOpen = false;
                ClearPaymentFieldErrors();
                PaymentEditorError = null;
                NotifyCommands();
            },
            width: 620,
            height: 720,
            helpContextId: "loans.payment");
    }

    private void ShowHistoryWindow()
    {
        // Follows the same pattern; closing the window runs ResetHistoryState.
        CloseEditor();
        ClosePayment();
        CloseSimulation();
        IsHistoryOpen = true;
        NotifyCommands();
        _historySession.Show(
            this,
            () => new LoanHistoryView(),
            HistoryTitle,
            onClosed: () =>
            {
                ResetHistoryState();
                NotifyCommands();
            },
            width: 480,
            height: 640,
            helpContextId: "loans.history");
    }

    private void ShowSimulationWindow()
    {
        // Follows the same pattern; closing the window runs ResetSimulationState.
        CloseEditor();
        ClosePayment();
        CloseHistory();
        IsSimulationOpen = true;
        NotifyCommands();
        _simulationSession.Show(
            this,
            () => new LoanSimulationView(),
            "Symulacja spłaty kredytu",
            onClosed: () =>
            {
                ResetSimulationState();
                NotifyCommands();
            },
            width: 920,
            height: 780,
            helpContextId: "loans.simulation");
    }

    private void CloseEditor()
    {
        // When a window is up, only Close is called, and the reset is left to the onClosed
        // callback registered in ShowEditorWindow. Otherwise the flag, the error and the id are
        // reset here.
        if (_editorSession.IsOpen)
        {
            _editorSession.Close();
            return;
        }
        IsEditorOpen = false;
        EditorError = null;
        _editingLoanId = null;
    }

    private void ClosePayment()
    {
        // Works like CloseEditor, for the payment window.
        if (_paymentSession.IsOpen)
        {
            _paymentSession.Close();
            return;
        }
        IsPaymentOpen = false;
        ClearPaymentFieldErrors();
        PaymentEditorError = null;
    }

    private void ResetHistoryState()
    {
        // The title and KPI texts stay; the next open overwrites them.
        IsHistoryOpen = false;
        HistoryItems.Clear();
        HistoryEmptyText = string.Empty;
    }

    private void ResetSimulationState()
    {
        // Keeps the overpayment list and the inputs; OpenSimulationAsync clears them on the next
        // open.
        IsSimulationOpen = false;
        SimulationError = null;
        ClearSimulationOverpaymentEdit();
        SelectedSimulationOverpayment = null;
        ResetSimulationResult();
    }

    private void ResetSimulationResult()
    {
        HasSimulationResult = false;
        SimulationNeedsRecalculation = false;
        SimulationBaseRows.Clear();
        SimulationScenarioRows.Clear();
        SimulationBaseInterestText = "—";
        SimulationBaseEndText = "—";
        SimulationScenarioInterestText = "—";
        SimulationScenarioEndText = "—";
        SimulationInterestSavedText = "—";
        SimulationShorteningText = "—";
    }

    private static DateOnly? ParseDate(string? text)
    {
        // Accepts only exact yyyy-MM-dd text after trimming. Anything else, including a month
        // without a leading zero, gives null rather than an error.
        if (string.IsNullOrWhiteSpace(text))
            return null;
        return DateOnly.TryParseExact(
            text.Trim(),
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var date)
            ? date
            : null;
    }

    /// <summary>
    /// Midnight of the given date, for the date pickers.
    /// </summary>
    private static DateTime? ToDateTime(DateOnly? value) =>
        value?.ToDateTime(TimeOnly.MinValue);

    /// <summary>
    /// The time part is dropped. Null becomes an empty string, which ParseDate reads back as null.
    /// </summary>
    private static string ToDateText(DateTime? value) =>
        value is null ? string.Empty : DateOnly.FromDateTime(value.Value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Recomputes the maturity date as the first due date plus the term minus one month. A
    /// 360-month term therefore ends 359 months after the first installment, and a 1-month term
    /// ends on the first due date itself. Nothing happens after a manual maturity edit, without a
    /// first due date, or when the term is not a positive whole number.
    /// </summary>
    private void SyncMaturityFromTerm()
    {
        if (_maturityUserEdited)
            return;
        if (FirstDueDate is not { } first)
            return;
        if (!int.TryParse(TermMonthsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var term) || term <= 0)
            return;
        // Suppression keeps this assignment from counting as a user edit.
        _suppressMaturityAuto = true;
        MaturityDate = first.AddMonths(term - 1);
        _suppressMaturityAuto = false;
        _maturityUserEdited = false;
    }

    /// <summary>
    /// Checks the editor fields in a fixed order and stops at the first failure, setting that
    /// field's error, EditorError and the focus key. On success it returns the parsed amount, the
    /// term and the optional commission.
    /// </summary>
    private bool TryValidateEditor(out decimal amount, out int termMonths, out decimal? commission)
    {
        amount = 0;
        termMonths = 0;
        commission = null;

        if (string.IsNullOrWhiteSpace(ProductName))
        {
            ProductNameFieldError = "Wymagana nazwa produktu.";
            EditorError = ProductNameFieldError;
            RequestFocus(nameof(ProductName));
            return false;
        }
        if (string.IsNullOrWhiteSpace(BankName))
        {
            BankNameFieldError = "Wymagana nazwa banku.";
            EditorError = BankNameFieldError;
            RequestFocus(nameof(BankName));
            return false;
        }
        if (string.IsNullOrWhiteSpace(ContractNumber))
        {
            ContractNumberFieldError = "Wymagany numer umowy.";
            EditorError = ContractNumberFieldError;
            RequestFocus(nameof(ContractNumber));
            return false;
        }
        // The amount must parse and be above zero.
        if (!TryParseDecimal(AmountGrantedText, out amount) || amount <= 0)
        {
            AmountFieldError = "Kwota musi być większa od zera.";
            EditorError = AmountFieldError;
            RequestFocus("Amount");
            return false;
        }
        // The term is parsed as an invariant whole number and must be between 1 and 1200.
        if (!int.TryParse(TermMonthsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out termMonths) ||
            termMonths is <= 0 or > 1200)
        {
            TermFieldError = "Okres kredytu musi być między 1 a 1200 miesięcy.";
            EditorError = TermFieldError;
            RequestFocus("Term");
            return false;
        }
        // The rate is checked only for a new loan and only when one is typed; a blank rate passes.
        if (!string.IsNullOrWhiteSpace(InterestRateText) &&
            ShowInitialRateField &&
            (!TryParseDecimal(InterestRateText, out var rate) || rate is < 0 or > 100))
        {
            RateFieldError = "Oprocentowanie musi być między 0 a 100.";
            EditorError = RateFieldError;
            RequestFocus("InterestRate");
            return false;
        }
        if (RepaymentAccount is null)
        {
            AccountFieldError = "Wybierz konto spłaty.";
            EditorError = AccountFieldError;
            RequestFocus("Account");
            return false;
        }
        // Commission is optional. A bad or negative value sets only EditorError and moves no
        // focus.
        if (!string.IsNullOrWhiteSpace(CommissionText))
        {
            if (!TryParseDecimal(CommissionText, out var parsedCommission) || parsedCommission < 0)
            {
                EditorError = "Nieprawidłowa prowizja.";
                return false;
            }
            commission = parsedCommission;
        }

        var firstDue = ParseDate(FirstDueText);
        var maturity = ParseDate(MaturityText);
        var signed = ParseDate(SignedText);
        // Date order is checked only between dates that are present. Signing must not fall after
        // the first due date or after the maturity date, and the first due date must not fall
        // after the maturity date. Equal dates pass.
        if (signed is { } signedDate && firstDue is { } dueDate && signedDate > dueDate)
        {
            FirstDueFieldError = "Data podpisania nie może być po pierwszej racie.";
            EditorError = FirstDueFieldError;
            RequestFocus("FirstDue");
            return false;
        }
        if (signed is { } signDate && maturity is { } matureDate && signDate > matureDate)
        {
            MaturityFieldError = "Data podpisania nie może być po terminie spłaty.";
            EditorError = MaturityFieldError;
            RequestFocus("Maturity");
            return false;
        }
        if (firstDue is { } first && maturity is { } mature && first > mature)
        {
            MaturityFieldError = "Planowany koniec spłaty musi być po pierwszej racie.";
            EditorError = MaturityFieldError;
            RequestFocus("Maturity");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Removes non-breaking and ordinary spaces, tries the invariant culture with commas turned
    /// into dots, and then falls back to Polish. Tracing: '1 234,56' becomes '1234,56', then
    /// '1234.56', which gives 1234.56. Negative values parse, so callers check the range.
    /// </summary>
    private static bool TryParseDecimal(string? text, out decimal value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        var normalized = text.Replace('\u00A0', ' ').Replace(" ", string.Empty);
        return decimal.TryParse(normalized.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value)
            || decimal.TryParse(normalized, NumberStyles.Number, Pl, out value);
    }

    /// <summary>
    /// Maps the service's field names to field errors and focus keys. contract_signed_date only
    /// moves the focus, since it has no field error of its own, and an unknown field leaves only
    /// EditorError.
    /// </summary>
    private void ApplyValidationFieldError(LoanValidationException exception)
    {
        switch (exception.Field)
        {
            case "product_name":
                ProductNameFieldError = exception.Message;
                RequestFocus(nameof(ProductName));
                break;
            case "bank_name":
                BankNameFieldError = exception.Message;
                RequestFocus(nameof(BankName));
                break;
            case "contract_number":
                ContractNumberFieldError = exception.Message;
                RequestFocus(nameof(ContractNumber));
                break;
            case "amount_granted":
                AmountFieldError = exception.Message;
                RequestFocus("Amount");
                break;
            case "term_months":
                TermFieldError = exception.Message;
                RequestFocus("Term");
                break;
            case "repayment_account_id":
                AccountFieldError = exception.Message;
                RequestFocus("Account");
                break;
            case "contract_signed_date":
                RequestFocus("Signed");
                break;
            case "rate":
                RateFieldError = exception.Message;
                RequestFocus("InterestRate");
                break;
        }
    }

    /// <summary>
    /// Also clears FocusField, so the next RequestFocus for any field raises a change.
    /// </summary>
    private void ClearFieldErrors()
    {
        ProductNameFieldError = null;
        BankNameFieldError = null;
        ContractNumberFieldError = null;
        AmountFieldError = null;
        TermFieldError = null;
        RateFieldError = null;
        AccountFieldError = null;
        FirstDueFieldError = null;
        MaturityFieldError = null;
        FocusField = null;
    }

    /// <summary>
    /// Raises the change again when the same field is requested twice in a row, so the view can
    /// move focus back to it.
    /// </summary>
    private void RequestFocus(string field)
    {
        if (FocusField == field)
            OnPropertyChanged(nameof(FocusField));
        else
            FocusField = field;
    }

    /// <summary>
    /// Raises every property derived from _editingLoanId, _isActive, _editorOutstanding or the
    /// repayment account. Call it after any of these change outside their own setters.
    /// </summary>
    private void NotifyEditorModeChanged()
    {
        OnPropertyChanged(nameof(IsNewLoan));
        OnPropertyChanged(nameof(EditorTitle));
        OnPropertyChanged(nameof(SaveButtonText));
        OnPropertyChanged(nameof(ShowLoanSummary));
        OnPropertyChanged(nameof(ShowStatusBadge));
        OnPropertyChanged(nameof(ShowInitialRateField));
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(StatusBadgeTone));
        OnPropertyChanged(nameof(LoanCurrency));
    }

    /// <summary>
    /// Raises every computed payment text; these texts depend on the selected loan, the account and
    /// the payment kind.
    /// </summary>
    private void NotifyPaymentPresentation()
    {
        OnPropertyChanged(nameof(PaymentLoanTitle));
        OnPropertyChanged(nameof(PaymentLoanSubtitle));
        OnPropertyChanged(nameof(PaymentOutstandingText));
        OnPropertyChanged(nameof(PaymentCurrency));
        OnPropertyChanged(nameof(PaymentKindLabel));
        OnPropertyChanged(nameof(IsPrepayment));
        OnPropertyChanged(nameof(PaymentSplitHint));
        OnPropertyChanged(nameof(PaymentTotalText));
    }

    /// <summary>
    /// Unlike TryValidateEditor, this checks every field and collects all messages before
    /// returning. The sum check runs only when everything else is valid, so a zero total is
    /// reported on its own. The parsed amounts, the total and CanSavePayment are stored whatever
    /// the outcome, with invalid amounts counted as 0.
    /// </summary>
    private bool ValidatePaymentForm()
    {
        ClearPaymentFieldErrors();
        PaymentEditorError = null;

        var valid = true;
        if (SelectedItem is null)
        {
            PaymentEditorError = "Wybierz kredyt.";
            valid = false;
        }
        if (PaymentAccount is null)
        {
            PaymentAccountFieldError = "Wybierz konto spłaty.";
            valid = false;
        }
        if (PaymentDate is null)
        {
            PaymentDateFieldError = "Wybierz poprawną datę spłaty.";
            valid = false;
        }
        if (!TryParsePaymentAmount(PaymentPrincipalText, out var principal, allowEmpty: true) || principal < 0)
        {
            PaymentPrincipalFieldError = "Wprowadź prawidłową kwotę kapitału.";
            valid = false;
            principal = 0;
        }

        if (!TryParsePaymentAmount(PaymentInterestText, out var interest, allowEmpty: true) || interest < 0)
        {
            PaymentInterestFieldError = "Wprowadź prawidłową kwotę odsetek.";
            valid = false;
            interest = 0;
        }

        if (valid && principal + interest <= 0)
        {
            PaymentAmountError = "Podaj kwotę kapitału i/lub odsetek.";
            valid = false;
        }

        PaymentPrincipal = principal;
        PaymentInterest = interest;
        PaymentTotal = principal + interest;
        OnPropertyChanged(nameof(PaymentTotalText));
        CanSavePayment = valid;
        return valid;
    }

    /// <summary>
    /// For example, a principal of 500 with interest text abc gives a total of 500,00, but saving
    /// stays disabled because the interest text failed to parse. A blank field counts as a valid 0.
    /// </summary>
    private void RecalculatePaymentAmounts()
    {
        // Podgląd sumy przy wpisywaniu; komunikaty pól ustawia dopiero ValidatePaymentForm.
        var principalValid = TryParsePaymentAmount(PaymentPrincipalText, out var principal, allowEmpty: true);
        var interestValid = TryParsePaymentAmount(PaymentInterestText, out var interest, allowEmpty: true);
        PaymentPrincipal = principalValid ? principal : 0;
        PaymentInterest = interestValid ? interest : 0;
        PaymentTotal = PaymentPrincipal + PaymentInterest;
        OnPropertyChanged(nameof(PaymentTotalText));
        CanSavePayment = SelectedItem is not null && PaymentAccount is not null && PaymentDate is not null
            && principalValid && interestValid && PaymentTotal > 0;
    }

    private void ClearPaymentFieldErrors()
    {
        PaymentAccountFieldError = null;
        PaymentDateFieldError = null;
        PaymentPrincipalFieldError = null;
        PaymentInterestFieldError = null;
        PaymentAmountError = null;
    }

    /// <summary>
    /// Tries Polish first, then the invariant culture after turning commas into dots, so both '1
    /// 000,50' and '1000.50' give 1000.50. Blank text returns allowEmpty. A negative number returns
    /// false but stays in the out value, so callers replace it with 0.
    /// </summary>
    private static bool TryParsePaymentAmount(string? text, out decimal amount, bool allowEmpty)
    {
        amount = 0;
        if (string.IsNullOrWhiteSpace(text))
            return allowEmpty;

        var normalized = text.Trim().Replace('\u00A0', ' ').Replace(" ", string.Empty);
        if (decimal.TryParse(normalized, NumberStyles.Number, Pl, out amount))
            return amount >= 0;

        normalized = normalized.Replace(',', '.');
        if (decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out amount))
            return amount >= 0;

        amount = 0;
        return false;
    }

    /// <summary>
    /// Refreshes CanExecute on all 22 commands. It is called from the IsBusy, Is*Open and
    /// SelectedItem setters, and whenever a child window opens or closes.
    /// </summary>
    private void NotifyCommands()
    {
        LoadCommand.NotifyCanExecuteChanged();
        NewCommand.NotifyCanExecuteChanged();
        EditCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
        AddRateCommand.NotifyCanExecuteChanged();
        DeleteRateCommand.NotifyCanExecuteChanged();
        AddHolidayCommand.NotifyCanExecuteChanged();
        DeleteHolidayCommand.NotifyCanExecuteChanged();
        OpenPaymentCommand.NotifyCanExecuteChanged();
        OpenHistoryCommand.NotifyCanExecuteChanged();
        OpenSimulationCommand.NotifyCanExecuteChanged();
        CloseHistoryCommand.NotifyCanExecuteChanged();
        CloseSimulationCommand.NotifyCanExecuteChanged();
        AddSimulationOverpaymentCommand.NotifyCanExecuteChanged();
        EditSimulationOverpaymentCommand.NotifyCanExecuteChanged();
        CopySimulationOverpaymentToNextMonthCommand.NotifyCanExecuteChanged();
        RemoveSimulationOverpaymentCommand.NotifyCanExecuteChanged();
        RunSimulationCommand.NotifyCanExecuteChanged();
        SavePaymentCommand.NotifyCanExecuteChanged();
        CancelPaymentCommand.NotifyCanExecuteChanged();
    }
}
