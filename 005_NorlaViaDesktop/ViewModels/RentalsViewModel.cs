/*
 * Runs the rentals screen with five tabs, indexed 0 to 4: properties, tenants, contracts,
 * settlements and cost types. Each tab has a full list loaded from IRentalService and a filtered
 * observable copy that the view binds to. LoadAsync refreshes the summary KPIs and then only the
 * current tab's list, while search and filter changes rebuild the visible copy without calling the
 * service. One editor window serves every tab, and its form follows from SelectedTabIndex plus the
 * settlement detail and generate flags. The shared _editingId tells a new record from an existing
 * one, and IsBusy plus the selection drive command availability through NotifyCommands.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Application.Rentals;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Desktop.Ui;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace NorlaVia.Desktop.ViewModels;

/// <summary>
/// Keeps all screen state in one instance, and the editor reuses the same fields for every record
/// type. Because of that, each editor opener must set every field its form shows. ResetEditorState
/// returns the shared editor state to neutral when the window goes away.
/// </summary>
public sealed class RentalsViewModel : ObservableObject
{
    /// <summary>
    /// Labels for the filter combo. AllFilterLabel is the neutral value that every Matches method
    /// treats as no filter. The Active/Inactive pair is offered only on the properties and
    /// cost-types tabs.
    /// </summary>
    private const string AllFilterLabel = "Wszystkie";
    private const string ActiveFilterLabel = "Aktywne";
    private const string InactiveFilterLabel = "Nieaktywne";
    private readonly IRentalService _rentalService;
    private readonly INbpRatesService _nbpRatesService;
    /// <summary>
    /// Placeholder asset with Id 0, always placed first in UnlinkedAssets. SaveAsync sends an asset
    /// id only when the chosen option's Id is above 0, so picking this entry saves the property
    /// with no asset link.
    /// </summary>
    private static readonly RentalAssetOption UnlinkedAssetOption = new(0, "Bez powiązania");
    /// <summary>
    /// Pl formats and parses amounts shown to the user (N2 with Polish separators). Inv is used for
    /// yyyy-MM-dd dates, integer fields and the first decimal parse attempt, so those strings do
    /// not depend on the machine's culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Pl = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Owns the single editor window. ShowEditorWindow opens it through this session, and
    /// CloseEditor checks its IsOpen flag to choose between closing it and resetting state
    /// directly.
    /// </summary>
    private readonly EditorWindowSession _editorSession = new();

    /// <summary>
    /// Set while OpenGenerateAsync assigns the contract, year and month one after another. Each
    /// setter's QueueSettlementQuantityInputsRefresh then returns early, and one explicit refresh
    /// runs once all three are in place.
    /// </summary>
    private bool _suppressQuantityInputRefresh;
    /// <summary>
    /// Contract and period of the settlement open in the detail view. RecalculateSettlementAsync
    /// regenerates from these, and RefreshSettlementQuantityInputsAsync falls back to this contract
    /// id when no other is available. ResetEditorState zeroes them, which the recalculation check
    /// treats as missing data.
    /// </summary>
    private long? _settlementContractId;
    private int _settlementPeriodYear;
    private int _settlementPeriodMonth;
    /// <summary>
    /// Unfiltered lists per tab, filled by LoadCurrentTabListsAsync. The public
    /// ObservableCollections hold only the rows that pass the current search and filter.
    /// HasAnyInCurrentTab reads these full lists to tell "no data at all" apart from "nothing
    /// matches".
    /// </summary>
    private readonly List<PropertyRowVm> _allProperties = [];
    private readonly List<TenantRowVm> _allTenants = [];
    private readonly List<ContractRowVm> _allContracts = [];
    private readonly List<SettlementRowVm> _allSettlements = [];
    private readonly List<CostTypeRowVm> _allCostTypes = [];

    private int _selectedTabIndex;
    private bool _hasDraftSettlements;
    private string _status = string.Empty;
    private string _subtitle = "Lokale, najemcy, umowy, rozliczenia i koszty.";
    private string _propertiesKpi = "—";
    private string _tenantsKpi = "—";
    private string _activeRentKpi = "—";
    private string _settlementsKpi = "—";
    private string _propertiesHint = string.Empty;
    private string _contractsHint = string.Empty;
    private string _settlementsHint = string.Empty;
    private string _listHeader = "Lista";
    private string _currentSectionTitle = "Lokale";
    private string _currentSectionCountText = "0 lokali";
    private string _searchPlaceholder = "Nazwa lub adres";
    private string _activeLocalsContractsKpi = "—";
    private string _activeRentHint = "Z aktywnych umów";
    private string _tenantsContextHint = string.Empty;
    private string _draftSettlementsAttention = string.Empty;
    private string _searchText = string.Empty;
    /// <summary>
    /// Current filter combo value. The tab change, ClearFilters and RebuildFilterOptions write it
    /// straight to the field, skipping the setter's ApplyFilters call, and then raise the change
    /// notification by hand.
    /// </summary>
    private string _filterOption = AllFilterLabel;
    private string _filterLabel = "Filtr";
    private bool _isBusy;
    private bool _isEditorOpen;
    private bool _isNewProperty;
    private bool _isSettlementDetail;
    private bool _isSettlementGenerate;
    private string? _editorError;
    private string? _costError;
    /// <summary>
    /// Id of the record in the editor, shared by all five editors; null means a new record.
    /// SaveAsync passes it in each draft, and a contract save replaces it with the stored id. The
    /// settlement commands use it as the settlement id.
    /// </summary>
    private long? _editingId;
    /// <summary>
    /// Id of the contract cost being edited in the nested cost form. When it is null,
    /// SaveContractCostAsync sends the draft with no id, as a new cost for the contract.
    /// </summary>
    private long? _editingCostId;

    private PropertyRowVm? _selectedProperty;
    private TenantRowVm? _selectedTenant;
    private ContractRowVm? _selectedContract;
    private SettlementRowVm? _selectedSettlement;
    private CostTypeRowVm? _selectedCostType;
    private ContractCostRowVm? _selectedContractCost;

    private string _propertyName = string.Empty;
    private string _propertyAddress = string.Empty;
    private string _propertyAreaText = string.Empty;
    private string _propertyNote = string.Empty;
    private bool _propertyIsActive = true;
    private RentalAssetOption? _selectedAsset;

    private string _tenantType = "PERSON";
    private string _tenantName = string.Empty;
    private string _tenantEmail = string.Empty;
    private string _tenantPhone = string.Empty;
    private string _tenantAddress = string.Empty;
    private string _tenantNote = string.Empty;

    private RentalNamedOption? _selectedPropertyOption;
    private RentalNamedOption? _selectedTenantOption;
    private string _contractNo = string.Empty;
    private string _dateSignedText = string.Empty;
    private string _dateStartText = string.Empty;
    private string _dateEndText = string.Empty;
    private bool _isIndefinite = true;
    private string _contractStatus = "ACTIVE";
    private string _rentAmountText = string.Empty;
    private string _currency = "PLN";
    private string _paymentDayText = "10";
    private string _depositAmountText = string.Empty;
    private bool _depositPaid;
    private string _contractNote = string.Empty;

    private RentalCostTypeOption? _selectedCostTypeOption;
    private string _costMethod = "FIXED";
    private string _costRateText = string.Empty;
    private string _costFixedFeeText = string.Empty;
    private string _costAppliesFromText = string.Empty;
    private string _costAppliesToText = string.Empty;
    private string _costPayable = "POSTPAID";
    private bool _costIncludeInInvoice = true;
    private string _costMeterInitialText = string.Empty;
    private string _costNote = string.Empty;
    private bool _isContractCostFormVisible;
    private string _contractCostFormTitle = "Dodaj koszt";

    private string _costTypeName = string.Empty;
    private string _costTypeKind = "FIXED";
    private string _costTypeUnit = string.Empty;
    private bool _costTypeIsEnabled = true;
    private string _costTypeSortOrderText = "0";

    private RentalContractOption? _selectedGenerateContract;
    /// <summary>
    /// The generate form starts at the current year and month, written with invariant digits so
    /// that the later int.TryParse with Inv reads them back.
    /// </summary>
    private string _generateYearText = DateTime.Now.Year.ToString(Inv);
    private string _generateMonthText = DateTime.Now.Month.ToString(Inv);

    /// <summary>
    /// _settlementStatus is the editable combo value, while _persistedSettlementStatus is the
    /// status last bound from the service. IsDraftSettlement reads only the persisted one. So
    /// picking another status in the combo does not unlock or hide draft actions until
    /// ChangeSettlementStatusAsync saves it and rebinds.
    /// </summary>
    private string _settlementStatus = "DRAFT";
    private string _persistedSettlementStatus = "DRAFT";
    private string _settlementDetailText = string.Empty;
    private string _settlementPeriodTitle = string.Empty;
    private string _settlementContextText = string.Empty;
    private string _settlementRentText = string.Empty;
    private string _settlementFeesText = string.Empty;
    private string _settlementTaxText = string.Empty;
    private string _settlementTotalText = string.Empty;
    private string _settlementNetText = string.Empty;
    private string _settlementStatusLabel = string.Empty;
    private string _settlementItemsCountLabel = string.Empty;
    private string _adjustmentLabel = string.Empty;
    private string _adjustmentAmountText = string.Empty;
    private string _adjustmentNote = string.Empty;
    /// <summary>
    /// Name of the control the view should focus. It is set through RequestFocus, so asking for the
    /// same field twice still raises a notification.
    /// </summary>
    private string? _focusField;

    public ObservableCollection<PropertyRowVm> Properties { get; } = [];
    public ObservableCollection<TenantRowVm> Tenants { get; } = [];
    public ObservableCollection<ContractRowVm> Contracts { get; } = [];
    public ObservableCollection<SettlementRowVm> Settlements { get; } = [];
    public ObservableCollection<CostTypeRowVm> CostTypes { get; } = [];
    public ObservableCollection<ContractCostRowVm> ContractCosts { get; } = [];
    public ObservableCollection<SettlementItemRowVm> SettlementItems { get; } = [];
    public ObservableCollection<SettlementQuantityInputRowVm> SettlementQuantityInputs { get; } = [];
    public ObservableCollection<string> FilterOptions { get; } = [];
    public ObservableCollection<UiCodeOption> TenantTypeOptions { get; } = [];
    public ObservableCollection<UiCodeOption> ContractStatusOptions { get; } = [];
    public ObservableCollection<UiCodeOption> CostKindOptions { get; } = [];
    public ObservableCollection<UiCodeOption> CostMethodOptions { get; } = [];
    public ObservableCollection<UiCodeOption> SettlementStatusOptions { get; } = [];
    public ObservableCollection<UiCodeOption> PayableOptions { get; } = [];
    /// <summary>
    /// Month options come prebuilt from RentalLabels and are not refilled by LoadFormOptionsAsync.
    /// </summary>
    public ObservableCollection<UiCodeOption> MonthOptions { get; } = new(RentalLabels.MonthOptions);
    public ObservableCollection<UiCodeOption> CurrencyOptions { get; } = [];
    public ObservableCollection<RentalNamedOption> PropertyOptions { get; } = [];
    public ObservableCollection<RentalNamedOption> TenantOptions { get; } = [];
    public ObservableCollection<RentalContractOption> ActiveContractOptions { get; } = [];
    public ObservableCollection<RentalCostTypeOption> EnabledCostTypeOptions { get; } = [];
    public ObservableCollection<RentalAssetOption> UnlinkedAssets { get; } = [];

    public string AssetLinkHint =>
        "Opcjonalne powiązanie z nieruchomością z modułu Majątek. Pozostaw bez powiązania, jeśli lokal nie ma odpowiednika w majątku.";

    /// <summary>
    /// Each command's CanExecute reads IsBusy, the tab index, editor flags or the selection. None
    /// of these inputs notify the commands on their own, which is why their setters call
    /// NotifyCommands.
    /// </summary>
    public RentalsViewModel(IRentalService rentalService, INbpRatesService nbpRatesService)
    {
        _rentalService = rentalService;
        _nbpRatesService = nbpRatesService;

        LoadCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        // New is disabled on the settlements tab (index 3), where settlements are created through
        // OpenGenerateCommand instead. Save is likewise off in the settlement detail and generate
        // modes, which have their own commands.
        NewCommand = new AsyncRelayCommand(OpenNewAsync, () => !IsBusy && SelectedTabIndex != 3);
        EditCommand = new AsyncRelayCommand(OpenEditAsync, () => !IsBusy && HasSelection);
        DeleteCommand = new AsyncRelayCommand(DeleteAsync, () => !IsBusy && CanDelete);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => !IsBusy && IsEditorOpen && !IsSettlementDetail && !IsSettlementGenerate);
        CancelCommand = new RelayCommand(CloseEditor, () => IsEditorOpen && !IsBusy);
        // Seeding default cost types is offered only on the cost-types tab (index 4).
        SeedDefaultsCommand = new AsyncRelayCommand(SeedDefaultsAsync, () => !IsBusy && SelectedTabIndex == 4);

        NewContractCostCommand = new RelayCommand(BeginNewContractCost, () => !IsBusy);
        EditContractCostCommand = new RelayCommand(BeginEditContractCost, () => !IsBusy && SelectedContractCost != null);
        CancelContractCostEditCommand = new RelayCommand(CancelContractCostEdit, () => IsEditorOpen && IsContractCostFormVisible && !IsBusy);
        SaveContractCostCommand = new AsyncRelayCommand(SaveContractCostAsync, () => !IsBusy);
        DeleteContractCostCommand = new AsyncRelayCommand(DeleteContractCostAsync, () => !IsBusy && SelectedContractCost != null);

        GenerateSettlementCommand = new AsyncRelayCommand(GenerateSettlementAsync, () => !IsBusy && SelectedTabIndex == 3 && IsSettlementGenerate);
        OpenGenerateCommand = new AsyncRelayCommand(OpenGenerateAsync, () => !IsBusy && SelectedTabIndex == 3);
        ChangeSettlementStatusCommand = new AsyncRelayCommand(ChangeSettlementStatusAsync, () => !IsBusy && IsSettlementDetail && _editingId.HasValue);
        // Adding an adjustment and recalculating need an open settlement detail with an id and a
        // persisted DRAFT status. Changing the status needs only the first two, so a settlement
        // that is not a draft can still have its status changed.
        AddAdjustmentCommand = new AsyncRelayCommand(AddAdjustmentAsync, () => !IsBusy && IsSettlementDetail && _editingId.HasValue && IsDraftSettlement);
        RecalculateSettlementCommand = new AsyncRelayCommand(RecalculateSettlementAsync, () => !IsBusy && IsSettlementDetail && _editingId.HasValue && IsDraftSettlement);
        ClearFiltersCommand = new RelayCommand(ClearFilters);

        // Seeds the combos so they hold a valid value before the first load. RebuildFilterOptions
        // and LoadCurrencyOptionsAsync replace these entries later.
        FilterOptions.Add(AllFilterLabel);
        CurrencyOptions.Add(new UiCodeOption("PLN", "PLN"));
    }

    public IAsyncRelayCommand LoadCommand { get; }
    public IAsyncRelayCommand NewCommand { get; }
    public IAsyncRelayCommand EditCommand { get; }
    public IAsyncRelayCommand DeleteCommand { get; }
    public IAsyncRelayCommand SaveCommand { get; }
    public IRelayCommand CancelCommand { get; }
    public IAsyncRelayCommand SeedDefaultsCommand { get; }
    public IRelayCommand NewContractCostCommand { get; }
    public IRelayCommand EditContractCostCommand { get; }
    public IRelayCommand CancelContractCostEditCommand { get; }
    public IAsyncRelayCommand SaveContractCostCommand { get; }
    public IAsyncRelayCommand DeleteContractCostCommand { get; }
    public IAsyncRelayCommand GenerateSettlementCommand { get; }
    public IAsyncRelayCommand OpenGenerateCommand { get; }
    public IAsyncRelayCommand ChangeSettlementStatusCommand { get; }
    public IAsyncRelayCommand AddAdjustmentCommand { get; }
    public IAsyncRelayCommand RecalculateSettlementCommand { get; }
    public IRelayCommand ClearFiltersCommand { get; }

    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set
        {
            // Re-selecting the same tab returns here, so no editor close or reload happens.
            if (!SetProperty(ref _selectedTabIndex, value))
            {
                return;
            }

            // Switching tabs closes any open editor and clears search and filter through the
            // backing fields, so ApplyFilters does not run before the new tab's list is reloaded.
            // The reload at the end fills that list. ReloadCurrentTabAsync catches its own errors
            // into Status, so discarding its task loses none of them.
            CloseEditor();
            _searchText = string.Empty;
            _filterOption = AllFilterLabel;
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(FilterOption));
            NotifyCommands();
            OnPropertyChanged(nameof(IsPropertyTab));
            OnPropertyChanged(nameof(IsTenantTab));
            OnPropertyChanged(nameof(IsContractTab));
            OnPropertyChanged(nameof(IsSettlementTab));
            OnPropertyChanged(nameof(IsCostTab));
            OnPropertyChanged(nameof(PrimaryActionLabel));
            OnPropertyChanged(nameof(ContextActionLabel));
            OnPropertyChanged(nameof(ShowPrimaryNewAction));
            OnPropertyChanged(nameof(ShowPrimaryGenerateAction));
            OnPropertyChanged(nameof(ShowSeedDefaultsAction));
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(ShowDeleteAction));
            OnPropertyChanged(nameof(SelectedItemDisplayName));
            UpdateSearchPlaceholder();
            _ = ReloadCurrentTabAsync();
        }
    }

    public bool IsPropertyTab => SelectedTabIndex == 0;
    public bool IsTenantTab => SelectedTabIndex == 1;
    public bool IsContractTab => SelectedTabIndex == 2;
    public bool IsSettlementTab => SelectedTabIndex == 3;
    public bool IsCostTab => SelectedTabIndex == 4;

    public string Status
    {
        get => _status;
        private set
        {
            if (SetProperty(ref _status, value))
                OnPropertyChanged(nameof(ShowStatusError));
        }
    }

    /// <summary>
    /// Error styling is decided by the text itself. Messages starting with "Błąd" count as errors,
    /// and so do the fixed phrases that MapRentalDeleteError returns for blocked deletions. Any
    /// other status is styled as plain information.
    /// </summary>
    public bool ShowStatusError =>
        Status.StartsWith("Błąd", StringComparison.OrdinalIgnoreCase)
        || Status.Contains("nie może zostać usunięty", StringComparison.OrdinalIgnoreCase)
        || Status.Contains("nie może zostać usunięta", StringComparison.OrdinalIgnoreCase)
        || Status.Contains("nie może być usunięty", StringComparison.OrdinalIgnoreCase)
        || Status.Contains("nie może być usunięta", StringComparison.OrdinalIgnoreCase)
        || Status.Contains("wyłącz ją zamiast", StringComparison.OrdinalIgnoreCase)
        || Status.Contains("tylko rozliczenia w statusie", StringComparison.OrdinalIgnoreCase);

    public string Subtitle
    {
        get => _subtitle;
        private set => SetProperty(ref _subtitle, value);
    }

    public string PropertiesKpi
    {
        get => _propertiesKpi;
        private set => SetProperty(ref _propertiesKpi, value);
    }

    public string TenantsKpi
    {
        get => _tenantsKpi;
        private set => SetProperty(ref _tenantsKpi, value);
    }

    public string ActiveRentKpi
    {
        get => _activeRentKpi;
        private set => SetProperty(ref _activeRentKpi, value);
    }

    public string SettlementsKpi
    {
        get => _settlementsKpi;
        private set => SetProperty(ref _settlementsKpi, value);
    }

    public string PropertiesHint
    {
        get => _propertiesHint;
        private set => SetProperty(ref _propertiesHint, value);
    }

    public string ContractsHint
    {
        get => _contractsHint;
        private set => SetProperty(ref _contractsHint, value);
    }

    public string SettlementsHint
    {
        get => _settlementsHint;
        private set => SetProperty(ref _settlementsHint, value);
    }

    public string ActiveLocalsContractsKpi
    {
        get => _activeLocalsContractsKpi;
        private set => SetProperty(ref _activeLocalsContractsKpi, value);
    }

    public string ActiveRentHint
    {
        get => _activeRentHint;
        private set => SetProperty(ref _activeRentHint, value);
    }

    public string TenantsContextHint
    {
        get => _tenantsContextHint;
        private set => SetProperty(ref _tenantsContextHint, value);
    }

    public bool HasDraftSettlements
    {
        get => _hasDraftSettlements;
        private set => SetProperty(ref _hasDraftSettlements, value);
    }

    public string DraftSettlementsAttention
    {
        get => _draftSettlementsAttention;
        private set => SetProperty(ref _draftSettlementsAttention, value);
    }

    public string ListHeader
    {
        get => _listHeader;
        private set => SetProperty(ref _listHeader, value);
    }

    public string CurrentSectionTitle
    {
        get => _currentSectionTitle;
        private set => SetProperty(ref _currentSectionTitle, value);
    }

    public string CurrentSectionCountText
    {
        get => _currentSectionCountText;
        private set => SetProperty(ref _currentSectionCountText, value);
    }

    public string SearchPlaceholder
    {
        get => _searchPlaceholder;
        private set => SetProperty(ref _searchPlaceholder, value);
    }

    /// <summary>
    /// Labels and the selection check follow the tab index 0–4. An index outside that range gives
    /// the generic label and no selection.
    /// </summary>
    public string PrimaryActionLabel => SelectedTabIndex switch
    {
        0 => "Dodaj lokal",
        1 => "Dodaj najemcę",
        2 => "Dodaj umowę",
        3 => "Generuj rozliczenie",
        4 => "Dodaj typ kosztu",
        _ => "Dodaj",
    };

    public string ContextActionLabel => IsSettlementTab ? "Otwórz" : "Edytuj";

    public bool ShowPrimaryNewAction => !IsSettlementTab;
    public bool ShowPrimaryGenerateAction => IsSettlementTab;
    public bool ShowSeedDefaultsAction => IsCostTab;

    public bool HasSelection => SelectedTabIndex switch
    {
        0 => SelectedProperty != null,
        1 => SelectedTenant != null,
        2 => SelectedContract != null,
        3 => SelectedSettlement != null,
        4 => SelectedCostType != null,
        _ => false,
    };

    /// <summary>
    /// Mirrors the delete command's CanExecute as a bindable value. It has no backing field, so
    /// NotifyCommands and ApplyFilters raise its change.
    /// </summary>
    public bool ShowDeleteAction => !IsBusy && CanDelete;

    public string SelectedItemDisplayName => SelectedTabIndex switch
    {
        0 => SelectedProperty?.DisplayName ?? string.Empty,
        1 => SelectedTenant?.DisplayName ?? string.Empty,
        2 => SelectedContract?.DisplayName ?? string.Empty,
        3 => SelectedSettlement?.PeriodLabel ?? string.Empty,
        4 => SelectedCostType?.DisplayName ?? string.Empty,
        _ => string.Empty,
    };

    public bool HasCurrentItems => SelectedTabIndex switch
    {
        0 => Properties.Count > 0,
        1 => Tenants.Count > 0,
        2 => Contracts.Count > 0,
        3 => Settlements.Count > 0,
        4 => CostTypes.Count > 0,
        _ => false,
    };

    public bool HasAnyInCurrentTab => SelectedTabIndex switch
    {
        0 => _allProperties.Count > 0,
        1 => _allTenants.Count > 0,
        2 => _allContracts.Count > 0,
        3 => _allSettlements.Count > 0,
        4 => _allCostTypes.Count > 0,
        _ => false,
    };

    /// <summary>
    /// Drives the empty state when no rows are visible. An empty full list shows the add action. A
    /// non-empty full list means the filters hid everything, so clear-filters is offered instead.
    /// Both are false whenever rows are visible.
    /// </summary>
    public bool ShowEmptyAddAction => !HasCurrentItems && !HasAnyInCurrentTab;
    public bool ShowEmptyClearFilters => !HasCurrentItems && HasAnyInCurrentTab;

    public string CurrentEmptyStateText => SelectedTabIndex switch
    {
        0 => ShowEmptyClearFilters ? "Brak pozycji pasujących do filtrów" : "Brak lokali",
        1 => ShowEmptyClearFilters ? "Brak pozycji pasujących do filtrów" : "Brak najemców",
        2 => ShowEmptyClearFilters ? "Brak pozycji pasujących do filtrów" : "Brak umów",
        3 => ShowEmptyClearFilters ? "Brak pozycji pasujących do filtrów" : "Brak rozliczeń",
        4 => ShowEmptyClearFilters ? "Brak pozycji pasujących do filtrów" : "Brak typów kosztów",
        _ => "Brak danych",
    };

    public string CurrentEmptyStateActionLabel => SelectedTabIndex switch
    {
        0 => "Dodaj lokal",
        1 => "Dodaj najemcę",
        2 => "Dodaj umowę",
        3 => "Generuj rozliczenie",
        4 => "Uzupełnij domyślne typy",
        _ => "Dodaj",
    };

    /// <summary>
    /// Each change re-runs ApplyFilters against the already loaded full list; no service call is
    /// made while typing.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
                ApplyFilters();
        }
    }

    public string FilterOption
    {
        get => _filterOption;
        set
        {
            if (SetProperty(ref _filterOption, value))
                ApplyFilters();
        }
    }

    public string FilterLabel
    {
        get => _filterLabel;
        private set => SetProperty(ref _filterLabel, value);
    }

    /// <summary>
    /// Every change re-evaluates all commands. Any method that sets IsBusy to true therefore
    /// disables the screen's busy-gated commands until its finally block clears the flag.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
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
            {
                NotifyCommands();
                NotifyEditorVisibility();
            }
        }
    }

    public bool IsEditingExisting => _editingId.HasValue;

    public bool IsNewProperty
    {
        get => _isNewProperty;
        private set => SetProperty(ref _isNewProperty, value);
    }

    public bool IsSettlementDetail
    {
        get => _isSettlementDetail;
        private set
        {
            if (SetProperty(ref _isSettlementDetail, value))
            {
                NotifyEditorVisibility();
                NotifyCommands();
            }
        }
    }

    public bool IsSettlementGenerate
    {
        get => _isSettlementGenerate;
        private set
        {
            if (SetProperty(ref _isSettlementGenerate, value))
            {
                NotifyEditorVisibility();
                NotifyCommands();
            }
        }
    }

    public bool IsPropertyEditor => IsEditorOpen && IsPropertyTab;
    public bool IsTenantEditor => IsEditorOpen && IsTenantTab;
    public bool IsContractEditor => IsEditorOpen && IsContractTab;
    public bool IsSettlementEditor => IsEditorOpen && IsSettlementTab;
    public bool IsCostEditor => IsEditorOpen && IsCostTab;

    /// <summary>
    /// Settlement modes take precedence over the tab: generate first, then detail, then a per-tab
    /// heading. The settlements tab has no plain add/edit heading and falls through to the default.
    /// </summary>
    public string EditorHeading
    {
        get
        {
            if (IsSettlementGenerate)
            {
                return "Generuj rozliczenie";
            }

            if (IsSettlementDetail)
            {
                return string.IsNullOrWhiteSpace(SettlementPeriodTitle) ? "Rozliczenie" : SettlementPeriodTitle;
            }

            return SelectedTabIndex switch
            {
                0 => IsEditingExisting ? "Edytuj lokal" : "Dodaj lokal",
                1 => IsEditingExisting ? "Edytuj najemcę" : "Dodaj najemcę",
                2 => IsEditingExisting ? "Edytuj umowę" : "Dodaj umowę",
                4 => IsEditingExisting ? "Edytuj typ kosztu" : "Dodaj typ kosztu",
                _ => "Wynajem",
            };
        }
    }

    public string EditorDescription
    {
        get
        {
            if (IsSettlementGenerate)
            {
                return "Wybierz umowę i okres, uzupełnij odczyty oraz wartości bieżące — zużycie liczników policzy się z różnicy względem poprzedniego miesiąca.";
            }

            if (IsSettlementDetail)
            {
                return IsDraftSettlement
                    ? "Możesz zmienić odczyty i przeliczyć szkic, dodać korektę albo zmienić status."
                    : "Podsumowanie czynszu, opłat i statusu. Aby poprawić pozycje, przywróć status Robocze, a potem zatwierdź ponownie.";
            }

            return SelectedTabIndex switch
            {
                0 => "Uzupełnij podstawowe dane lokalu przeznaczonego na wynajem.",
                1 => "Zapisz dane osoby lub firmy, z którą zawierasz umowę.",
                2 => "Uzupełnij strony umowy, terminy i warunki finansowe najmu.",
                4 => "Zdefiniuj składnik, który może być używany w rozliczeniach najmu.",
                _ => string.Empty,
            };
        }
    }

    public string EditorPrimaryActionLabel
    {
        get
        {
            if (IsSettlementGenerate)
            {
                return "Generuj rozliczenie";
            }

            if (IsEditingExisting)
            {
                return "Zapisz zmiany";
            }

            return SelectedTabIndex switch
            {
                0 => "Dodaj lokal",
                1 => "Dodaj najemcę",
                2 => "Dodaj umowę",
                4 => "Dodaj typ kosztu",
                _ => "Zapisz",
            };
        }
    }

    public bool ShowPrimarySaveAction => IsEditorOpen && !IsSettlementDetail && !IsSettlementGenerate;
    public bool ShowGeneratePrimaryAction => IsSettlementGenerate;
    public bool ShowSettlementCloseOnly => IsSettlementDetail;
    public bool HasSettlementQuantityInputs => SettlementQuantityInputs.Count > 0;

    /// <summary>
    /// Quantity inputs are editable while generating, or while viewing a settlement whose persisted
    /// status is draft. In both cases the service must have returned at least one input row.
    /// </summary>
    public bool ShowSettlementQuantityInputs
        => (IsSettlementGenerate || (IsSettlementDetail && IsDraftSettlement)) && HasSettlementQuantityInputs;

    public bool ShowSettlementDraftEditActions => IsSettlementDetail && IsDraftSettlement;
    public bool ShowRecalculateSettlementAction => ShowSettlementDraftEditActions;

    /// <summary>
    /// Compares against the persisted status, not the combo selection, ignoring case.
    /// </summary>
    public bool IsDraftSettlement
        => string.Equals(_persistedSettlementStatus, "DRAFT", StringComparison.OrdinalIgnoreCase);

    public string StatusBadgeLabel
    {
        get
        {
            if (IsSettlementDetail)
            {
                return SettlementStatusLabel;
            }

            if (IsSettlementGenerate)
            {
                return string.Empty;
            }

            // For the plain editors, the badge reads the form fields being edited, so it follows
            // the active/enabled flags and the contract status as they change. Those setters call
            // NotifyEditorChrome to refresh it.
            return SelectedTabIndex switch
            {
                0 => PropertyIsActive ? "Aktywny" : "Nieaktywny",
                1 => IsEditingExisting ? RentalLabels.TenantType(TenantType) : "Nowy kontakt",
                2 => RentalLabels.ContractStatus(ContractStatus),
                4 => CostTypeIsEnabled ? "Aktywny" : "Wyłączony",
                _ => string.Empty,
            };
        }
    }

    public bool ShowStatusBadge => !string.IsNullOrWhiteSpace(StatusBadgeLabel);

    public string TenantNameLabel =>
        string.Equals(TenantType, "PERSON", StringComparison.OrdinalIgnoreCase)
            ? "Imię i nazwisko"
            : "Nazwa firmy";

    public string CostTypeKindHint => RentalLabels.CostMethodHint(CostTypeKind);

    /// <summary>
    /// Exactly 1 gives "1 aktywny"; every other count, including 0, uses the plural form, e.g. 3
    /// gives "3 aktywne".
    /// </summary>
    public string ActiveContractCostsCountLabel
    {
        get
        {
            var count = ContractCosts.Count;
            return count == 1 ? "1 aktywny" : $"{count} aktywne";
        }
    }

    /// <summary>
    /// Contract costs can be managed only once the contract has an id; before that, the locked hint
    /// is shown. After a contract save, SaveAsync keeps the editor open and stores the new id,
    /// which moves the editor into this state.
    /// </summary>
    public bool CanManageContractCosts => _editingId.HasValue && IsContractEditor;
    public bool ShowContractCostsLockedHint => IsContractEditor && !_editingId.HasValue;

    public bool IsContractCostFormVisible
    {
        get => _isContractCostFormVisible;
        private set
        {
            if (SetProperty(ref _isContractCostFormVisible, value))
                NotifyCommands();
        }
    }

    public string ContractCostFormTitle
    {
        get => _contractCostFormTitle;
        private set => SetProperty(ref _contractCostFormTitle, value);
    }

    public string? FocusField
    {
        get => _focusField;
        private set => SetProperty(ref _focusField, value);
    }
    /// <summary>
    /// EditorError is the message area inside the editor window. CostError is the separate message
    /// area of the nested contract-cost form.
    /// </summary>
    public string? EditorError
    {
        get => _editorError;
        private set => SetProperty(ref _editorError, value);
    }

    public string? CostError
    {
        get => _costError;
        private set => SetProperty(ref _costError, value);
    }

    public PropertyRowVm? SelectedProperty
    {
        get => _selectedProperty;
        set
        {
            if (SetProperty(ref _selectedProperty, value))
                NotifyCommands();
        }
    }

    public TenantRowVm? SelectedTenant
    {
        get => _selectedTenant;
        set
        {
            if (SetProperty(ref _selectedTenant, value))
                NotifyCommands();
        }
    }

    public ContractRowVm? SelectedContract
    {
        get => _selectedContract;
        set
        {
            if (SetProperty(ref _selectedContract, value))
                NotifyCommands();
        }
    }

    public SettlementRowVm? SelectedSettlement
    {
        get => _selectedSettlement;
        set
        {
            if (SetProperty(ref _selectedSettlement, value))
                NotifyCommands();
        }
    }

    public CostTypeRowVm? SelectedCostType
    {
        get => _selectedCostType;
        set
        {
            if (SetProperty(ref _selectedCostType, value))
                NotifyCommands();
        }
    }

    public ContractCostRowVm? SelectedContractCost
    {
        get => _selectedContractCost;
        set
        {
            if (SetProperty(ref _selectedContractCost, value))
                NotifyCommands();
        }
    }

    /// <summary>
    /// On the settlements tab, deletion is enabled only for a selected row whose source status is
    /// exactly "DRAFT"; this pattern match is case-sensitive. On other tabs, any selection enables
    /// it.
    /// </summary>
    private bool CanDelete => SelectedTabIndex == 3
        ? SelectedSettlement?.Source is { Status: "DRAFT" }
        : HasSelection;

    public string PropertyName
    {
        get => _propertyName;
        set => SetProperty(ref _propertyName, value);
    }

    public string PropertyAddress
    {
        get => _propertyAddress;
        set => SetProperty(ref _propertyAddress, value);
    }

    public string PropertyAreaText
    {
        get => _propertyAreaText;
        set => SetProperty(ref _propertyAreaText, value);
    }

    public string PropertyNote
    {
        get => _propertyNote;
        set => SetProperty(ref _propertyNote, value);
    }

    public bool PropertyIsActive
    {
        get => _propertyIsActive;
        set
        {
            if (SetProperty(ref _propertyIsActive, value))
                NotifyEditorChrome();
        }
    }

    public RentalAssetOption? SelectedAsset
    {
        get => _selectedAsset;
        set => SetProperty(ref _selectedAsset, value);
    }

    public string TenantType
    {
        get => _tenantType;
        set
        {
            if (SetProperty(ref _tenantType, value))
            {
                OnPropertyChanged(nameof(TenantNameLabel));
                NotifyEditorChrome();
            }
        }
    }

    public string TenantName
    {
        get => _tenantName;
        set => SetProperty(ref _tenantName, value);
    }

    public string TenantEmail
    {
        get => _tenantEmail;
        set => SetProperty(ref _tenantEmail, value);
    }

    public string TenantPhone
    {
        get => _tenantPhone;
        set => SetProperty(ref _tenantPhone, value);
    }

    public string TenantAddress
    {
        get => _tenantAddress;
        set => SetProperty(ref _tenantAddress, value);
    }

    public string TenantNote
    {
        get => _tenantNote;
        set => SetProperty(ref _tenantNote, value);
    }

    public RentalNamedOption? SelectedPropertyOption
    {
        get => _selectedPropertyOption;
        set => SetProperty(ref _selectedPropertyOption, value);
    }

    public RentalNamedOption? SelectedTenantOption
    {
        get => _selectedTenantOption;
        set => SetProperty(ref _selectedTenantOption, value);
    }

    public string ContractNo
    {
        get => _contractNo;
        set => SetProperty(ref _contractNo, value);
    }

    /// <summary>
    /// Date fields are stored as yyyy-MM-dd text, and the text setter is private. The date picker
    /// binds to the DateTime? property, whose setter writes the same backing field and raises
    /// change for both names.
    /// </summary>
    public string DateSignedText
    {
        get => _dateSignedText;
        private set
        {
            if (SetProperty(ref _dateSignedText, value))
                OnPropertyChanged(nameof(DateSignedValue));
        }
    }

    /// <summary>
    /// Reading never throws: text that is not a valid yyyy-MM-dd date yields null through
    /// TryParseDateOnly. Assigning null stores an empty string.
    /// </summary>
    public DateTime? DateSignedValue
    {
        get => ToDateTime(TryParseDateOnly(_dateSignedText));
        set
        {
            var text = ToDateText(value);
            if (SetProperty(ref _dateSignedText, text, nameof(DateSignedText)))
                OnPropertyChanged(nameof(DateSignedValue));
        }
    }

    public string DateStartText
    {
        get => _dateStartText;
        private set
        {
            if (SetProperty(ref _dateStartText, value))
                OnPropertyChanged(nameof(DateStartValue));
        }
    }

    public DateTime? DateStartValue
    {
        get => ToDateTime(TryParseDateOnly(_dateStartText));
        set
        {
            var text = ToDateText(value);
            if (SetProperty(ref _dateStartText, text, nameof(DateStartText)))
                OnPropertyChanged(nameof(DateStartValue));
        }
    }

    public string DateEndText
    {
        get => _dateEndText;
        private set
        {
            if (SetProperty(ref _dateEndText, value))
                OnPropertyChanged(nameof(DateEndValue));
        }
    }

    public DateTime? DateEndValue
    {
        get => ToDateTime(TryParseDateOnly(_dateEndText));
        set
        {
            // While the contract is open-ended, writes are ignored and the end date keeps its
            // previous text. This is why OpenContractEditorAsync clears IsIndefinite before
            // loading a stored end date.
            if (IsIndefinite)
                return;

            var text = ToDateText(value);
            if (SetProperty(ref _dateEndText, text, nameof(DateEndText)))
                OnPropertyChanged(nameof(DateEndValue));
        }
    }

    /// <summary>
    /// When this flag is set, SaveAsync sends a null end date regardless of DateEndText.
    /// </summary>
    public bool IsIndefinite
    {
        get => _isIndefinite;
        set
        {
            if (SetProperty(ref _isIndefinite, value))
            {
                OnPropertyChanged(nameof(IsDateEndEnabled));
            }
        }
    }

    public bool IsDateEndEnabled => !IsIndefinite;

    public string ContractStatus
    {
        get => _contractStatus;
        set
        {
            if (SetProperty(ref _contractStatus, value))
                NotifyEditorChrome();
        }
    }

    public string RentAmountText
    {
        get => _rentAmountText;
        set => SetProperty(ref _rentAmountText, value);
    }

    public string Currency
    {
        get => _currency;
        set => SetProperty(ref _currency, value);
    }

    public string PaymentDayText
    {
        get => _paymentDayText;
        set => SetProperty(ref _paymentDayText, value);
    }

    public string DepositAmountText
    {
        get => _depositAmountText;
        set => SetProperty(ref _depositAmountText, value);
    }

    public bool DepositPaid
    {
        get => _depositPaid;
        set => SetProperty(ref _depositPaid, value);
    }

    public string ContractNote
    {
        get => _contractNote;
        set => SetProperty(ref _contractNote, value);
    }

    public RentalCostTypeOption? SelectedCostTypeOption
    {
        get => _selectedCostTypeOption;
        set => SetProperty(ref _selectedCostTypeOption, value);
    }

    public string CostMethod
    {
        get => _costMethod;
        set => SetProperty(ref _costMethod, value);
    }

    public string CostRateText
    {
        get => _costRateText;
        set => SetProperty(ref _costRateText, value);
    }

    public string CostFixedFeeText
    {
        get => _costFixedFeeText;
        set => SetProperty(ref _costFixedFeeText, value);
    }

    public string CostAppliesFromText
    {
        get => _costAppliesFromText;
        private set
        {
            if (SetProperty(ref _costAppliesFromText, value))
                OnPropertyChanged(nameof(CostAppliesFromValue));
        }
    }

    public DateTime? CostAppliesFromValue
    {
        get => ToDateTime(TryParseDateOnly(_costAppliesFromText));
        set
        {
            var text = ToDateText(value);
            if (SetProperty(ref _costAppliesFromText, text, nameof(CostAppliesFromText)))
                OnPropertyChanged(nameof(CostAppliesFromValue));
        }
    }

    public string CostAppliesToText
    {
        get => _costAppliesToText;
        private set
        {
            if (SetProperty(ref _costAppliesToText, value))
                OnPropertyChanged(nameof(CostAppliesToValue));
        }
    }

    public DateTime? CostAppliesToValue
    {
        get => ToDateTime(TryParseDateOnly(_costAppliesToText));
        set
        {
            var text = ToDateText(value);
            if (SetProperty(ref _costAppliesToText, text, nameof(CostAppliesToText)))
                OnPropertyChanged(nameof(CostAppliesToValue));
        }
    }

    public string CostPayable
    {
        get => _costPayable;
        set => SetProperty(ref _costPayable, value);
    }

    public bool CostIncludeInInvoice
    {
        get => _costIncludeInInvoice;
        set => SetProperty(ref _costIncludeInInvoice, value);
    }

    public string CostMeterInitialText
    {
        get => _costMeterInitialText;
        set => SetProperty(ref _costMeterInitialText, value);
    }

    public string CostNote
    {
        get => _costNote;
        set => SetProperty(ref _costNote, value);
    }

    public string CostTypeName
    {
        get => _costTypeName;
        set => SetProperty(ref _costTypeName, value);
    }

    public string CostTypeKind
    {
        get => _costTypeKind;
        set
        {
            if (SetProperty(ref _costTypeKind, value))
                OnPropertyChanged(nameof(CostTypeKindHint));
        }
    }

    public string CostTypeUnit
    {
        get => _costTypeUnit;
        set => SetProperty(ref _costTypeUnit, value);
    }

    public bool CostTypeIsEnabled
    {
        get => _costTypeIsEnabled;
        set
        {
            if (SetProperty(ref _costTypeIsEnabled, value))
                NotifyEditorChrome();
        }
    }

    public string CostTypeSortOrderText
    {
        get => _costTypeSortOrderText;
        set => SetProperty(ref _costTypeSortOrderText, value);
    }

    /// <summary>
    /// Changing the generate contract, year or month reloads the quantity inputs for that contract
    /// and period. The reload is skipped while OpenGenerateAsync suppresses it or when the generate
    /// form is not active.
    /// </summary>
    public RentalContractOption? SelectedGenerateContract
    {
        get => _selectedGenerateContract;
        set
        {
            if (SetProperty(ref _selectedGenerateContract, value))
            {
                QueueSettlementQuantityInputsRefresh();
            }
        }
    }

    public string GenerateYearText
    {
        get => _generateYearText;
        set
        {
            if (SetProperty(ref _generateYearText, value))
            {
                QueueSettlementQuantityInputsRefresh();
            }
        }
    }

    public string GenerateMonthText
    {
        get => _generateMonthText;
        set
        {
            if (SetProperty(ref _generateMonthText, value))
            {
                QueueSettlementQuantityInputsRefresh();
            }
        }
    }

    /// <summary>
    /// Only updates the combo value and its badge label through RentalLabels; nothing is saved
    /// here. ChangeSettlementStatusAsync is what sends this value to the service.
    /// </summary>
    public string SettlementStatus
    {
        get => _settlementStatus;
        set
        {
            if (SetProperty(ref _settlementStatus, value))
            {
                SettlementStatusLabel = RentalLabels.SettlementStatus(value);
                NotifyEditorChrome();
            }
        }
    }

    public string SettlementDetailText
    {
        get => _settlementDetailText;
        private set => SetProperty(ref _settlementDetailText, value);
    }

    public string SettlementPeriodTitle
    {
        get => _settlementPeriodTitle;
        private set => SetProperty(ref _settlementPeriodTitle, value);
    }

    public string SettlementContextText
    {
        get => _settlementContextText;
        private set => SetProperty(ref _settlementContextText, value);
    }

    public string SettlementRentText
    {
        get => _settlementRentText;
        private set => SetProperty(ref _settlementRentText, value);
    }

    public string SettlementFeesText
    {
        get => _settlementFeesText;
        private set => SetProperty(ref _settlementFeesText, value);
    }

    public string SettlementTaxText
    {
        get => _settlementTaxText;
        private set => SetProperty(ref _settlementTaxText, value);
    }

    public string SettlementTotalText
    {
        get => _settlementTotalText;
        private set => SetProperty(ref _settlementTotalText, value);
    }

    public string SettlementNetText
    {
        get => _settlementNetText;
        private set => SetProperty(ref _settlementNetText, value);
    }

    public string SettlementStatusLabel
    {
        get => _settlementStatusLabel;
        private set => SetProperty(ref _settlementStatusLabel, value);
    }

    public string SettlementItemsCountLabel
    {
        get => _settlementItemsCountLabel;
        private set => SetProperty(ref _settlementItemsCountLabel, value);
    }

    public string AdjustmentLabel
    {
        get => _adjustmentLabel;
        set => SetProperty(ref _adjustmentLabel, value);
    }

    public string AdjustmentAmountText
    {
        get => _adjustmentAmountText;
        set => SetProperty(ref _adjustmentAmountText, value);
    }

    public string AdjustmentNote
    {
        get => _adjustmentNote;
        set => SetProperty(ref _adjustmentNote, value);
    }

    /// <summary>
    /// Full refresh: checks the schema, fills the KPIs from the overview summary, then reloads only
    /// the current tab's list. Any failure ends in Status with a "Błąd" prefix, and IsBusy is
    /// cleared in every case.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        Status = "Ładowanie wynajmu...";
        try
        {
            if (!await _rentalService.IsSchemaReadyAsync())
            {
                // Without the rental tables, the lists and KPIs are blanked and the method stops
                // before asking for the overview.
                ClearLists();
                ActiveRentKpi = SettlementsKpi = "—";
                TenantsKpi = PropertiesKpi = "—";
                SettlementsHint = ContractsHint = PropertiesHint = string.Empty;
                Status = "Brak tabel wynajmu w bazie.";
                return;
            }

            // Only the summary part of the overview is used here; row lists come from the per-tab
            // list calls.
            var summary = (await _rentalService.GetOverviewAsync()).Summary;

            PropertiesKpi = summary.PropertiesCount.ToString(Pl);
            PropertiesHint = $"{summary.ActiveProperties} aktywnych";

            TenantsKpi = summary.TenantsCount.ToString(Pl);
            ContractsHint = $"{summary.ActiveContracts} z {summary.ContractsCount} umów aktywna";

            // Both money KPIs are shown with a fixed PLN suffix.
            ActiveRentKpi = Money(summary.ActiveRentTotal, "PLN");
            SettlementsKpi = Money(summary.SettlementsTotal, "PLN");
            SettlementsHint = $"{summary.SettlementsCount} rozliczeń";

            // Counts are turned into Polish phrases by FormatCount. For example, 3 properties and
            // 1 active contract give "3 lokale · 1 aktywna umowa".
            ActiveLocalsContractsKpi = FormatCount(summary.PropertiesCount, "lokal", "lokale", "lokali") + " · " + FormatActiveContractsKpi(summary.ActiveContracts);
            TenantsContextHint = FormatCount(summary.TenantsCount, "najemca", "najemców", "najemców") + " w bazie · " + ContractsHint;
            ActiveRentHint = "Z aktywnych umów";
            // The draft flag and the attention text both come from the summary's DraftSettlements
            // count; zero gives false and an empty text.
            HasDraftSettlements = summary.DraftSettlements > 0;
            DraftSettlementsAttention = FormatDraftSettlementsAttention(summary.DraftSettlements);

            await LoadCurrentTabListsAsync();
            Status = "Załadowano moduł wynajmu.";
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
    /// Lighter reload used after a tab switch. It runs the same schema check but does not refresh
    /// the KPIs.
    /// </summary>
    private async Task ReloadCurrentTabAsync()
    {
        IsBusy = true;
        try
        {
            if (!await _rentalService.IsSchemaReadyAsync())
            {
                ClearLists();
                Status = "Brak tabel wynajmu w bazie.";
                return;
            }

            await LoadCurrentTabListsAsync();
            Status = "Odświeżono listę.";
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
    /// Replaces only the active tab's full list. It then rebuilds the filter combo from the fresh
    /// rows before filtering, so a filter value that no longer exists is reset to "Wszystkie"
    /// first.
    /// </summary>
    private async Task LoadCurrentTabListsAsync()
    {
        switch (SelectedTabIndex)
        {
            case 0:
                _allProperties.Clear();
                foreach (var item in await _rentalService.ListPropertiesAsync())
                    _allProperties.Add(new PropertyRowVm(item));
                break;
            case 1:
                _allTenants.Clear();
                foreach (var item in await _rentalService.ListTenantsAsync())
                    _allTenants.Add(new TenantRowVm(item));
                break;
            case 2:
                _allContracts.Clear();
                foreach (var item in await _rentalService.ListContractsAsync())
                    _allContracts.Add(new ContractRowVm(item));
                break;
            case 3:
                _allSettlements.Clear();
                foreach (var item in await _rentalService.ListSettlementsAsync())
                    _allSettlements.Add(new SettlementRowVm(item));
                break;
            case 4:
                _allCostTypes.Clear();
                foreach (var item in await _rentalService.ListCostTypesAsync())
                    _allCostTypes.Add(new CostTypeRowVm(item));
                break;
        }

        RebuildFilterOptions();
        ApplyFilters();
    }

    /// <summary>
    /// Empties every tab's lists, both full and visible. Used when the schema is missing.
    /// </summary>
    private void ClearLists()
    {
        _allProperties.Clear();
        _allTenants.Clear();
        _allContracts.Clear();
        _allSettlements.Clear();
        _allCostTypes.Clear();
        Properties.Clear();
        Tenants.Clear();
        Contracts.Clear();
        Settlements.Clear();
        CostTypes.Clear();
        ListHeader = "Lista";
    }

    /// <summary>
    /// Resets search and filter through the fields and raises the changes by hand, so ApplyFilters
    /// runs once rather than once per setter.
    /// </summary>
    private void ClearFilters()
    {
        _searchText = string.Empty;
        _filterOption = AllFilterLabel;
        OnPropertyChanged(nameof(SearchText));
        OnPropertyChanged(nameof(FilterOption));
        ApplyFilters();
    }

    private void RebuildFilterOptions()
    {
        FilterOptions.Clear();
        FilterOptions.Add(AllFilterLabel);

        switch (SelectedTabIndex)
        {
            case 0:
            case 4:
                FilterLabel = "Aktywność";
                FilterOptions.Add(ActiveFilterLabel);
                FilterOptions.Add(InactiveFilterLabel);
                break;
            case 1:
                FilterLabel = "Typ";
                // For tenants, contracts and settlements, the filter values are the distinct
                // display labels found in the loaded rows, compared without case and sorted. The
                // Matches methods compare against these same labels.
                foreach (var value in _allTenants.Select(t => t.TypeLabel).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x))
                    FilterOptions.Add(value);
                break;
            case 2:
                FilterLabel = "Status";
                foreach (var value in _allContracts.Select(c => c.StatusText).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x))
                    FilterOptions.Add(value);
                break;
            case 3:
                FilterLabel = "Status";
                foreach (var value in _allSettlements.Select(s => s.StatusText).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x))
                    FilterOptions.Add(value);
                break;
            default:
                FilterLabel = "Filtr";
                break;
        }

        // If the new option list lacks the previously chosen filter, for example a status left
        // over from another tab, it falls back to "Wszystkie". This does not trigger ApplyFilters;
        // the caller runs it next.
        if (!FilterOptions.Contains(FilterOption))
        {
            _filterOption = AllFilterLabel;
            OnPropertyChanged(nameof(FilterOption));
        }
    }

    private void ApplyFilters()
    {
        switch (SelectedTabIndex)
        {
            case 0:
                {
                    // Each branch remembers the selected row's Id, rebuilds the visible list from
                    // the full one, and re-selects the row with that Id. If the row was filtered
                    // out or no longer exists, the selection becomes null.
                    var selectedId = SelectedProperty?.Source.Id;
                    Properties.Clear();
                    foreach (var item in _allProperties.Where(MatchesProperty))
                        Properties.Add(item);
                    SelectedProperty = selectedId.HasValue ? Properties.FirstOrDefault(p => p.Source.Id == selectedId.Value) : null;
                    SetSectionHeader("Lokale", Properties.Count, _allProperties.Count, "lokal", "lokale", "lokali");
                    break;
                }
            case 1:
                {
                    var selectedId = SelectedTenant?.Source.Id;
                    Tenants.Clear();
                    foreach (var item in _allTenants.Where(MatchesTenant))
                        Tenants.Add(item);
                    SelectedTenant = selectedId.HasValue ? Tenants.FirstOrDefault(t => t.Source.Id == selectedId.Value) : null;
                    SetSectionHeader("Najemcy", Tenants.Count, _allTenants.Count, "najemca", "najemców", "najemców");
                    break;
                }
            case 2:
                {
                    var selectedId = SelectedContract?.Source.Id;
                    Contracts.Clear();
                    foreach (var item in _allContracts.Where(MatchesContract))
                        Contracts.Add(item);
                    SelectedContract = selectedId.HasValue ? Contracts.FirstOrDefault(c => c.Source.Id == selectedId.Value) : null;
                    SetSectionHeader("Umowy", Contracts.Count, _allContracts.Count, "umowa", "umowy", "umów");
                    break;
                }
            case 3:
                {
                    var selectedId = SelectedSettlement?.Source.Id;
                    Settlements.Clear();
                    foreach (var item in _allSettlements.Where(MatchesSettlement))
                        Settlements.Add(item);
                    SelectedSettlement = selectedId.HasValue ? Settlements.FirstOrDefault(s => s.Source.Id == selectedId.Value) : null;
                    SetSectionHeader("Rozliczenia", Settlements.Count, _allSettlements.Count, "rozliczenie", "rozliczenia", "rozliczeń");
                    break;
                }
            case 4:
                {
                    var selectedId = SelectedCostType?.Source.Id;
                    CostTypes.Clear();
                    foreach (var item in _allCostTypes.Where(MatchesCostType))
                        CostTypes.Add(item);
                    SelectedCostType = selectedId.HasValue ? CostTypes.FirstOrDefault(c => c.Source.Id == selectedId.Value) : null;
                    SetSectionHeader("Koszty", CostTypes.Count, _allCostTypes.Count, "typ", "typy", "typów");
                    break;
                }
        }

        // These derived properties have no backing fields, so their changes are raised here after
        // each rebuild.
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(ShowDeleteAction));
        OnPropertyChanged(nameof(SelectedItemDisplayName));
        OnPropertyChanged(nameof(HasCurrentItems));
        OnPropertyChanged(nameof(HasAnyInCurrentTab));
        OnPropertyChanged(nameof(ShowEmptyAddAction));
        OnPropertyChanged(nameof(ShowEmptyClearFilters));
        OnPropertyChanged(nameof(CurrentEmptyStateText));
        OnPropertyChanged(nameof(CurrentEmptyStateActionLabel));
    }

    /// <summary>
    /// Example: with 3 of 10 properties visible, the count text is "3 z 10" and the header "Lokale
    /// (3 z 10)". With 5 of 5, they are "5 lokali" and "Lokale (5)".
    /// </summary>
    private void SetSectionHeader(string title, int filtered, int total, string one, string few, string many)
    {
        CurrentSectionTitle = title;
        CurrentSectionCountText = filtered == total ? FormatCount(filtered, one, few, many) : $"{filtered} z {total}";
        ListHeader = FormatListHeader(title, filtered, total);
    }

    private void UpdateSearchPlaceholder()
    {
        SearchPlaceholder = SelectedTabIndex switch
        {
            0 => "Nazwa lub adres",
            1 => "Nazwa lub kontakt",
            2 => "Numer, lokal lub najemca",
            3 => "Okres, lokal lub najemca",
            4 => "Nazwa typu kosztu",
            _ => "Szukaj",
        };
    }

    /// <summary>
    /// Picks the Polish word form: 1 takes the singular, 2 to 4 the "few" form, and anything else,
    /// including 0 and 22, the "many" form. For example, (22, "lokal", "lokale", "lokali") gives
    /// "22 lokali".
    /// </summary>
    private static string FormatCount(int count, string one, string few, string many)
    {
        var label = count == 1
            ? one
            : count is >= 2 and <= 4
                ? few
                : many;

        return $"{count} {label}";
    }

    private static string FormatActiveContractsKpi(int activeContracts)
    {
        return activeContracts == 1
            ? "1 aktywna umowa"
            : FormatCount(activeContracts, "aktywna umowa", "aktywne umowy", "aktywnych umów");
    }

    /// <summary>
    /// Zero or negative counts give an empty string, which leaves the attention text blank. 1 gives
    /// the singular sentence, 2–4 use "szkice", and 5 or more use "szkiców".
    /// </summary>
    private static string FormatDraftSettlementsAttention(int draftCount)
    {
        if (draftCount <= 0)
        {
            return string.Empty;
        }

        if (draftCount == 1)
        {
            return "1 szkic wymaga uwagi";
        }

        if (draftCount is >= 2 and <= 4)
        {
            return $"{draftCount} szkice wymagają uwagi";
        }

        return $"{draftCount} szkiców wymaga uwagi";
    }

    private bool MatchesProperty(PropertyRowVm item)
    {
        if (!MatchesSearch(item.DisplayName, item.Address))
        {
            return false;
        }

        // Active/Inactive test the row's IsActive flag; any other filter value, including
        // "Wszystkie", accepts the row.
        return FilterOption switch
        {
            ActiveFilterLabel => item.Source.IsActive,
            InactiveFilterLabel => !item.Source.IsActive,
            _ => true,
        };
    }

    private bool MatchesTenant(TenantRowVm item)
    {
        if (!MatchesSearch(item.DisplayName, item.Email, item.Phone, item.TypeLabel))
        {
            return false;
        }

        return FilterOption == AllFilterLabel
               || string.Equals(item.TypeLabel, FilterOption, StringComparison.OrdinalIgnoreCase);
    }

    private bool MatchesContract(ContractRowVm item)
    {
        if (!MatchesSearch(item.DisplayName, item.PropertyName, item.TenantName, item.StatusText))
        {
            return false;
        }

        return FilterOption == AllFilterLabel
               || string.Equals(item.StatusText, FilterOption, StringComparison.OrdinalIgnoreCase);
    }

    private bool MatchesSettlement(SettlementRowVm item)
    {
        if (!MatchesSearch(item.PeriodLabel, item.ContractLabel, item.PropertyName, item.TenantName, item.StatusText))
        {
            return false;
        }

        return FilterOption == AllFilterLabel
               || string.Equals(item.StatusText, FilterOption, StringComparison.OrdinalIgnoreCase);
    }

    private bool MatchesCostType(CostTypeRowVm item)
    {
        if (!MatchesSearch(item.DisplayName, item.KindLabel, item.Unit))
        {
            return false;
        }

        return FilterOption switch
        {
            ActiveFilterLabel => item.Source.IsEnabled,
            InactiveFilterLabel => !item.Source.IsEnabled,
            _ => true,
        };
    }

    /// <summary>
    /// Search is a trimmed, case-insensitive substring test over the given fields, and a blank
    /// search matches everything. For example, "  kow " becomes "kow" and matches a tenant whose
    /// email contains "Kow".
    /// </summary>
    private bool MatchesSearch(params string[] values)
    {
        if (string.IsNullOrWhiteSpace(SearchText))
            return true;

        var needle = SearchText.Trim();
        return values.Any(value => value.Contains(needle, StringComparison.OrdinalIgnoreCase));
    }

    private static string FormatListHeader(string title, int filtered, int total)
    {
        return filtered != total ? $"{title} ({filtered} z {total})" : $"{title} ({filtered})";
    }

    /// <summary>
    /// The settlements tab has no plain editor and falls through to a completed task; new
    /// settlements come from OpenGenerateAsync instead.
    /// </summary>
    private Task OpenNewAsync()
    {
        return SelectedTabIndex switch
        {
            0 => OpenPropertyEditorAsync(null),
            1 => OpenTenantEditorAsync(null),
            2 => OpenContractEditorAsync(null),
            4 => OpenCostTypeEditorAsync(null),
            _ => Task.CompletedTask,
        };
    }

    /// <summary>
    /// Each case needs a selection, so nothing opens without one. On the settlements tab, edit
    /// opens the settlement detail view.
    /// </summary>
    private Task OpenEditAsync()
    {
        return SelectedTabIndex switch
        {
            0 when SelectedProperty != null => OpenPropertyEditorAsync(SelectedProperty.Source.Id),
            1 when SelectedTenant != null => OpenTenantEditorAsync(SelectedTenant.Source.Id),
            2 when SelectedContract != null => OpenContractEditorAsync(SelectedContract.Source.Id),
            3 when SelectedSettlement != null => OpenSettlementDetailAsync(SelectedSettlement.Source.Id),
            4 when SelectedCostType != null => OpenCostTypeEditorAsync(SelectedCostType.Source.Id),
            _ => Task.CompletedTask,
        };
    }

    /// <summary>
    /// The editor openers share one sequence: set busy, load the form options, leave the settlement
    /// modes, fill the fields from the service or from defaults, then show the window and focus the
    /// first field. A missing record throws InvalidOperationException, which ends in Status with
    /// the "Błąd" prefix.
    /// </summary>
    private async Task OpenPropertyEditorAsync(long? id)
    {
        IsBusy = true;
        EditorError = null;
        try
        {
            await LoadFormOptionsAsync();
            IsSettlementDetail = false;
            IsSettlementGenerate = false;

            if (id.HasValue)
            {
                var detail = await _rentalService.GetPropertyAsync(id.Value)
                    ?? throw new InvalidOperationException("Nie znaleziono lokalu.");
                _editingId = detail.Id;
                IsNewProperty = false;
                PropertyName = detail.Name;
                PropertyAddress = detail.Address;
                PropertyAreaText = detail.AreaM2?.ToString("N2", Pl) ?? string.Empty;
                PropertyNote = detail.Note ?? string.Empty;
                PropertyIsActive = detail.IsActive;
                // Only new properties get an asset link. Existing ones get no selection here, and
                // SaveAsync ignores SelectedAsset unless IsNewProperty is set.
                SelectedAsset = null;
            }
            else
            {
                _editingId = null;
                IsNewProperty = true;
                PropertyName = string.Empty;
                PropertyAddress = string.Empty;
                PropertyAreaText = string.Empty;
                PropertyNote = string.Empty;
                PropertyIsActive = true;
                SelectedAsset = UnlinkedAssetOption;
            }

            ShowEditorWindow();
            RequestFocus("PropertyName");
            NotifyEditorChrome();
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

    private async Task OpenTenantEditorAsync(long? id)
    {
        IsBusy = true;
        EditorError = null;
        try
        {
            await LoadFormOptionsAsync();
            IsSettlementDetail = false;
            IsSettlementGenerate = false;

            if (id.HasValue)
            {
                var detail = await _rentalService.GetTenantAsync(id.Value)
                    ?? throw new InvalidOperationException("Nie znaleziono najemcy.");
                _editingId = detail.Id;
                TenantType = detail.TenantType;
                TenantName = detail.Name;
                TenantEmail = detail.Email ?? string.Empty;
                TenantPhone = detail.Phone ?? string.Empty;
                TenantAddress = detail.Address ?? string.Empty;
                TenantNote = detail.Note ?? string.Empty;
            }
            else
            {
                _editingId = null;
                TenantType = "PERSON";
                TenantName = string.Empty;
                TenantEmail = string.Empty;
                TenantPhone = string.Empty;
                TenantAddress = string.Empty;
                TenantNote = string.Empty;
            }

            ShowEditorWindow();
            RequestFocus("TenantName");
            NotifyEditorChrome();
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

    private async Task OpenContractEditorAsync(long? id)
    {
        IsBusy = true;
        EditorError = null;
        CostError = null;
        try
        {
            await LoadFormOptionsAsync();
            IsSettlementDetail = false;
            IsSettlementGenerate = false;
            // Cost rows from a previously opened contract are dropped and the nested cost form is
            // reset before the contract is bound.
            ContractCosts.Clear();
            ClearContractCostForm();

            if (id.HasValue)
            {
                var detail = await _rentalService.GetContractAsync(id.Value)
                    ?? throw new InvalidOperationException("Nie znaleziono umowy.");
                _editingId = detail.Id;
                SelectedPropertyOption = PropertyOptions.FirstOrDefault(o => o.Id == detail.PropertyId);
                SelectedTenantOption = TenantOptions.FirstOrDefault(o => o.Id == detail.TenantId);
                ContractNo = detail.ContractNo ?? string.Empty;
                DateSignedValue = ToDateTime(detail.DateSigned);
                DateStartValue = ToDateTime(detail.DateStart);
                // IsIndefinite is cleared first because the DateEndValue setter ignores writes
                // while it is set. The real flag is applied only after the stored end date has
                // been loaded.
                IsIndefinite = false;
                DateEndValue = ToDateTime(detail.DateEnd);
                IsIndefinite = detail.IsIndefinite;
                ContractStatus = detail.Status;
                RentAmountText = detail.RentAmount.ToString("N2", Pl);
                Currency = detail.Currency;
                // Adds the contract's currency to the combo if the rate dictionary lacks it, so
                // the stored value has a matching item.
                EnsureCurrencyOption(Currency);
                PaymentDayText = detail.PaymentDay.ToString(Inv);
                DepositAmountText = detail.DepositAmount?.ToString("N2", Pl) ?? string.Empty;
                DepositPaid = detail.DepositPaid;
                ContractNote = detail.Note ?? string.Empty;
                foreach (var cost in detail.Costs)
                    ContractCosts.Add(new ContractCostRowVm(cost));
            }
            else
            {
                _editingId = null;
                SelectedPropertyOption = PropertyOptions.FirstOrDefault();
                SelectedTenantOption = TenantOptions.FirstOrDefault();
                ContractNo = string.Empty;
                DateSignedValue = null;
                DateStartValue = DateTime.Today;
                DateEndValue = null;
                IsIndefinite = true;
                ContractStatus = "ACTIVE";
                RentAmountText = string.Empty;
                Currency = "PLN";
                EnsureCurrencyOption(Currency);
                PaymentDayText = "10";
                DepositAmountText = string.Empty;
                DepositPaid = false;
                ContractNote = string.Empty;
            }

            ShowEditorWindow();
            RequestFocus("ContractNo");
            NotifyEditorChrome();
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

    private async Task OpenCostTypeEditorAsync(long? id)
    {
        IsBusy = true;
        EditorError = null;
        try
        {
            await LoadFormOptionsAsync();
            IsSettlementDetail = false;
            IsSettlementGenerate = false;

            if (id.HasValue)
            {
                var detail = await _rentalService.GetCostTypeAsync(id.Value)
                    ?? throw new InvalidOperationException("Nie znaleziono pozycji słownika.");
                _editingId = detail.Id;
                CostTypeName = detail.Name;
                CostTypeKind = detail.Kind;
                CostTypeUnit = detail.Unit ?? string.Empty;
                CostTypeIsEnabled = detail.IsEnabled;
                CostTypeSortOrderText = detail.SortOrder.ToString(Inv);
            }
            else
            {
                _editingId = null;
                CostTypeName = string.Empty;
                CostTypeKind = "FIXED";
                CostTypeUnit = string.Empty;
                CostTypeIsEnabled = true;
                CostTypeSortOrderText = "0";
            }

            ShowEditorWindow();
            RequestFocus("CostTypeName");
            NotifyEditorChrome();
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
    /// Options are loaded first because BindSettlementDetailAsync may take the context label from
    /// ActiveContractOptions when no row is selected.
    /// </summary>
    private async Task OpenSettlementDetailAsync(long id)
    {
        IsBusy = true;
        EditorError = null;
        try
        {
            await LoadFormOptionsAsync();
            var detail = await _rentalService.GetSettlementAsync(id)
                ?? throw new InvalidOperationException("Nie znaleziono rozliczenia.");

            await BindSettlementDetailAsync(detail);
            ShowEditorWindow();
            RequestFocus(nameof(SettlementStatus));
            NotifyEditorChrome();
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
    /// Copies the service detail into the editor. The id, contract and period are kept for
    /// recalculation, the persisted status decides draft mode, and money values are formatted in
    /// Polish with a PLN suffix. Draft settlements reload their quantity inputs for the same
    /// contract and period; other statuses clear them.
    /// </summary>
    private async Task BindSettlementDetailAsync(RentalSettlementDetail detail)
    {
        _editingId = detail.Id;
        _settlementContractId = detail.ContractId;
        _settlementPeriodYear = detail.PeriodYear;
        _settlementPeriodMonth = detail.PeriodMonth;
        IsSettlementDetail = true;
        IsSettlementGenerate = false;
        SetPersistedSettlementStatus(detail.Status);
        SettlementPeriodTitle = $"Rozliczenie — {RentalLabels.MonthName(detail.PeriodMonth).ToLowerInvariant()} {detail.PeriodYear}";
        // The context text uses the selected list row's property and tenant names. With no
        // selected row, it falls back to the matching active contract option's label, or to empty
        // when none matches.
        SettlementContextText = SelectedSettlement is { } selected
            ? $"{selected.PropertyName} · {selected.TenantName}"
            : ActiveContractOptions.FirstOrDefault(o => o.Id == detail.ContractId)?.Label ?? string.Empty;
        SettlementRentText = Money(detail.RentAmount, "PLN");
        // Fees are the total minus the net rent. For example, a total of 1500 and a net rent of
        // 1200 give "300,00 PLN".
        SettlementFeesText = Money(detail.TotalAmount - detail.RentNet, "PLN");
        SettlementTaxText = Money(detail.RentTax, "PLN");
        SettlementTotalText = Money(detail.TotalAmount, "PLN");
        SettlementNetText = Money(detail.RentNet, "PLN");
        SettlementItemsCountLabel = FormatSettlementItemsCount(detail.Items.Count);
        SettlementDetailText = $"{SettlementPeriodTitle} · "
                               + $"Czynsz: {SettlementRentText} · "
                               + $"Opłaty: {SettlementFeesText} · "
                               + $"Podatek: {SettlementTaxText} · "
                               + $"Netto: {SettlementNetText} · "
                               + $"Razem: {SettlementTotalText}";
        SettlementItems.Clear();
        foreach (var item in detail.Items)
            SettlementItems.Add(new SettlementItemRowVm(item));

        // Adjustment fields are emptied on every bind, so text typed for one settlement does not
        // carry over to the next.
        AdjustmentAmountText = AdjustmentNote = AdjustmentLabel = string.Empty;
        if (IsDraftSettlement)
        {
            await RefreshSettlementQuantityInputsAsync(detail.ContractId, detail.PeriodYear, detail.PeriodMonth);
        }
        else
        {
            ClearSettlementQuantityInputs();
        }
        NotifyEditorChrome();
        NotifyCommands();
    }

    /// <summary>
    /// Both status fields are always updated, but the draft-related notifications and the command
    /// refresh run only when the persisted status actually changes, compared without case.
    /// </summary>
    private void SetPersistedSettlementStatus(string status)
    {
        var changed = !string.Equals(_persistedSettlementStatus, status, StringComparison.OrdinalIgnoreCase);
        _persistedSettlementStatus = status;
        SettlementStatus = status;

        if (!changed)
        {
            return;
        }

        OnPropertyChanged(nameof(IsDraftSettlement));
        OnPropertyChanged(nameof(ShowSettlementQuantityInputs));
        OnPropertyChanged(nameof(ShowSettlementDraftEditActions));
        OnPropertyChanged(nameof(ShowRecalculateSettlementAction));
        NotifyEditorChrome();
        NotifyCommands();
    }

    /// <summary>
    /// Opens the generate form. It clears the ids so no settlement is being edited, preselects the
    /// first active contract and the current month, and loads the matching quantity inputs before
    /// showing the window. ResolveEditorSize can then choose the taller size when inputs exist.
    /// </summary>
    private async Task OpenGenerateAsync()
    {
        IsBusy = true;
        EditorError = null;
        try
        {
            await LoadFormOptionsAsync();
            _editingId = null;
            _settlementContractId = null;
            IsSettlementDetail = false;
            IsSettlementGenerate = true;
            // Suppression stops the three assignments below from starting three overlapping input
            // refreshes. One awaited refresh runs after the flag is cleared.
            _suppressQuantityInputRefresh = true;
            SelectedGenerateContract = ActiveContractOptions.FirstOrDefault();
            GenerateYearText = DateTime.Now.Year.ToString(Inv);
            GenerateMonthText = DateTime.Now.Month.ToString(Inv);
            _suppressQuantityInputRefresh = false;
            await RefreshSettlementQuantityInputsAsync();
            ShowEditorWindow();
            RequestFocus("GenerateContract");
            NotifyEditorChrome();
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
    /// Refills every option collection from the service's form options, clearing each get-only
    /// collection and refilling it in place. UnlinkedAssets always starts with the "Bez powiązania"
    /// placeholder.
    /// </summary>
    private async Task LoadFormOptionsAsync()
    {
        var options = await _rentalService.GetFormOptionsAsync();

        TenantTypeOptions.Clear();
        foreach (var o in RentalLabels.TenantTypeOptionsFrom(options.TenantTypes))
            TenantTypeOptions.Add(o);

        ContractStatusOptions.Clear();
        foreach (var o in RentalLabels.ContractStatusOptionsFrom(options.ContractStatuses))
            ContractStatusOptions.Add(o);

        CostKindOptions.Clear();
        foreach (var o in RentalLabels.CostMethodOptionsFrom(options.CostKinds))
            CostKindOptions.Add(o);

        CostMethodOptions.Clear();
        foreach (var o in RentalLabels.CostMethodOptionsFrom(options.CostMethods))
            CostMethodOptions.Add(o);

        SettlementStatusOptions.Clear();
        foreach (var o in RentalLabels.SettlementStatusOptionsFrom(options.SettlementStatuses))
            SettlementStatusOptions.Add(o);

        PayableOptions.Clear();
        foreach (var o in RentalLabels.PayableOptions)
            PayableOptions.Add(o);

        PropertyOptions.Clear();
        foreach (var o in options.Properties)
            PropertyOptions.Add(o);

        TenantOptions.Clear();
        foreach (var o in options.Tenants)
            TenantOptions.Add(o);

        ActiveContractOptions.Clear();
        foreach (var o in options.ActiveContracts)
            ActiveContractOptions.Add(o);

        EnabledCostTypeOptions.Clear();
        foreach (var o in options.EnabledCostTypes)
            EnabledCostTypeOptions.Add(o);

        UnlinkedAssets.Clear();
        UnlinkedAssets.Add(UnlinkedAssetOption);
        foreach (var o in options.UnlinkedAssets)
            UnlinkedAssets.Add(o);

        // An empty currency takes the service default. The currency list is then loaded, and both
        // the current and the default codes are added if missing.
        if (string.IsNullOrWhiteSpace(Currency))
            Currency = options.DefaultCurrency;

        await LoadCurrencyOptionsAsync();
        EnsureCurrencyOption(Currency);
        EnsureCurrencyOption(options.DefaultCurrency);
    }

    /// <summary>
    /// Builds the currency list from the exchange-rate dictionary when its schema exists, keeping
    /// the current currency that was read before clearing. If the dictionary yields nothing or any
    /// call throws with the list still empty, PLN is added, so the list ends with at least one
    /// entry.
    /// </summary>
    private async Task LoadCurrencyOptionsAsync()
    {
        try
        {
            var current = Currency;
            CurrencyOptions.Clear();
            if (await _nbpRatesService.IsSchemaReadyAsync())
            {
                var dict = await _nbpRatesService.GetDictionaryAsync();
                foreach (var item in dict)
                {
                    CurrencyOptions.Add(new UiCodeOption(item.Code, item.Code));
                }
            }
            if (CurrencyOptions.Count == 0)
            {
                CurrencyOptions.Add(new UiCodeOption("PLN", "PLN"));
            }
            EnsureCurrencyOption(current);
        }
        catch
        {
            if (CurrencyOptions.Count == 0)
            {
                CurrencyOptions.Add(new UiCodeOption("PLN", "PLN"));
            }
        }
    }

    /// <summary>
    /// Saves the current tab's editor. Properties, tenants and cost types close the editor and do a
    /// full reload, while contracts stay open. Validation errors appear in EditorError and move
    /// focus to the reported field; other errors show their raw message.
    /// </summary>
    private async Task SaveAsync()
    {
        IsBusy = true;
        EditorError = null;
        try
        {
            switch (SelectedTabIndex)
            {
                case 0:
                    // The asset id is sent only for a new property with a real asset selected; the
                    // placeholder's Id of 0 fails the pattern and gives null.
                    await _rentalService.SavePropertyAsync(new RentalPropertyDraft(
                        _editingId,
                        PropertyName,
                        PropertyAddress,
                        ParseDecimal(PropertyAreaText),
                        PropertyNote,
                        PropertyIsActive,
                        IsNewProperty && SelectedAsset is { Id: > 0 } asset ? asset.Id : null));
                    break;
                case 1:
                    await _rentalService.SaveTenantAsync(new RentalTenantDraft(
                        _editingId,
                        TenantType,
                        TenantName,
                        TenantEmail,
                        TenantPhone,
                        TenantAddress,
                        TenantNote));
                    break;
                case 2:
                {
                    // Checks run before the service call: a missing property or tenant, a payment
                    // day that is not an integer, a blank rent, and a missing or malformed start
                    // date each throw RentalValidationException with a field name used for focus.
                    if (SelectedPropertyOption == null || SelectedTenantOption == null)
                        throw new RentalValidationException("property_id", "Wybierz lokal i najemcę.");
                    if (!int.TryParse(PaymentDayText.Trim(), System.Globalization.NumberStyles.Integer, Inv, out var paymentDay))
                        throw new RentalValidationException("payment_day", "Nieprawidłowy dzień płatności.");
                    var rent = ParseDecimal(RentAmountText) ?? throw new RentalValidationException("rent_amount", "Czynsz jest wymagany.");
                    var dateStart = ParseDateRequired(DateStartText, "date_start");
                    var result = await _rentalService.SaveContractAsync(new RentalContractDraft(
                        _editingId,
                        SelectedPropertyOption.Id,
                        SelectedTenantOption.Id,
                        ContractNo,
                        ParseDate(DateSignedText),
                        dateStart,
                        IsIndefinite ? null : ParseDate(DateEndText),
                        IsIndefinite,
                        ContractStatus,
                        rent,
                        Currency,
                        paymentDay,
                        ParseDecimal(DepositAmountText),
                        DepositPaid,
                        ContractNote));
                    // The saved contract's id replaces _editingId, so a newly created contract
                    // stays open in edit mode with its cost section unlocked. Costs are reloaded
                    // from the stored contract before the full reload.
                    _editingId = result.Id;
                    await RefreshContractCostsAsync(result.Id);
                    await LoadAsync();
                    Status = "Zapisano umowę.";
                    return;
                }
                case 4:
                    // A sort order that does not parse as an integer is saved as 0 rather than
                    // rejected.
                    if (!int.TryParse(CostTypeSortOrderText.Trim(), System.Globalization.NumberStyles.Integer, Inv, out var sortOrder))
                        sortOrder = 0;
                    await _rentalService.SaveCostTypeAsync(new RentalCostTypeDraft(
                        _editingId,
                        CostTypeName,
                        CostTypeKind,
                        CostTypeUnit,
                        CostTypeIsEnabled,
                        sortOrder));
                    break;
                case 3:
                default:
                    return;
            }

            // Non-contract saves close the editor before the reload, so the reload runs with the
            // editor state reset.
            CloseEditor();
            await LoadAsync();
            Status = "Zapisano.";
        }
        catch (RentalValidationException ex)
        {
            EditorError = ex.Message;
            ApplyValidationFieldFocus(ex.Field);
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

    /// <summary>
    /// Each branch shows a confirmation with a summary of the selected row. IsBusy is set only
    /// after the user confirms, so the dialog runs while the screen is idle. Cancelling leaves
    /// successStatus null, which skips the reload.
    /// </summary>
    private async Task DeleteAsync()
    {
        string? successStatus = null;

        try
        {
            switch (SelectedTabIndex)
            {
                case 0:
                    if (SelectedProperty != null)
                    {
                        var item = SelectedProperty;
                        // A property with contracts still gets the dialog, but it is passed
                        // canConfirm false and a close caption instead of a confirmable deletion.
                        var inUse = item.Source.ContractsCount > 0;
                        if (!ConfirmDialog.Delete(
                                "Sprawdź dane przed trwałym usunięciem.",
                                "Usuwanie lokalu",
                                "Usunąć ten lokal?",
                                "Usuń lokal",
                                "Anuluj",
                                warningText: "Lokal z powiązanymi umowami nie może zostać usunięty. Powiązanie ze składnikiem majątku zostanie odłączone. Tej operacji nie można cofnąć.",
                                summary: new ConfirmationDialogSummary(
                                    PrimaryLabel: "Lokal",
                                    PrimaryValue: item.DisplayName,
                                    AmountText: item.AreaText,
                                    DetailText: $"{item.Address} · {item.ContractsSummaryText}",
                                    AmountLabel: "Metraż",
                                    BadgeText: item.ActiveText),
                                canConfirm: !inUse,
                                closeText: "Zamknij"))
                        {
                            break;
                        }
                        IsBusy = true;
                        await _rentalService.DeletePropertyAsync(item.Source.Id);
                        successStatus = "Usunięto lokal.";
                    }
                    break;
                case 1:
                    if (SelectedTenant != null)
                    {
                        var item = SelectedTenant;
                        var inUse = item.Source.ContractsCount > 0;
                        if (!ConfirmDialog.Delete(
                                "Sprawdź dane przed trwałym usunięciem.",
                                "Usuwanie najemcy",
                                "Usunąć tego najemcę?",
                                "Usuń najemcę",
                                "Anuluj",
                                warningText: "Najemcy z powiązanymi umowami nie można usunąć. Tej operacji nie można cofnąć.",
                                summary: new ConfirmationDialogSummary(
                                    PrimaryLabel: "Najemca",
                                    PrimaryValue: item.DisplayName,
                                    AmountText: item.ContractsSummaryText,
                                    DetailText: $"{item.Email} · {item.Phone}",
                                    AmountLabel: "Umowy",
                                    BadgeText: item.TypeLabel),
                                canConfirm: !inUse,
                                closeText: "Zamknij"))
                        {
                            break;
                        }
                        IsBusy = true;
                        await _rentalService.DeleteTenantAsync(item.Source.Id);
                        successStatus = "Usunięto najemcę.";
                    }
                    break;
                case 2:
                    if (SelectedContract != null)
                    {
                        var item = SelectedContract;
                        if (!ConfirmDialog.Delete(
                                "Sprawdź dane przed trwałym usunięciem.",
                                "Usuwanie umowy",
                                "Usunąć tę umowę?",
                                "Usuń umowę",
                                "Anuluj",
                                warningText: "Umowy z powiązanymi rozliczeniami nie można usunąć. Konfiguracja kosztów zostanie usunięta razem z umową. Tej operacji nie można cofnąć.",
                                summary: new ConfirmationDialogSummary(
                                    PrimaryLabel: "Umowa",
                                    PrimaryValue: item.DisplayName,
                                    AmountText: item.RentText,
                                    DetailText: $"{item.PropertyName} · {item.TenantName} · {item.DatesText}",
                                    AmountLabel: "Czynsz",
                                    BadgeText: item.StatusText)))
                        {
                            break;
                        }
                        IsBusy = true;
                        await _rentalService.DeleteContractAsync(item.Source.Id);
                        successStatus = "Usunięto umowę.";
                    }
                    break;
                case 3:
                    // Same DRAFT check as CanDelete, so a selected settlement that is not a draft
                    // does nothing here.
                    if (SelectedSettlement?.Source is { Status: "DRAFT" })
                    {
                        var item = SelectedSettlement;
                        if (!ConfirmDialog.Delete(
                                "Sprawdź dane przed trwałym usunięciem.",
                                "Usuwanie rozliczenia",
                                "Usunąć ten szkic rozliczenia?",
                                "Usuń szkic",
                                "Anuluj",
                                warningText: "Usunięte zostaną również wszystkie pozycje tego rozliczenia. Usuwać można wyłącznie szkice. Tej operacji nie można cofnąć.",
                                summary: new ConfirmationDialogSummary(
                                    PrimaryLabel: "Rozliczenie",
                                    PrimaryValue: $"Rozliczenie za {item.PeriodLabel}",
                                    AmountText: item.TotalText,
                                    DetailText: $"{item.ContractLabel} · {item.PropertyName} / {item.TenantName}",
                                    AmountLabel: "Razem",
                                    BadgeText: item.StatusText)))
                        {
                            break;
                        }
                        IsBusy = true;
                        await _rentalService.DeleteSettlementAsync(item.Source.Id);
                        successStatus = "Usunięto szkic rozliczenia.";
                    }
                    break;
                case 4:
                    if (SelectedCostType != null)
                    {
                        var item = SelectedCostType;
                        var inUse = item.Source.ContractCostsCount > 0;
                        if (!ConfirmDialog.Delete(
                                "Sprawdź dane przed trwałym usunięciem.",
                                "Usuwanie typu kosztu",
                                "Usunąć tę pozycję kosztu?",
                                "Usuń pozycję",
                                "Anuluj",
                                warningText: "Pozycji używanej w umowach nie można usunąć. W takim przypadku wyłącz ją zamiast usuwać. Tej operacji nie można cofnąć.",
                                summary: new ConfirmationDialogSummary(
                                    PrimaryLabel: "Typ kosztu",
                                    PrimaryValue: item.DisplayName,
                                    AmountText: item.UsageText,
                                    DetailText: $"{item.KindLabel} · {item.Unit}",
                                    AmountLabel: "Wykorzystanie",
                                    BadgeText: item.EnabledText),
                                canConfirm: !inUse,
                                closeText: "Zamknij"))
                        {
                            break;
                        }
                        IsBusy = true;
                        await _rentalService.DeleteCostTypeAsync(item.Source.Id);
                        successStatus = "Usunięto pozycję kosztu.";
                    }
                    break;
            }

            // Reload and status update happen only after an actual deletion, and any open editor
            // is closed first.
            if (successStatus != null)
            {
                CloseEditor();
                await LoadAsync();
                Status = successStatus;
            }
        }
        catch (RentalValidationException ex)
        {
            // Validation failures from the service are turned into fixed messages that
            // ShowStatusError recognises as errors.
            Status = MapRentalDeleteError(ex.Message);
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
    /// Maps service messages by substring, checked in order, and the first match wins. For example,
    /// a message containing both "Najemca" and "umowy" gives the tenant text. Unmatched messages
    /// pass through unchanged. Each fixed reply contains a phrase listed in ShowStatusError, so it
    /// is styled as an error.
    /// </summary>
    private static string MapRentalDeleteError(string message)
    {
        if (message.Contains("powiązane umowy wynajmu", StringComparison.OrdinalIgnoreCase)
            || message.Contains("ma powiązane umowy wynajmu", StringComparison.OrdinalIgnoreCase))
        {
            return "Lokal ma powiązane umowy i nie może zostać usunięty.";
        }

        if (message.Contains("Najemca", StringComparison.OrdinalIgnoreCase)
            && message.Contains("umowy", StringComparison.OrdinalIgnoreCase))
        {
            return "Najemca ma powiązane umowy i nie może zostać usunięty.";
        }

        if (message.Contains("Umowa", StringComparison.OrdinalIgnoreCase)
            && message.Contains("rozliczenia", StringComparison.OrdinalIgnoreCase))
        {
            return "Umowa ma powiązane rozliczenia i nie może zostać usunięta.";
        }

        if (message.Contains("DRAFT", StringComparison.OrdinalIgnoreCase)
            || message.Contains("statusie DRAFT", StringComparison.OrdinalIgnoreCase))
        {
            return "Usunąć można tylko rozliczenia w statusie Szkic.";
        }

        if (message.Contains("używana w umowach", StringComparison.OrdinalIgnoreCase)
            || message.Contains("wyłącz ją zamiast", StringComparison.OrdinalIgnoreCase))
        {
            return "Pozycja jest używana w umowach — wyłącz ją zamiast usuwać.";
        }

        return message;
    }

    /// <summary>
    /// The service reports how many default cost types it added; 0 gives the "already contains
    /// entries" message after the reload.
    /// </summary>
    private async Task SeedDefaultsAsync()
    {
        IsBusy = true;
        try
        {
            var count = await _rentalService.SeedDefaultCostTypesAsync();
            await LoadAsync();
            Status = count == 0 ? "Słownik kosztów już zawiera pozycje." : $"Dodano {count} domyślnych pozycji kosztów.";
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
    /// A new cost defaults to applying from the contract's start date.
    /// </summary>
    private void BeginNewContractCost()
    {
        ClearContractCostForm();
        CostError = null;
        CostAppliesFromValue = DateStartValue;
        ContractCostFormTitle = "Dodaj koszt";
        IsContractCostFormVisible = true;
    }

    /// <summary>
    /// Loads the selected cost into the form. If its cost type is not among the enabled options,
    /// the type selection becomes null and saving stops with "Wybierz typ kosztu".
    /// </summary>
    private void BeginEditContractCost()
    {
        if (SelectedContractCost == null)
            return;
        var cost = SelectedContractCost.Source;
        _editingCostId = cost.Id;
        SelectedCostTypeOption = EnabledCostTypeOptions.FirstOrDefault(o => o.Id == cost.CostTypeId);
        CostMethod = cost.Method;
        CostRateText = cost.Rate?.ToString("N2", Pl) ?? string.Empty;
        CostFixedFeeText = cost.FixedFee?.ToString("N2", Pl) ?? string.Empty;
        CostAppliesFromValue = ToDateTime(cost.AppliesFrom);
        CostAppliesToValue = ToDateTime(cost.AppliesTo);
        CostPayable = cost.Payable;
        CostIncludeInInvoice = cost.IncludeInInvoice;
        CostMeterInitialText = cost.MeterInitialReading?.ToString("N2", Pl) ?? string.Empty;
        CostNote = cost.Note ?? string.Empty;
        CostError = null;
        ContractCostFormTitle = "Edytuj koszt";
        IsContractCostFormVisible = true;
    }

    private void CancelContractCostEdit()
    {
        IsContractCostFormVisible = false;
        ClearContractCostForm();
        CostError = null;
    }

    /// <summary>
    /// Requires a saved contract and a chosen cost type; either failure is reported in CostError
    /// without going busy. The applies-from date is required. After success the form is hidden and
    /// the cost list is reloaded from the service.
    /// </summary>
    private async Task SaveContractCostAsync()
    {
        if (!_editingId.HasValue)
        {
            CostError = "Najpierw zapisz umowę.";
            return;
        }

        if (SelectedCostTypeOption == null)
        {
            CostError = "Wybierz typ kosztu.";
            return;
        }

        IsBusy = true;
        CostError = null;
        try
        {
            await _rentalService.SaveContractCostAsync(_editingId.Value, new RentalContractCostDraft(
                _editingCostId,
                SelectedCostTypeOption.Id,
                CostMethod,
                ParseDecimal(CostRateText),
                ParseDecimal(CostFixedFeeText),
                ParseDateRequired(CostAppliesFromText, "applies_from"),
                ParseDate(CostAppliesToText),
                CostPayable,
                CostIncludeInInvoice,
                ParseDecimal(CostMeterInitialText),
                CostNote));
            ClearContractCostForm();
            IsContractCostFormVisible = false;
            await RefreshContractCostsAsync(_editingId.Value);
            NotifyEditorChrome();
            Status = "Zapisano koszt umowy.";
        }
        catch (RentalValidationException ex)
        {
            CostError = ex.Message;
            ApplyValidationFieldFocus(ex.Field);
        }
        catch (Exception ex)
        {
            CostError = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Confirms using the cost type name, then deletes by contract id and cost id. Failures go to
    /// CostError, not to the status bar.
    /// </summary>
    private async Task DeleteContractCostAsync()
    {
        if (!_editingId.HasValue || SelectedContractCost == null)
            return;
        if (!Confirm($"Usunąć koszt „{SelectedContractCost.Source.CostTypeName}”?", "Umowy"))
            return;

        IsBusy = true;
        try
        {
            await _rentalService.DeleteContractCostAsync(_editingId.Value, SelectedContractCost.Source.Id);
            ClearContractCostForm();
            IsContractCostFormVisible = false;
            await RefreshContractCostsAsync(_editingId.Value);
            NotifyEditorChrome();
            Status = "Usunięto koszt umowy.";
        }
        catch (Exception ex)
        {
            CostError = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Rebuilds the cost rows from a fresh contract detail; if the service returns no contract, the
    /// list stays empty.
    /// </summary>
    private async Task RefreshContractCostsAsync(long contractId)
    {
        var detail = await _rentalService.GetContractAsync(contractId);
        ContractCosts.Clear();
        if (detail == null)
        {
            NotifyEditorChrome();
            return;
        }

        foreach (var cost in detail.Costs)
            ContractCosts.Add(new ContractCostRowVm(cost));
        NotifyEditorChrome();
    }

    /// <summary>
    /// Validates the selection and period before going busy: the year must parse as an integer and
    /// the month must be 1 to 12, so month text "13" is rejected. After generating, the screen is
    /// reloaded and the new settlement is opened in detail mode.
    /// </summary>
    private async Task GenerateSettlementAsync()
    {
        if (SelectedGenerateContract == null)
        {
            EditorError = "Wybierz umowę.";
            return;
        }

        if (!int.TryParse(GenerateYearText.Trim(), System.Globalization.NumberStyles.Integer, Inv, out var year)
            || !int.TryParse(GenerateMonthText.Trim(), System.Globalization.NumberStyles.Integer, Inv, out var month)
            || month is < 1 or > 12)
        {
            EditorError = "Podaj poprawny rok i miesiąc (1–12).";
            return;
        }

        IsBusy = true;
        EditorError = null;
        try
        {
            var detail = await _rentalService.GenerateSettlementAsync(
                SelectedGenerateContract.Id,
                year,
                month,
                BuildQuantitiesDictionary());
            await LoadAsync();
            await OpenSettlementDetailAsync(detail.Id);
            Status = "Wygenerowano rozliczenie.";
        }
        catch (RentalValidationException ex)
        {
            EditorError = ex.Message;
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

    /// <summary>
    /// Regenerates the open settlement through the same GenerateSettlementAsync call, using the
    /// contract and period stored at bind time plus the current quantity inputs. A missing contract
    /// id, a year below 2000 or a month outside 1–12 stops with an error; these are the values
    /// ResetEditorState leaves behind.
    /// </summary>
    private async Task RecalculateSettlementAsync()
    {
        if (_settlementContractId is not { } contractId
            || _settlementPeriodYear < 2000
            || _settlementPeriodMonth is < 1 or > 12)
        {
            EditorError = "Brak danych okresu rozliczenia.";
            return;
        }

        IsBusy = true;
        EditorError = null;
        try
        {
            var detail = await _rentalService.GenerateSettlementAsync(
                contractId,
                _settlementPeriodYear,
                _settlementPeriodMonth,
                BuildQuantitiesDictionary());
            await LoadAsync();
            await OpenSettlementDetailAsync(detail.Id);
            Status = "Przeliczono rozliczenie.";
        }
        catch (RentalValidationException ex)
        {
            EditorError = ex.Message;
            ApplyValidationFieldFocus(ex.Field);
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

    /// <summary>
    /// Maps each cost type id to its parsed quantity. Blank inputs become null, an unparsable value
    /// throws RentalValidationException from ParseDecimal, and a repeated cost type id keeps the
    /// last row's value.
    /// </summary>
    private Dictionary<long, decimal?> BuildQuantitiesDictionary()
    {
        var map = new Dictionary<long, decimal?>();
        foreach (var row in SettlementQuantityInputs)
        {
            map[row.CostTypeId] = ParseDecimal(row.ValueText);
        }

        return map;
    }

    /// <summary>
    /// Fire-and-forget refresh. RefreshSettlementQuantityInputsAsync catches its own exceptions and
    /// shows them in EditorError, so discarding the task loses none.
    /// </summary>
    private void QueueSettlementQuantityInputsRefresh()
    {
        if (_suppressQuantityInputRefresh || !IsSettlementGenerate)
        {
            return;
        }

        _ = RefreshSettlementQuantityInputsAsync();
    }

    /// <summary>
    /// Takes the contract and period from the arguments first, then from the generate form, then
    /// the contract id stored for the detail view. An unparsable year or month becomes 0 and, like
    /// a year below 2000 or a month outside 1–12, clears the inputs without calling the service.
    /// For example, year text "abc" gives 0 and clears the list.
    /// </summary>
    private async Task RefreshSettlementQuantityInputsAsync(
        long? contractId = null,
        int? year = null,
        int? month = null)
    {
        try
        {
            var resolvedContractId = contractId
                ?? SelectedGenerateContract?.Id
                ?? _settlementContractId;
            if (!resolvedContractId.HasValue)
            {
                ClearSettlementQuantityInputs();
                return;
            }

            var resolvedYear = year ?? (int.TryParse(GenerateYearText.Trim(), System.Globalization.NumberStyles.Integer, Inv, out var y) ? y : 0);
            var resolvedMonth = month ?? (int.TryParse(GenerateMonthText.Trim(), System.Globalization.NumberStyles.Integer, Inv, out var m) ? m : 0);

            if (resolvedYear < 2000 || resolvedMonth is < 1 or > 12)
            {
                ClearSettlementQuantityInputs();
                return;
            }

            var inputs = await _rentalService.GetSettlementQuantityInputsAsync(
                resolvedContractId.Value,
                resolvedYear,
                resolvedMonth);

            SettlementQuantityInputs.Clear();
            foreach (var input in inputs)
            {
                SettlementQuantityInputs.Add(new SettlementQuantityInputRowVm(input));
            }

            OnPropertyChanged(nameof(HasSettlementQuantityInputs));
            OnPropertyChanged(nameof(ShowSettlementQuantityInputs));
            NotifyEditorChrome();
        }
        catch (Exception ex)
        {
            // On failure the inputs are cleared, and the message is shown only when a settlement
            // form is open.
            ClearSettlementQuantityInputs();
            if (IsSettlementGenerate || IsSettlementDetail)
            {
                EditorError = ex.Message;
            }
        }
    }

    private void ClearSettlementQuantityInputs()
    {
        SettlementQuantityInputs.Clear();
        OnPropertyChanged(nameof(HasSettlementQuantityInputs));
        OnPropertyChanged(nameof(ShowSettlementQuantityInputs));
    }

    /// <summary>
    /// Sends the status chosen in the combo and rebinds the editor from the returned detail, which
    /// updates the persisted status and draft mode. The lists are then reloaded.
    /// </summary>
    private async Task ChangeSettlementStatusAsync()
    {
        if (_editingId is not { } id)
            return;
        IsBusy = true;
        EditorError = null;
        try
        {
            var detail = await _rentalService.UpdateSettlementStatusAsync(id, SettlementStatus);
            await BindSettlementDetailAsync(detail);
            await LoadAsync();
            Status = "Zmieniono status rozliczenia.";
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

    /// <summary>
    /// A non-blank amount is required, while the label and note are sent as typed. Afterwards the
    /// settlement detail is reopened from the service to show its current items and totals.
    /// </summary>
    private async Task AddAdjustmentAsync()
    {
        if (_editingId is not { } settlementId)
            return;
        IsBusy = true;
        EditorError = null;
        try
        {
            var amount = ParseDecimal(AdjustmentAmountText)
                         ?? throw new RentalValidationException("amount", "Kwota korekty jest wymagana.");
            await _rentalService.AddSettlementAdjustmentAsync(settlementId, AdjustmentLabel, amount, AdjustmentNote);
            AdjustmentAmountText = AdjustmentNote = AdjustmentLabel = string.Empty;
            await OpenSettlementDetailAsync(settlementId);
            await LoadAsync();
            Status = "Dodano korektę.";
        }
        catch (RentalValidationException ex)
        {
            EditorError = ex.Message;
            ApplyValidationFieldFocus(ex.Field);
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

    /// <summary>
    /// Opens the editor through the session at a size chosen by the current mode. ResetEditorState
    /// is passed to the session as a callback, along with the key string "rentals.editor".
    /// </summary>
    private void ShowEditorWindow()
    {
        IsEditorOpen = true;
        NotifyEditorChrome();
        var (width, height) = ResolveEditorSize();
        _editorSession.Show(
            this,
            () => new Views.RentalEditorView(),
            EditorHeading,
            ResetEditorState,
            width,
            height,
            true,
            false,
            "rentals.editor");
        _editorSession.SetTitle(EditorHeading);
    }

    /// <summary>
    /// Settlement forms grow when quantity inputs exist. Generate is 660 wide and 760 or 520 high;
    /// detail is 740 wide and 900 or 800 high. Other tabs use a fixed size each, e.g. the contract
    /// editor is 740 by 800.
    /// </summary>
    private (double Width, double Height) ResolveEditorSize()
    {
        if (IsSettlementGenerate)
        {
            var height = HasSettlementQuantityInputs ? 760 : 520;
            return (660, height);
        }

        if (IsSettlementDetail)
        {
            var height = HasSettlementQuantityInputs ? 900 : 800;
            return (740, height);
        }

        var (width, fallbackHeight) = SelectedTabIndex switch
        {
            0 => (680, 720),
            1 => (680, 680),
            2 => (740, 800),
            4 => (680, 620),
            _ => (680, 720),
        };
        return (width, fallbackHeight);
    }

    /// <summary>
    /// When the window is open, closing goes through the session, which was given ResetEditorState
    /// in ShowEditorWindow. Otherwise the state is reset here directly, so the reset also happens
    /// when no window exists.
    /// </summary>
    private void CloseEditor()
    {
        if (_editorSession.IsOpen)
            _editorSession.Close();
        else
            ResetEditorState();
    }

    /// <summary>
    /// Returns the editor to neutral: settlement flags off, ids and stored period cleared, summary
    /// texts emptied, and the persisted status back to DRAFT. The property, tenant, contract and
    /// cost-type fields keep their values; each opener sets them again.
    /// </summary>
    private void ResetEditorState()
    {
        IsSettlementDetail = false;
        IsSettlementGenerate = false;
        EditorError = null;
        CostError = null;
        _editingId = null;
        _editingCostId = null;
        _settlementContractId = null;
        _settlementPeriodYear = 0;
        _settlementPeriodMonth = 0;
        IsContractCostFormVisible = false;
        ContractCostFormTitle = "Dodaj koszt";
        SettlementPeriodTitle = string.Empty;
        SettlementContextText = string.Empty;
        SettlementRentText = string.Empty;
        SettlementFeesText = string.Empty;
        SettlementTaxText = string.Empty;
        SettlementTotalText = string.Empty;
        SettlementNetText = string.Empty;
        SettlementStatusLabel = string.Empty;
        SettlementItemsCountLabel = string.Empty;
        SettlementDetailText = string.Empty;
        // Written to the field directly, bypassing SetPersistedSettlementStatus. The
        // NotifyEditorChrome call at the end raises IsDraftSettlement and its dependents.
        _persistedSettlementStatus = "DRAFT";
        ClearSettlementQuantityInputs();
        FocusField = null;
        IsEditorOpen = false;
        NotifyEditorChrome();
    }

    /// <summary>
    /// Resets the nested cost form to its defaults, picks the first enabled cost type, clears the
    /// selected cost row and hides the form.
    /// </summary>
    private void ClearContractCostForm()
    {
        _editingCostId = null;
        SelectedCostTypeOption = EnabledCostTypeOptions.FirstOrDefault();
        CostMethod = "FIXED";
        CostRateText = CostFixedFeeText = string.Empty;
        CostAppliesFromValue = null;
        CostAppliesToValue = null;
        CostPayable = "POSTPAID";
        CostIncludeInInvoice = true;
        CostMeterInitialText = CostNote = string.Empty;
        SelectedContractCost = null;
        IsContractCostFormVisible = false;
    }

    private void NotifyEditorVisibility()
    {
        OnPropertyChanged(nameof(IsPropertyEditor));
        OnPropertyChanged(nameof(IsTenantEditor));
        OnPropertyChanged(nameof(IsContractEditor));
        OnPropertyChanged(nameof(IsSettlementEditor));
        OnPropertyChanged(nameof(IsCostEditor));
        NotifyEditorChrome();
    }

    /// <summary>
    /// Raises every editor-derived property at once. They have no backing fields, so any change to
    /// the editor mode, status or the fields they read must be followed by this call.
    /// </summary>
    private void NotifyEditorChrome()
    {
        OnPropertyChanged(nameof(IsEditingExisting));
        OnPropertyChanged(nameof(EditorHeading));
        OnPropertyChanged(nameof(EditorDescription));
        OnPropertyChanged(nameof(EditorPrimaryActionLabel));
        OnPropertyChanged(nameof(ShowPrimarySaveAction));
        OnPropertyChanged(nameof(ShowGeneratePrimaryAction));
        OnPropertyChanged(nameof(ShowSettlementCloseOnly));
        OnPropertyChanged(nameof(HasSettlementQuantityInputs));
        OnPropertyChanged(nameof(ShowSettlementQuantityInputs));
        OnPropertyChanged(nameof(ShowSettlementDraftEditActions));
        OnPropertyChanged(nameof(ShowRecalculateSettlementAction));
        OnPropertyChanged(nameof(IsDraftSettlement));
        OnPropertyChanged(nameof(StatusBadgeLabel));
        OnPropertyChanged(nameof(ShowStatusBadge));
        OnPropertyChanged(nameof(TenantNameLabel));
        OnPropertyChanged(nameof(CostTypeKindHint));
        OnPropertyChanged(nameof(ActiveContractCostsCountLabel));
        OnPropertyChanged(nameof(CanManageContractCosts));
        OnPropertyChanged(nameof(ShowContractCostsLockedHint));
        OnPropertyChanged(nameof(IsDateEndEnabled));
    }

    /// <summary>
    /// SetProperty ignores equal values, so a repeated request for the same field is raised by hand
    /// to let the view move focus there again.
    /// </summary>
    private void RequestFocus(string field)
    {
        if (FocusField == field)
        {
            OnPropertyChanged(nameof(FocusField));
            return;
        }

        FocusField = field;
    }

    private void ApplyValidationFieldFocus(string field)
    {
        if (string.IsNullOrWhiteSpace(field))
        {
            return;
        }

        // Maps service field names to view focus targets. "name" and "status" are told apart by
        // which editor is open, through the when guards, and unknown names leave focus unchanged.
        switch (field.Trim().ToLowerInvariant())
        {
            case "name" when IsPropertyEditor:
                RequestFocus(nameof(PropertyName));
                break;
            case "area_m2":
                RequestFocus("PropertyArea");
                break;
            case "address":
                RequestFocus(nameof(PropertyAddress));
                break;
            case "asset_id":
                RequestFocus(nameof(SelectedAsset));
                break;
            case "tenant_type":
            case "name" when IsTenantEditor:
                RequestFocus(nameof(TenantName));
                break;
            case "email":
                RequestFocus(nameof(TenantEmail));
                break;
            case "property_id":
                RequestFocus(nameof(SelectedPropertyOption));
                break;
            case "tenant_id":
                RequestFocus(nameof(SelectedTenantOption));
                break;
            case "contract_no":
            case "status" when IsContractEditor:
                RequestFocus(nameof(ContractNo));
                break;
            case "date":
            case "date_signed":
                RequestFocus("DateSigned");
                break;
            case "date_start":
                RequestFocus("DateStart");
                break;
            case "date_end":
                RequestFocus("DateEnd");
                break;
            case "rent_amount":
                RequestFocus("RentAmount");
                break;
            case "payment_day":
                RequestFocus("PaymentDay");
                break;
            case "method":
            case "cost_type_id":
            case "applies_from":
                RequestFocus("ContractCost");
                break;
            case "name" when IsCostEditor:
            case "kind":
                RequestFocus(nameof(CostTypeName));
                break;
            case "contract_id" when IsSettlementGenerate:
                RequestFocus("GenerateContract");
                break;
            case "period":
                RequestFocus("GenerateMonth");
                break;
            case "label":
            case "amount":
                RequestFocus(nameof(AdjustmentLabel));
                break;
            case "status" when IsSettlementDetail:
                RequestFocus(nameof(SettlementStatus));
                break;
        }
    }

    /// <summary>
    /// Adds a code only when no option already matches it without case; blank codes are ignored.
    /// </summary>
    private void EnsureCurrencyOption(string? currency)
    {
        if (string.IsNullOrWhiteSpace(currency))
            return;
        if (CurrencyOptions.Any(option => string.Equals(option.Code, currency, StringComparison.OrdinalIgnoreCase)))
            return;
        CurrencyOptions.Add(new UiCodeOption(currency, currency));
    }

    /// <summary>
    /// Re-evaluates every command and refreshes the selection-related properties.
    /// </summary>
    private void NotifyCommands()
    {
        LoadCommand.NotifyCanExecuteChanged();
        NewCommand.NotifyCanExecuteChanged();
        EditCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
        SeedDefaultsCommand.NotifyCanExecuteChanged();
        NewContractCostCommand.NotifyCanExecuteChanged();
        EditContractCostCommand.NotifyCanExecuteChanged();
        CancelContractCostEditCommand.NotifyCanExecuteChanged();
        SaveContractCostCommand.NotifyCanExecuteChanged();
        DeleteContractCostCommand.NotifyCanExecuteChanged();
        GenerateSettlementCommand.NotifyCanExecuteChanged();
        OpenGenerateCommand.NotifyCanExecuteChanged();
        ChangeSettlementStatusCommand.NotifyCanExecuteChanged();
        AddAdjustmentCommand.NotifyCanExecuteChanged();
        RecalculateSettlementCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(ShowDeleteAction));
        OnPropertyChanged(nameof(SelectedItemDisplayName));
        OnPropertyChanged(nameof(ContextActionLabel));
    }

    private static bool Confirm(string message, string caption)
        => ConfirmDialog.Delete(
            message,
            caption: caption);

    /// <summary>
    /// Formats with two decimals in pl-PL style, so 1234.5 shows with a comma decimal separator,
    /// the culture's group separator and the " PLN" suffix.
    /// </summary>
    private static string Money(decimal amount, string currency)
        => $"{amount.ToString("N2", Pl)} {currency}";

    /// <summary>
    /// Strict yyyy-MM-dd parse for saving. Blank gives null; anything else that fails to match
    /// throws a validation error with field "date", which focuses the signing date.
    /// </summary>
    private static DateOnly? ParseDate(string? text)
    {
        text = text?.Trim();
        if (string.IsNullOrWhiteSpace(text))
            return null;
        if (!DateOnly.TryParseExact(text, "yyyy-MM-dd", Inv, System.Globalization.DateTimeStyles.None, out var d))
            throw new RentalValidationException("date", "Nieprawidłowa data (yyyy-MM-dd).");
        return d;
    }

    /// <summary>
    /// Same parse, but blank throws with the caller's field name, e.g. "date_start" focuses the
    /// start date.
    /// </summary>
    private static DateOnly ParseDateRequired(string? text, string field)
    {
        return ParseDate(text) ?? throw new RentalValidationException(field, "Data jest wymagana (yyyy-MM-dd).");
    }

    /// <summary>
    /// Accepts both dot and comma decimals. Spaces and non-breaking spaces are removed, commas
    /// become dots for an invariant parse, and pl-PL is the second attempt. For example, "1 234,50"
    /// becomes "1234.50" and parses to 1234.50. Blank gives null, and failure throws with field
    /// "amount".
    /// </summary>
    private static decimal? ParseDecimal(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        var normalized = text.Replace('\u00A0', ' ').Replace(" ", string.Empty);
        if (decimal.TryParse(normalized.Replace(',', '.'), System.Globalization.NumberStyles.Number, Inv, out var value))
            return value;
        if (decimal.TryParse(normalized, System.Globalization.NumberStyles.Number, Pl, out value))
            return value;
        throw new RentalValidationException("amount", "Nieprawidłowa kwota.");
    }

    /// <summary>
    /// Lenient twin of ParseDate used by the bindable getters: invalid text gives null instead of
    /// throwing.
    /// </summary>
    private static DateOnly? TryParseDateOnly(string? text)
    {
        text = text?.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        return DateOnly.TryParseExact(text, "yyyy-MM-dd", Inv, System.Globalization.DateTimeStyles.None, out var d)
            ? d
            : null;
    }

    /// <summary>
    /// Converts to a midnight DateTime for the date pickers.
    /// </summary>
    private static DateTime? ToDateTime(DateOnly? value)
    {
        return value.HasValue ? value.Value.ToDateTime(TimeOnly.MinValue) : null;
    }

    private static DateTime? ToDateTime(DateOnly value)
    {
        return value.ToDateTime(TimeOnly.MinValue);
    }

    /// <summary>
    /// Drops the time part and writes yyyy-MM-dd with invariant digits; null gives an empty string.
    /// </summary>
    private static string ToDateText(DateTime? value)
    {
        return value.HasValue ? DateOnly.FromDateTime(value.Value).ToString("yyyy-MM-dd", Inv) : string.Empty;
    }

    /// <summary>
    /// Polish plural for item counts: 1 gives "pozycja", and a last digit of 2–4 gives "pozycje"
    /// unless the last two digits are 12–14; everything else gives "pozycji". For example, 22 gives
    /// "22 pozycje", 12 gives "12 pozycji" and 0 gives "0 pozycji".
    /// </summary>
    private static string FormatSettlementItemsCount(int count)
    {
        var mod10 = count % 10;
        var mod100 = count % 100;
        if (count == 1)
        {
            return "1 pozycja";
        }

        if (mod10 is >= 2 and <= 4 && mod100 is < 12 or > 14)
        {
            return $"{count} pozycje";
        }

        return $"{count} pozycji";
    }
}
