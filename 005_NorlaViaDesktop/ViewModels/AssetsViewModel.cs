/*
 * Drives the assets screen. LoadAsync pulls an overview from the asset service into an unfiltered
 * master list, then turns its summary into formatted KPI strings and structure segments.
 * ApplyFilters copies the rows that match the search, type and status filters into Items. Editing
 * happens in a separate editor window: PrepareFormAsync loads the option lists before it fills the
 * text-based form fields. SaveAsync validates those fields and builds an AssetDraft for the
 * service, then closes the editor and reloads, as DeleteAsync also does. The IsBusy flag is shared
 * by every async operation and gates most commands while one runs.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Assets;
using NorlaVia.Application.Planner;
using NorlaVia.Desktop.Ui;
using NorlaVia.Desktop.Views;

namespace NorlaVia.Desktop.ViewModels;

public sealed class AssetsViewModel : ObservableObject
{
    /// <summary>
    /// These labels are both what the filter combo boxes show and the values ApplyFilters compares
    /// against. Changing one of these texts therefore changes which switch case or comparison
    /// matches.
    /// </summary>
    private const string AllTypesLabel = "Wszystkie typy";
    private const string StatusAll = "Wszystkie";
    private const string StatusActive = "Aktywne";
    private const string StatusInactive = "Nieaktywne";
    private const string StatusPortfolios = "Portfele";

    /// <summary>
    /// Polish culture, used for every displayed number and as the second attempt when parsing typed
    /// amounts.
    /// </summary>
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    private readonly IAssetService _assetService;
    /// <summary>
    /// Unfiltered rows from the last successful load. Items is always rebuilt from this list by
    /// ApplyFilters, and HasAnyAssets and the "x z y" count come from its size.
    /// </summary>
    private readonly List<WealthRowVm> _allItems = [];

    private bool _isBusy;
    private bool _isEditorOpen;
    private string _status = string.Empty;
    private string _subtitle = "Przegląd składników majątku, kredytów i wartości netto.";

    /// <summary>
    /// KPI texts start as a dash placeholder and are reset to it when LoadAsync finds no asset
    /// tables.
    /// </summary>
    private string _estimatedKpi = "—";
    private string _liabilitiesKpi = "—";
    private string _netKpi = "—";
    private string _liabilityShareKpi = "—";
    private string _estimatedHint = string.Empty;
    private string _netHint = string.Empty;
    private string _netTone = "neutral";
    private string _liabilityShareTone = "neutral";
    private string _listHeader = "Składniki majątku";
    private string _countText = "0 pozycji";

    private string _searchText = string.Empty;
    private string _filterType = AllTypesLabel;
    private string _filterStatus = StatusAll;

    /// <summary>
    /// Type flags are derived from AssetType by UpdateTypeFlags. The form sections and validation
    /// branch on them, not on the raw type string.
    /// </summary>
    private bool _isRealEstate;
    private bool _isVehicle;
    private bool _isCash;
    private bool _isNonCash;
    private bool _isLoanLinked;
    private string? _editorError;
    private string? _nameFieldError;
    private string? _estimatedValueFieldError;
    private string? _purchaseValueFieldError;
    private string? _valueDateFieldError;
    private string? _purchaseDateFieldError;
    private string? _loanFieldError;
    private string? _sortOrderFieldError;
    private string? _focusField;
    /// <summary>
    /// One editor window session per view model. Its IsOpen state decides how CloseEditor ends
    /// editing.
    /// </summary>
    private readonly EditorWindowSession _editorSession = new();
    private WealthRowVm? _selectedItem;
    /// <summary>
    /// Id of the asset being edited, where null means the form creates a new asset. IsNewAsset, the
    /// editor titles and the draft id all derive from it.
    /// </summary>
    private long? _editingId;
    private string _name = string.Empty;
    private string _assetType = "OTHER";
    private string _vehicleKind = "CAR";
    private string _description = string.Empty;
    private string _currency = "PLN";
    /// <summary>
    /// Numeric and date inputs are kept as raw text so invalid input stays visible and can be
    /// reported. They are only converted in BuildDraft.
    /// </summary>
    private string _estimatedValueText = string.Empty;
    private string _valueDateText = string.Empty;
    private string _purchaseDateText = string.Empty;
    private string _purchaseValueText = string.Empty;
    private AssetLoanOption? _selectedLoan;
    private bool _isActive = true;
    private string _sortOrderText = "0";
    private string _address = string.Empty;
    private string _city = string.Empty;
    private string _postalCode = string.Empty;
    private string _landRegister = string.Empty;
    private string _areaSqmText = string.Empty;
    private string _roomsCountText = string.Empty;
    private string _floor = string.Empty;
    private bool _hasParking;
    private string _registrationNumber = string.Empty;
    private string _vehicleCardNumber = string.Empty;

    public ObservableCollection<WealthRowVm> Items { get; } = [];
    public ObservableCollection<StructureSegmentVm> StructureSegments { get; } = [];
    public ObservableCollection<string> TypeOptions { get; } = [];
    public ObservableCollection<string> StatusOptions { get; } = [];
    public ObservableCollection<UiCodeOption> AssetTypeOptions { get; } = [];
    public ObservableCollection<UiCodeOption> VehicleKindOptions { get; } = [];
    public ObservableCollection<string> CurrencyOptions { get; } = [];
    public ObservableCollection<AssetLoanOption> LoanOptions { get; } = [];
    public ObservableCollection<PfPickVm> PfAccountPicks { get; } = [];
    public ObservableCollection<LinkedTxnVm> LinkedTransactions { get; } = [];
    public ObservableCollection<CompletedTaskRowVm> CompletedTasks { get; } = [];

    /// <summary>
    /// Set by the host screen. While it is null, opening a completed task does nothing.
    /// </summary>
    public Func<long, Task>? NavigateToPlannerTaskAsync { get; set; }

    public IAsyncRelayCommand LoadCommand { get; }
    public IAsyncRelayCommand NewCommand { get; }
    public IAsyncRelayCommand EditCommand { get; }
    public IAsyncRelayCommand DeleteCommand { get; }
    public IAsyncRelayCommand SaveCommand { get; }
    public IRelayCommand CancelCommand { get; }
    public IRelayCommand ClearFiltersCommand { get; }
    public IAsyncRelayCommand<CompletedTaskRowVm?> OpenCompletedTaskCommand { get; }

    public AssetsViewModel(IAssetService assetService)
    {
        _assetService = assetService;
        // Every command except ClearFilters and OpenCompletedTask is blocked while IsBusy is true.
        // These predicates are only re-evaluated when NotifyCommands runs, which the IsBusy,
        // IsEditorOpen and SelectedItem setters trigger.
        LoadCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        NewCommand = new AsyncRelayCommand(OpenNewAsync, () => !IsBusy);
        EditCommand = new AsyncRelayCommand(OpenEditAsync, () => !IsBusy && CanEditSelected);
        DeleteCommand = new AsyncRelayCommand(DeleteAsync, () => !IsBusy && CanEditSelected);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => !IsBusy && IsEditorOpen);
        CancelCommand = new RelayCommand(CloseEditor, () => IsEditorOpen && !IsBusy);
        ClearFiltersCommand = new RelayCommand(ClearFilters);
        OpenCompletedTaskCommand = new AsyncRelayCommand<CompletedTaskRowVm?>(OpenCompletedTaskAsync);

        // Status choices are fixed for the lifetime of the view model. Type choices start with
        // only the all-types entry and are refilled by LoadAsync.
        StatusOptions.Add(StatusAll);
        StatusOptions.Add(StatusActive);
        StatusOptions.Add(StatusInactive);
        StatusOptions.Add(StatusPortfolios);
        TypeOptions.Add(AllTypesLabel);
    }

    /// <summary>
    /// ShowStatusError is computed from the text, so this setter raises its change as well.
    /// </summary>
    public string Status { get => _status; private set { if (SetProperty(ref _status, value)) OnPropertyChanged(nameof(ShowStatusError)); } }
    /// <summary>
    /// Error styling is inferred from the message text: anything starting with "Błąd" (as every
    /// catch in this class writes) or containing the undeletable-asset phrase.
    /// </summary>
    public bool ShowStatusError => Status.StartsWith("Błąd", StringComparison.OrdinalIgnoreCase) ||
                                   Status.Contains("nie może być usunięty", StringComparison.OrdinalIgnoreCase);
    public string Subtitle { get => _subtitle; private set => SetProperty(ref _subtitle, value); }
    public string EstimatedKpi { get => _estimatedKpi; private set => SetProperty(ref _estimatedKpi, value); }
    public string LiabilitiesKpi { get => _liabilitiesKpi; private set => SetProperty(ref _liabilitiesKpi, value); }
    public string NetKpi { get => _netKpi; private set => SetProperty(ref _netKpi, value); }
    public string LiabilityShareKpi { get => _liabilityShareKpi; private set => SetProperty(ref _liabilityShareKpi, value); }
    public string EstimatedHint { get => _estimatedHint; private set => SetProperty(ref _estimatedHint, value); }
    public string NetHint { get => _netHint; private set => SetProperty(ref _netHint, value); }
    public string NetTone { get => _netTone; private set => SetProperty(ref _netTone, value); }
    public string LiabilityShareTone { get => _liabilityShareTone; private set => SetProperty(ref _liabilityShareTone, value); }
    public string ListHeader { get => _listHeader; private set => SetProperty(ref _listHeader, value); }
    public string CountText { get => _countText; private set => SetProperty(ref _countText, value); }
    public bool HasItems => Items.Count > 0;

    /// <summary>Sesja w bazie ma choć jeden składnik (niezależnie od filtrów listy).</summary>
    public bool HasAnyAssets => _allItems.Count > 0;

    /// <summary>
    /// Two empty states. Nothing loaded at all shows the add prompt; rows that exist but are all
    /// hidden by filters show the clear-filters prompt.
    /// </summary>
    public bool ShowEmptyAddAsset => !HasItems && !HasAnyAssets;

    public bool ShowEmptyClearFilters => !HasItems && HasAnyAssets;

    public bool HasSelection => SelectedItem is not null;

    /// <summary>
    /// Each filter setter reapplies the filters immediately, but only when the value really
    /// changed.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set { if (SetProperty(ref _searchText, value)) ApplyFilters(); }
    }

    public string FilterType
    {
        get => _filterType;
        set { if (SetProperty(ref _filterType, value)) ApplyFilters(); }
    }

    public string FilterStatus
    {
        get => _filterStatus;
        set { if (SetProperty(ref _filterStatus, value)) ApplyFilters(); }
    }

    /// <summary>
    /// A busy change re-evaluates command availability, because every command predicate reads
    /// IsBusy.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set { if (SetProperty(ref _isBusy, value)) NotifyCommands(); } }

    public bool IsEditorOpen { get => _isEditorOpen; private set { if (SetProperty(ref _isEditorOpen, value)) NotifyCommands(); } }

    public bool IsRealEstate { get => _isRealEstate; private set => SetProperty(ref _isRealEstate, value); }

    public bool IsVehicle { get => _isVehicle; private set => SetProperty(ref _isVehicle, value); }

    public bool IsCash { get => _isCash; private set => SetProperty(ref _isCash, value); }

    public bool IsNonCash { get => _isNonCash; private set => SetProperty(ref _isNonCash, value); }

    /// <summary>
    /// Derived from _editingId. It and the titles below raise no change themselves, so
    /// PrepareFormAsync raises them after setting _editingId.
    /// </summary>
    public bool IsNewAsset => _editingId is null;

    public string EditorTitle => IsNewAsset ? "Nowy składnik majątku" : "Edytuj składnik majątku";

    public string EditorSubtitle => IsNewAsset
        ? "Podaj aktualną wartość i najważniejsze informacje o składniku."
        : "Zaktualizuj wartość i najważniejsze informacje o składniku.";

    public string SaveButtonText => IsNewAsset ? "Zapisz" : "Zapisz zmiany";

    public string AssetTypeLabel => AssetLabels.Type(AssetType);

    public string AssetTypeBadgeTone => AssetLabels.TypeTone(AssetType);

    public bool ShowTypeBadge => !IsNewAsset;

    public bool HasLinkedTransactions => LinkedTransactions.Count > 0;

    public bool ShowCompletedTasksTab => !IsNewAsset;

    public bool HasCompletedTasks => CompletedTasks.Count > 0;

    public string? EditorError { get => _editorError; private set => SetProperty(ref _editorError, value); }

    /// <summary>
    /// Each field-error setter also raises its matching Has...FieldError flag. The field's own
    /// input setter clears the error as soon as the user edits that field.
    /// </summary>
    public string? NameFieldError
    {
        get => _nameFieldError;
        private set { if (SetProperty(ref _nameFieldError, value)) OnPropertyChanged(nameof(HasNameFieldError)); }
    }

    public string? EstimatedValueFieldError
    {
        get => _estimatedValueFieldError;
        private set { if (SetProperty(ref _estimatedValueFieldError, value)) OnPropertyChanged(nameof(HasEstimatedValueFieldError)); }
    }

    public string? PurchaseValueFieldError
    {
        get => _purchaseValueFieldError;
        private set { if (SetProperty(ref _purchaseValueFieldError, value)) OnPropertyChanged(nameof(HasPurchaseValueFieldError)); }
    }

    public string? ValueDateFieldError
    {
        get => _valueDateFieldError;
        private set { if (SetProperty(ref _valueDateFieldError, value)) OnPropertyChanged(nameof(HasValueDateFieldError)); }
    }

    public string? PurchaseDateFieldError
    {
        get => _purchaseDateFieldError;
        private set { if (SetProperty(ref _purchaseDateFieldError, value)) OnPropertyChanged(nameof(HasPurchaseDateFieldError)); }
    }

    public string? LoanFieldError
    {
        get => _loanFieldError;
        private set { if (SetProperty(ref _loanFieldError, value)) OnPropertyChanged(nameof(HasLoanFieldError)); }
    }

    public string? SortOrderFieldError
    {
        get => _sortOrderFieldError;
        private set { if (SetProperty(ref _sortOrderFieldError, value)) OnPropertyChanged(nameof(HasSortOrderFieldError)); }
    }

    public bool HasNameFieldError => !string.IsNullOrWhiteSpace(NameFieldError);

    public bool HasEstimatedValueFieldError => !string.IsNullOrWhiteSpace(EstimatedValueFieldError);

    public bool HasPurchaseValueFieldError => !string.IsNullOrWhiteSpace(PurchaseValueFieldError);

    public bool HasValueDateFieldError => !string.IsNullOrWhiteSpace(ValueDateFieldError);

    public bool HasPurchaseDateFieldError => !string.IsNullOrWhiteSpace(PurchaseDateFieldError);

    public bool HasLoanFieldError => !string.IsNullOrWhiteSpace(LoanFieldError);

    public bool HasSortOrderFieldError => !string.IsNullOrWhiteSpace(SortOrderFieldError);

    /// <summary>
    /// Names the input the view should focus. Values are property names or the literals
    /// EstimatedValue, PurchaseValue, Loan and SortOrder.
    /// </summary>
    public string? FocusField { get => _focusField; private set => SetProperty(ref _focusField, value); }

    /// <summary>
    /// A selection change refreshes Edit and Delete availability, because both depend on
    /// CanEditSelected.
    /// </summary>
    public WealthRowVm? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (SetProperty(ref _selectedItem, value))
            {
                NotifyCommands();
                OnPropertyChanged(nameof(HasSelection));
            }
        }
    }

    /// <summary>
    /// Only rows of kind "asset" can be edited or deleted. Portfolio rows and an empty selection
    /// give false.
    /// </summary>
    public bool CanEditSelected => SelectedItem?.Source.Kind == "asset";

    public string Name
    {
        get => _name;
        set { if (SetProperty(ref _name, value)) NameFieldError = null; }
    }

    /// <summary>
    /// A type change recomputes the cash, vehicle and real-estate flags plus everything derived
    /// from IsNonCash, such as the value change badge and the loan picker.
    /// </summary>
    public string AssetType
    {
        get => _assetType;
        set
        {
            if (SetProperty(ref _assetType, value))
            {
                UpdateTypeFlags();
                OnPropertyChanged(nameof(AssetTypeLabel));
                OnPropertyChanged(nameof(AssetTypeBadgeTone));
                OnPropertyChanged(nameof(ShowValueChange));
                OnPropertyChanged(nameof(ValueChangeText));
                OnPropertyChanged(nameof(ValueChangeTone));
            }
        }
    }

    public string VehicleKind { get => _vehicleKind; set => SetProperty(ref _vehicleKind, value); }

    public string Description { get => _description; set => SetProperty(ref _description, value); }

    public string Currency { get => _currency; set { if (SetProperty(ref _currency, value)) OnPropertyChanged(nameof(Currency)); } }

    /// <summary>
    /// Editing the estimated value clears its error and refreshes the three value-change
    /// properties, which read this text.
    /// </summary>
    public string EstimatedValueText
    {
        get => _estimatedValueText;
        set
        {
            if (SetProperty(ref _estimatedValueText, value))
            {
                EstimatedValueFieldError = null;
                NotifyValueChange();
            }
        }
    }

    public string ValueDateText
    {
        get => _valueDateText;
        set
        {
            if (SetProperty(ref _valueDateText, value))
            {
                ValueDateFieldError = null;
                OnPropertyChanged(nameof(ValueDate));
            }
        }
    }

    /// <summary>
    /// Date view of ValueDateText. A yyyy-MM-dd text gives midnight of that day and anything
    /// unparseable gives null; assigning null clears the text.
    /// </summary>
    public DateTime? ValueDate
    {
        get => ParseDateOrNull(ValueDateText)?.ToDateTime(TimeOnly.MinValue);
        set => ValueDateText = value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;
    }

    public string PurchaseDateText
    {
        get => _purchaseDateText;
        set
        {
            if (SetProperty(ref _purchaseDateText, value))
            {
                PurchaseDateFieldError = null;
                OnPropertyChanged(nameof(PurchaseDate));
            }
        }
    }

    /// <summary>
    /// Same text-to-date bridge as ValueDate, for the purchase date.
    /// </summary>
    public DateTime? PurchaseDate
    {
        get => ParseDateOrNull(PurchaseDateText)?.ToDateTime(TimeOnly.MinValue);
        set => PurchaseDateText = value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;
    }

    public string PurchaseValueText
    {
        get => _purchaseValueText;
        set
        {
            if (SetProperty(ref _purchaseValueText, value))
            {
                PurchaseValueFieldError = null;
                NotifyValueChange();
            }
        }
    }

    /// <summary>
    /// The badge shows only for non-cash assets whose texts both parse, with a purchase value above
    /// zero (which avoids division by zero) and an estimated value present. A blank estimate hides
    /// it.
    /// </summary>
    public bool ShowValueChange =>
        IsNonCash &&
        TryGetOptionalDecimal(EstimatedValueText, out var estimated) &&
        TryGetOptionalDecimal(PurchaseValueText, out var purchase) &&
        purchase.HasValue &&
        purchase.Value > 0 &&
        estimated.HasValue;

    public string ValueChangeText
    {
        get
        {
            if (!TryGetOptionalDecimal(EstimatedValueText, out var estimated) ||
                !TryGetOptionalDecimal(PurchaseValueText, out var purchase) ||
                !estimated.HasValue ||
                !purchase.HasValue ||
                purchase.Value <= 0)
            {
                return string.Empty;
            }

            // Percent change relative to the purchase value. For example, estimated 90000 and
            // purchase 100000 give (90000 − 100000) / 100000 × 100 = −10, shown as "−10,0% od
            // zakupu"; equal values give "+0,0%".
            var change = (estimated.Value - purchase.Value) / purchase.Value * 100m;
            return (change >= 0 ? "+" : "−") + Math.Abs(change).ToString("N1", Pl) + "% od zakupu";
        }
    }

    public string ValueChangeTone
    {
        get
        {
            if (!TryGetOptionalDecimal(EstimatedValueText, out var estimated) ||
                !TryGetOptionalDecimal(PurchaseValueText, out var purchase) ||
                !estimated.HasValue ||
                !purchase.HasValue ||
                purchase.Value <= 0)
            {
                return "neutral";
            }

            // Equal values count as success; only a drop below the purchase value is danger.
            return estimated.Value < purchase.Value ? "danger" : "success";
        }
    }

    /// <summary>
    /// Toggling the link clears any loan error and updates the picker visibility.
    /// </summary>
    public bool IsLoanLinked
    {
        get => _isLoanLinked;
        set
        {
            if (SetProperty(ref _isLoanLinked, value))
            {
                LoanFieldError = null;
                OnPropertyChanged(nameof(ShowLoanPicker));
            }
        }
    }

    /// <summary>
    /// The picker appears only for non-cash assets with the link switched on.
    /// </summary>
    public bool ShowLoanPicker => IsNonCash && IsLoanLinked;

    public AssetLoanOption? SelectedLoan
    {
        get => _selectedLoan;
        set
        {
            if (SetProperty(ref _selectedLoan, value))
                LoanFieldError = null;
        }
    }

    public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }

    /// <summary>
    /// Sort order is only checked as an invariant integer when saving, so intermediate text is
    /// allowed while typing.
    /// </summary>
    public string SortOrderText
    {
        get => _sortOrderText;
        set
        {
            if (SetProperty(ref _sortOrderText, value))
                SortOrderFieldError = null;
        }
    }

    public string Address { get => _address; set => SetProperty(ref _address, value); }

    public string City { get => _city; set => SetProperty(ref _city, value); }

    public string PostalCode { get => _postalCode; set => SetProperty(ref _postalCode, value); }

    public string LandRegister { get => _landRegister; set => SetProperty(ref _landRegister, value); }

    /// <summary>
    /// Area and room count are typed as text. BuildDraft parses them and throws
    /// AssetValidationException with field "value" on bad input.
    /// </summary>
    public string AreaSqmText { get => _areaSqmText; set => SetProperty(ref _areaSqmText, value); }

    public string RoomsCountText { get => _roomsCountText; set => SetProperty(ref _roomsCountText, value); }

    public string Floor { get => _floor; set => SetProperty(ref _floor, value); }

    public bool HasParking { get => _hasParking; set => SetProperty(ref _hasParking, value); }

    public string RegistrationNumber { get => _registrationNumber; set => SetProperty(ref _registrationNumber, value); }

    public string VehicleCardNumber { get => _vehicleCardNumber; set => SetProperty(ref _vehicleCardNumber, value); }

    /// <summary>
    /// Refreshes the whole screen from the service. If the schema is missing it clears everything;
    /// otherwise it rebuilds the master rows, type choices, KPI texts and structure segments, then
    /// reapplies filters. Errors go to Status, and IsBusy is cleared in finally even on the early
    /// return.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        Status = "Ładowanie majątku...";

        try
        {
            // Without the tables, state is cleared and the empty-state properties are raised by
            // hand, because ApplyFilters does not run on this path.
            if (!await _assetService.IsSchemaReadyAsync())
            {
                _allItems.Clear();
                Items.Clear();
                StructureSegments.Clear();
                NetKpi = LiabilityShareKpi = LiabilitiesKpi = EstimatedKpi = "—";
                NetHint = EstimatedHint = string.Empty;
                CountText = "0 pozycji";
                ListHeader = "Składniki majątku";
                OnPropertyChanged(nameof(HasItems));
                OnPropertyChanged(nameof(HasAnyAssets));
                OnPropertyChanged(nameof(ShowEmptyAddAsset));
                OnPropertyChanged(nameof(ShowEmptyClearFilters));
                Status = "Brak tabel majątku w bazie.";
                return;
            }

            var overview = await _assetService.GetOverviewAsync();
            _allItems.Clear();
            foreach (var item in overview.Items)
                _allItems.Add(ToRow(item));

            // Type choices are rebuilt from the labels actually present, deduplicated ignoring
            // case and sorted, always behind the all-types entry.
            TypeOptions.Clear();
            TypeOptions.Add(AllTypesLabel);
            foreach (var type in _allItems.Select(i => i.TypeLabel).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x))
                TypeOptions.Add(type);

            // If the chosen type no longer exists, it falls back to all types through the field
            // rather than the property. Using the property would trigger ApplyFilters early; here
            // it runs once at the end.
            if (!TypeOptions.Contains(FilterType))
            {
                _filterType = AllTypesLabel;
                OnPropertyChanged(nameof(FilterType));
            }

            var summary = overview.Summary;
            EstimatedKpi = Money(summary.TotalEstimated);
            LiabilitiesKpi = Money(summary.TotalLiabilities);
            NetKpi = Money(summary.TotalNet);
            NetTone = UiTone.FromSigned(summary.TotalNet);
            // A missing share shows a no-data text with neutral tone. Otherwise the thresholds
            // apply: 30 → success, 45.2 → warning, 50.1 → danger.
            var share = summary.LiabilitySharePercent ?? 0m;
            LiabilityShareKpi = summary.LiabilitySharePercent is null
                ? "Brak danych o udziale kredytów"
                : "Udział w wartości majątku: " + share.ToString("N1", Pl) + "%";
            LiabilityShareTone = summary.LiabilitySharePercent is null
                ? "neutral"
                : share <= 30 ? "success" : share <= 50 ? "warning" : "danger";
            EstimatedHint = $"Łączna wartość brutto · {summary.Count} składników";
            NetHint = $"Po odjęciu kredytów · {summary.ActiveCount} aktywnych";

            StructureSegments.Clear();
            foreach (var segment in summary.Structure)
            {
                // ShareRatio is the share percent divided by 100, clamped into 0..1. For example
                // 42.5 → 0.425, 120 → 1 and −3 → 0.
                StructureSegments.Add(new StructureSegmentVm(
                    segment.Label,
                    Money(segment.Value),
                    segment.SharePercent.ToString("N1", Pl) + "%",
                    Math.Min(Math.Max((double)(segment.SharePercent / 100m), 0), 1),
                    ToneForStructure(segment.Key)));
            }

            ApplyFilters();
            // Status is set here after a successful load, so callers that want their own message
            // must set it after awaiting LoadAsync.
            Status = $"Majątek: {summary.Count} pozycji ({summary.ActiveCount} aktywnych).";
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
    /// Writes the backing fields directly so ApplyFilters runs once rather than three times, then
    /// raises the three changes so the bound controls update.
    /// </summary>
    private void ClearFilters()
    {
        _searchText = string.Empty;
        _filterType = AllTypesLabel;
        _filterStatus = StatusAll;
        OnPropertyChanged(nameof(SearchText));
        OnPropertyChanged(nameof(FilterType));
        OnPropertyChanged(nameof(FilterStatus));
        ApplyFilters();
    }

    /// <summary>
    /// Rebuilds Items from _allItems, applying search, type and status filters in turn; a row must
    /// pass all of them. It then restores or clears the selection.
    /// </summary>
    private void ApplyFilters()
    {
        IEnumerable<WealthRowVm> query = _allItems;

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // Search is a trimmed, case-insensitive substring match on the display name or type
            // label. The display name includes the inactive suffix added by ToRow.
            var needle = SearchText.Trim();
            query = query.Where(item =>
                item.DisplayName.Contains(needle, StringComparison.OrdinalIgnoreCase) ||
                item.TypeLabel.Contains(needle, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(FilterType) && FilterType != AllTypesLabel)
            query = query.Where(item => string.Equals(item.TypeLabel, FilterType, StringComparison.OrdinalIgnoreCase));

        // Any other status, including the all label, leaves the query unfiltered. Active excludes
        // portfolios even when they are active, while Inactive also keeps inactive portfolios.
        switch (FilterStatus)
        {
            case StatusActive:
                query = query.Where(item => item.Source.IsActive && item.Source.Kind != "portfolio");
                break;
            case StatusInactive:
                query = query.Where(item => !item.Source.IsActive);
                break;
            case StatusPortfolios:
                query = query.Where(item => item.Source.Kind == "portfolio");
                break;
        }

        var filtered = query.ToList();

        // The selection is remembered by id and kind before Items is cleared. Rows rebuilt by
        // LoadAsync are new instances, so only these keys can find the same item again.
        var keepId = SelectedItem?.Source.Id;
        var keepKind = SelectedItem?.Source.Kind;

        Items.Clear();
        foreach (var row in filtered)
            Items.Add(row);

        ListHeader = "Składniki majątku";
        // For example, all 5 rows shown gives "5 pozycji", while 3 of 10 shown gives "3 z 10".
        CountText = filtered.Count == _allItems.Count
            ? $"{filtered.Count} {PositionsLabel(filtered.Count)}"
            : $"{filtered.Count} z {_allItems.Count}";

        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(HasAnyAssets));
        OnPropertyChanged(nameof(ShowEmptyAddAsset));
        OnPropertyChanged(nameof(ShowEmptyClearFilters));

        // The selection moves to the new row instance when it is still visible. Otherwise it is
        // cleared so Edit and Delete cannot act on a hidden row.
        if (keepId.HasValue && keepKind is not null)
        {
            var match = Items.FirstOrDefault(i => i.Source.Id == keepId.Value && i.Source.Kind == keepKind);
            if (match is not null)
            {
                SelectedItem = match;
                return;
            }
        }

        if (SelectedItem is not null)
            SelectedItem = null;
    }

    /// <summary>
    /// Polish plural form: 1 → pozycja, 2–4 → pozycje, everything else → pozycji. Only the literal
    /// range 2–4 matches, so 0, 12 and 22 all get pozycji.
    /// </summary>
    private static string PositionsLabel(int count) => count switch
    {
        1 => "pozycja",
        >= 2 and <= 4 => "pozycje",
        _ => "pozycji"
    };

    private async Task OpenNewAsync()
    {
        await PrepareFormAsync(null);
    }

    /// <summary>
    /// The guard repeats CanEditSelected because the method does not depend on the command
    /// predicate having been checked.
    /// </summary>
    private async Task OpenEditAsync()
    {
        if (SelectedItem is null || SelectedItem.Source.Kind != "asset")
            return;
        await PrepareFormAsync(SelectedItem.Source.Id);
    }

    /// <summary>
    /// Loads the option lists first so loan and account picks exist before fields are filled. It
    /// then either copies the stored asset into the form or resets it to defaults, refreshes the
    /// derived properties and opens the window. Any failure, including a missing asset, is written
    /// to Status and the window is not opened.
    /// </summary>
    private async Task PrepareFormAsync(long? id)
    {
        IsBusy = true;
        EditorError = null;

        try
        {
            var options = await _assetService.GetFormOptionsAsync();
            AssetTypeOptions.Clear();
            foreach (var typeOption in AssetLabels.TypesFrom(options.AssetTypes))
                AssetTypeOptions.Add(typeOption);

            VehicleKindOptions.Clear();
            foreach (var kindOption in AssetLabels.VehicleKindsFrom(options.VehicleKinds))
                VehicleKindOptions.Add(kindOption);
            CurrencyOptions.Clear();
            foreach (var c in options.Currencies) CurrencyOptions.Add(c.Code);
            LoanOptions.Clear();
            foreach (var l in options.Loans) LoanOptions.Add(l);
            PfAccountPicks.Clear();
            // Every account pick starts unchecked; in edit mode the loop further down checks those
            // linked to the asset.
            foreach (var pf in options.PfAccounts) PfAccountPicks.Add(new PfPickVm(pf.Id, pf.Name + " (" + pf.Currency + ")", false));
            LinkedTransactions.Clear();
            CompletedTasks.Clear();
            ClearFieldErrors();

            if (id is not null)
            {
                // A missing record becomes an exception so it reaches the catch and shows as a
                // status error.
                var detail = await _assetService.GetAsync(id.Value) ?? throw new InvalidOperationException("Nie znaleziono składnika.");
                // Set before the fields so the IsNewAsset-based properties raised later reflect
                // edit mode.
                _editingId = detail.Id;
                Name = detail.Name;
                AssetType = detail.AssetType;
                VehicleKind = detail.VehicleKind ?? "CAR";
                Description = detail.Description ?? string.Empty;
                Currency = detail.Currency;
                EstimatedValueText = detail.EstimatedValue?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                ValueDateText = FormatDate(detail.ValueDate);
                PurchaseDateText = FormatDate(detail.PurchaseDate);
                PurchaseValueText = detail.PurchaseValue?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                // The asset counts as linked only for a positive loan id. The picker still
                // preselects the stored loan, or the first option when none is stored, so
                // switching the link on has a default. An id absent from the options leaves the
                // picker null, and Save then reports a loan error if the link is on.
                IsLoanLinked = detail.LoanId is > 0;
                SelectedLoan = detail.LoanId is { } loanId
                    ? LoanOptions.FirstOrDefault(option => option.Id == loanId)
                    : LoanOptions.FirstOrDefault();
                IsActive = detail.IsActive;
                SortOrderText = detail.SortOrder.ToString(CultureInfo.InvariantCulture);
                Address = detail.Address ?? string.Empty;
                City = detail.City ?? string.Empty;
                PostalCode = detail.PostalCode ?? string.Empty;
                LandRegister = detail.LandRegister ?? string.Empty;
                AreaSqmText = detail.AreaSqm?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                RoomsCountText = detail.RoomsCount?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                Floor = detail.Floor ?? string.Empty;
                HasParking = detail.HasParking ?? false;
                RegistrationNumber = detail.RegistrationNumber ?? string.Empty;
                VehicleCardNumber = detail.VehicleCardNumber ?? string.Empty;

                foreach (var pick in PfAccountPicks)
                    pick.IsSelected = detail.PfAccountIds.Contains(pick.Id);

                foreach (var row in detail.LinkedTransactions)
                    LinkedTransactions.Add(new LinkedTxnVm(
                        FormatDate(row.TransactionDate), row.Type, row.CategoryName ?? string.Empty, Money(row.Amount, row.Currency)));

                foreach (var task in detail.CompletedTasks)
                    CompletedTasks.Add(CompletedTaskRowVm.From(task));
            }
            else
            {
                _editingId = null;
                Name = string.Empty;
                AssetType = "OTHER";
                VehicleKind = "CAR";
                Description = string.Empty;
                // A new asset takes the service's default currency rather than a fixed code.
                Currency = options.DefaultCurrency;
                EstimatedValueText = string.Empty;
                ValueDateText = string.Empty;
                PurchaseDateText = string.Empty;
                PurchaseValueText = string.Empty;
                IsLoanLinked = false;
                SelectedLoan = LoanOptions.FirstOrDefault();
                IsActive = true;
                SortOrderText = "0";
                Address = City = PostalCode = LandRegister = string.Empty;
                AreaSqmText = RoomsCountText = Floor = string.Empty;
                HasParking = false;
                RegistrationNumber = VehicleCardNumber = string.Empty;
            }

            // Called explicitly because the AssetType setter updates the flags only when the value
            // changes. For example, opening a second form whose type is again OTHER would
            // otherwise keep stale flags.
            UpdateTypeFlags();
            // These computed properties have no setter of their own, so they are raised here after
            // _editingId and the collections have changed.
            OnPropertyChanged(nameof(IsNewAsset));
            OnPropertyChanged(nameof(EditorTitle));
            OnPropertyChanged(nameof(EditorSubtitle));
            OnPropertyChanged(nameof(SaveButtonText));
            OnPropertyChanged(nameof(ShowTypeBadge));
            OnPropertyChanged(nameof(HasLinkedTransactions));
            OnPropertyChanged(nameof(HasCompletedTasks));
            OnPropertyChanged(nameof(ShowCompletedTasksTab));
            OnPropertyChanged(nameof(ShowLoanPicker));
            NotifyValueChange();
            ShowEditorWindow();
            RequestFocus(nameof(Name));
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
    /// Runs local validation in a fixed order, stopping at the first problem; each failure sets the
    /// field error, mirrors it to EditorError and focuses the input. Value, date and loan checks
    /// apply only to non-cash assets. The draft is then sent to the service, and its validation
    /// errors are mapped back onto fields.
    /// </summary>
    private async Task SaveAsync()
    {
        IsBusy = true;
        ClearFieldErrors();
        EditorError = null;

        try
        {
            if (string.IsNullOrWhiteSpace(Name))
            {
                NameFieldError = "Nazwa jest wymagana.";
                EditorError = NameFieldError;
                RequestFocus(nameof(Name));
                return;
            }

            // Length is measured after trimming, so surrounding spaces do not count toward the 160
            // limit.
            if (Name.Trim().Length > 160)
            {
                NameFieldError = "Nazwa jest zbyt długa (max 160).";
                EditorError = NameFieldError;
                RequestFocus(nameof(Name));
                return;
            }

            if (IsNonCash)
            {
                // A blank value is allowed; only non-empty text that fails to parse is rejected.
                if (!string.IsNullOrWhiteSpace(EstimatedValueText) && !TryGetOptionalDecimal(EstimatedValueText, out _))
                {
                    EstimatedValueFieldError = "Nieprawidłowa wartość szacunkowa.";
                    EditorError = EstimatedValueFieldError;
                    RequestFocus("EstimatedValue");
                    return;
                }

                if (!string.IsNullOrWhiteSpace(PurchaseValueText) && !TryGetOptionalDecimal(PurchaseValueText, out _))
                {
                    PurchaseValueFieldError = "Nieprawidłowa wartość zakupu.";
                    EditorError = PurchaseValueFieldError;
                    RequestFocus("PurchaseValue");
                    return;
                }

                if (!string.IsNullOrWhiteSpace(ValueDateText) && ParseDateOrNull(ValueDateText) is null)
                {
                    ValueDateFieldError = "Wybierz prawidłową datę wyceny.";
                    EditorError = ValueDateFieldError;
                    RequestFocus(nameof(ValueDate));
                    return;
                }

                if (!string.IsNullOrWhiteSpace(PurchaseDateText) && ParseDateOrNull(PurchaseDateText) is null)
                {
                    PurchaseDateFieldError = "Wybierz prawidłową datę zakupu.";
                    EditorError = PurchaseDateFieldError;
                    RequestFocus(nameof(PurchaseDate));
                    return;
                }

                if (IsLoanLinked && SelectedLoan is null)
                {
                    LoanFieldError = "Wybierz powiązany kredyt.";
                    EditorError = LoanFieldError;
                    RequestFocus("Loan");
                    return;
                }
            }

            // Sort order is checked for every asset type. A blank text fails here because an empty
            // string does not parse as an integer.
            if (!int.TryParse(SortOrderText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            {
                SortOrderFieldError = "Kolejność musi być liczbą całkowitą.";
                EditorError = SortOrderFieldError;
                RequestFocus("SortOrder");
                return;
            }

            // BuildDraft can still throw AssetValidationException for fields not checked above,
            // such as area, rooms or the values of a cash asset. The first catch handles it.
            var draft = BuildDraft();
            await _assetService.SaveAsync(draft);
            // The editor is closed before reloading. LoadAsync writes its own Status, so the saved
            // message is set after it.
            CloseEditor();
            await LoadAsync();
            Status = "Zapisano składnik majątku.";
        }
        catch (AssetValidationException ex)
        {
            EditorError = ex.Message;
            MapValidationFocus(ex.Field, ex.Message);
        }
        catch (Exception ex)
        {
            // Other errors stay in the editor and leave the window open for another attempt.
            EditorError = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Asks for confirmation with a summary of the selected row. Only after confirmation does it go
    /// busy, delete through the service, close the editor and reload.
    /// </summary>
    private async Task DeleteAsync()
    {
        if (SelectedItem is null || SelectedItem.Source.Kind != "asset")
            return;

        var deleteSummaryMetrics = new List<ConfirmationDialogMetric>
        {
            new("Wartość szacunkowa", SelectedItem.EstimatedText),
            new("Wartość netto", SelectedItem.NetText)
        };
        // The liability metric is added only when the row has loan text other than the dash that
        // ToRow uses for "no loan data".
        if (!string.IsNullOrWhiteSpace(SelectedItem.LoanText) && !string.Equals(SelectedItem.LoanText.Trim(), "—", StringComparison.Ordinal))
        {
            deleteSummaryMetrics.Add(new ConfirmationDialogMetric("Zobowiązanie", SelectedItem.LoanText));
        }

        if (!ConfirmDialog.Delete(
                "Sprawdź dane przed trwałym usunięciem.",
                "Usuwanie składnika majątku",
                "Usunąć ten składnik majątku?",
                "Usuń składnik",
                warningText: "Składnik można usunąć tylko wtedy, gdy nie ma powiązanych transakcji. Tej operacji nie można cofnąć.",
                summary: new ConfirmationDialogSummary(
                    string.Empty,
                    SelectedItem.Source.Name,
                    string.Empty,
                    null,
                    null,
                    SelectedItem.TypeLabel,
                    false,
                    Metrics: deleteSummaryMetrics,
                    Layout: ConfirmationSummaryLayout.StackedDetail),
                contextLabel: "Portfel: "))
        {
            return;
        }

        IsBusy = true;

        try
        {
            await _assetService.DeleteAsync(SelectedItem.Source.Id);
            CloseEditor();
            await LoadAsync();
            Status = "Usunięto składnik majątku.";
        }
        catch (AssetValidationException ex)
        {
            // Both catches write the same "Błąd" prefix, so ShowStatusError turns on for any
            // delete failure.
            Status = "Błąd: " + ex.Message;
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
    /// Marks the editor open and asks the session to show an AssetEditorView with this view model
    /// and EditorTitle. The callback passed in resets the open flag, the errors and command state
    /// when the window closes.
    /// </summary>
    private void ShowEditorWindow()
    {
        IsEditorOpen = true;
        // Raised explicitly because IsEditorOpen may already be true, in which case its setter
        // raises nothing.
        NotifyCommands();
        _editorSession.Show(
            this,
            () => new AssetEditorView(),
            EditorTitle,
            () =>
            {
                IsEditorOpen = false;
                ClearFieldErrors();
                EditorError = null;
                NotifyCommands();
            },
            width: 680,
            height: 760,
            true,
            false,
            "assets.editor");
    }

    /// <summary>
    /// The editor is closed before navigating so it does not stay open over the planner task.
    /// </summary>
    private async Task OpenCompletedTaskAsync(CompletedTaskRowVm? row)
    {
        if (row is null || NavigateToPlannerTaskAsync is null)
            return;

        CloseEditor();
        await NavigateToPlannerTaskAsync(row.Id);
    }

    /// <summary>
    /// With an open session, closing goes through the session. Otherwise the open flag and editor
    /// error are reset directly.
    /// </summary>
    private void CloseEditor()
    {
        if (_editorSession.IsOpen)
        {
            _editorSession.Close();
        }
        else
        {
            IsEditorOpen = false;
            EditorError = null;
        }
    }

    /// <summary>
    /// Converts the form text into the service draft. Sort order was already validated, so the
    /// TryParse result is discarded (it would give 0 on failure). The loan id is sent only when the
    /// link is on and a loan with a positive id is chosen. Account ids come from the checked picks.
    /// </summary>
    private AssetDraft BuildDraft()
    {
        _ = int.TryParse(SortOrderText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sortOrder);
        return new AssetDraft(
            _editingId,
            Name,
            AssetType,
            VehicleKind,
            Description,
            Currency,
            ParseDecimal(EstimatedValueText),
            ParseDate(ValueDateText),
            ParseDate(PurchaseDateText),
            ParseDecimal(PurchaseValueText),
            IsLoanLinked ? SelectedLoan is { Id: > 0 } loan ? loan.Id : null : null,
            IsActive,
            sortOrder,
            Address,
            City,
            PostalCode,
            LandRegister,
            ParseDecimal(AreaSqmText),
            ParseInt(RoomsCountText),
            Floor,
            HasParking,
            RegistrationNumber,
            VehicleCardNumber,
            PfAccountPicks.Where(pick => pick.IsSelected).Select(pick => pick.Id).ToList());
    }

    /// <summary>
    /// Comparisons ignore case. Anything other than CASH, including OTHER or unknown types, counts
    /// as non-cash.
    /// </summary>
    private void UpdateTypeFlags()
    {
        IsCash = string.Equals(AssetType, "CASH", StringComparison.OrdinalIgnoreCase);
        IsVehicle = string.Equals(AssetType, "VEHICLE", StringComparison.OrdinalIgnoreCase);
        IsRealEstate = string.Equals(AssetType, "REAL_ESTATE", StringComparison.OrdinalIgnoreCase);
        IsNonCash = !IsCash;
        OnPropertyChanged(nameof(ShowLoanPicker));
        OnPropertyChanged(nameof(ShowValueChange));
    }

    /// <summary>
    /// Raises the three value-change properties together because all of them read the same two
    /// texts.
    /// </summary>
    private void NotifyValueChange()
    {
        OnPropertyChanged(nameof(ShowValueChange));
        OnPropertyChanged(nameof(ValueChangeText));
        OnPropertyChanged(nameof(ValueChangeTone));
    }

    /// <summary>
    /// Also clears FocusField, so the next RequestFocus raises a change even for the same field.
    /// </summary>
    private void ClearFieldErrors()
    {
        NameFieldError = null;
        EstimatedValueFieldError = null;
        PurchaseValueFieldError = null;
        ValueDateFieldError = null;
        PurchaseDateFieldError = null;
        LoanFieldError = null;
        SortOrderFieldError = null;
        FocusField = null;
    }

    /// <summary>
    /// SetProperty raises nothing for an equal value. When the same field is requested twice, it is
    /// reset to null with a change first so the view sees a new request.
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
    /// Field names are compared trimmed and in lower case. Unknown names leave only the EditorError
    /// message. The "date" field from ParseDate always lands on the valuation date input.
    /// </summary>
    private void MapValidationFocus(string field, string message)
    {
        switch (field.Trim().ToLowerInvariant())
        {
            case "name":
                NameFieldError = message;
                RequestFocus(nameof(Name));
                break;
            case "loan_id":
                LoanFieldError = message;
                RequestFocus("Loan");
                break;
            case "date":
                ValueDateFieldError = message;
                RequestFocus(nameof(ValueDate));
                break;
            case "value":
                EstimatedValueFieldError = message;
                RequestFocus("EstimatedValue");
                break;
        }
    }

    /// <summary>
    /// Blank text succeeds with null, so optional fields pass. Otherwise it tries invariant culture
    /// after turning commas into dots (for example "12,75" → 12.75), then Polish culture on the
    /// trimmed original.
    /// </summary>
    private static bool TryGetOptionalDecimal(string text, out decimal? amount)
    {
        amount = null;
        if (string.IsNullOrWhiteSpace(text))
            return true;

        if (decimal.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var a) ||
            decimal.TryParse(text.Trim(), NumberStyles.Number, Pl, out a))
        {
            amount = a;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Accepts only the exact yyyy-MM-dd form; any other text, or an invalid day, gives null.
    /// </summary>
    private static DateOnly? ParseDateOrNull(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        return DateOnly.TryParseExact(text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : null;
    }

    /// <summary>
    /// Also raises CanEditSelected, because callers run this whenever the selection or busy state
    /// changes.
    /// </summary>
    private void NotifyCommands()
    {
        LoadCommand.NotifyCanExecuteChanged();
        NewCommand.NotifyCanExecuteChanged();
        EditCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanEditSelected));
    }

    /// <summary>
    /// Builds a display row from a service item. An inactive non-portfolio item gets a suffix on
    /// its name; a portfolio always shows the "Portfel" status with info tone whatever its IsActive
    /// value. The loan column shows a dash when there is no loan data and a formatted zero for a
    /// zero balance; only a positive outstanding balance gets warning tone.
    /// </summary>
    private static WealthRowVm ToRow(WealthItem item)
    {
        var isPortfolio = item.Kind == "portfolio";
        var statusText = isPortfolio ? "Portfel" : item.IsActive ? "Aktywny" : "Nieaktywny";
        var statusTone = isPortfolio ? "info" : item.IsActive ? "success" : "neutral";
        return new WealthRowVm(
            item,
            item.Name + (!item.IsActive && !isPortfolio ? " (nieaktywne)" : string.Empty),
            item.TypeLabel,
            Money(item.EstimatedValue, item.Currency),
            item.LoanOutstanding is null ? "—" : Money(item.LoanOutstanding.Value, item.Currency),
            Money(item.NetValue, item.Currency),
            statusText,
            UiTone.FromSigned(item.NetValue),
            item.LoanOutstanding is > 0 ? "warning" : "neutral",
            statusTone,
            ToneForAssetType(item.AssetType, item.Kind),
            IconForAssetType(item.AssetType, item.Kind));
    }

    /// <summary>
    /// Portfolio kind takes precedence over the asset type. Types are matched after upper-casing,
    /// and unmatched types fall to the last glyph.
    /// </summary>
    private static string IconForAssetType(string assetType, string kind)
    {
        if (string.Equals(kind, "portfolio", StringComparison.OrdinalIgnoreCase))
            return "\uE8CB";
        return assetType.ToUpperInvariant() switch
        {
            "REAL_ESTATE" => "\uE80F",
            "VEHICLE" => "\uE7EC",
            "CASH" => "\uE8C7",
            "INVESTMENT" or "INVESTMENTS" => "\uE9D9",
            _ => "\uE8B7"
        };
    }

    /// <summary>
    /// Same precedence as IconForAssetType: portfolio first, then upper-cased type, with neutral
    /// for anything unmatched.
    /// </summary>
    private static string ToneForAssetType(string assetType, string kind)
    {
        if (string.Equals(kind, "portfolio", StringComparison.OrdinalIgnoreCase))
            return "info";
        return assetType.ToUpperInvariant() switch
        {
            "REAL_ESTATE" => "info",
            "VEHICLE" => "warning",
            "CASH" => "success",
            _ => "neutral"
        };
    }

    /// <summary>
    /// Structure keys group PORTFOLIO with investments under success tone, unlike the per-row
    /// tones.
    /// </summary>
    private static string ToneForStructure(string key)
    {
        return key.ToUpperInvariant() switch
        {
            "REAL_ESTATE" => "info",
            "VEHICLE" => "warning",
            "INVESTMENT" or "PORTFOLIO" or "INVESTMENTS" => "success",
            "CASH" => "success",
            _ => "neutral"
        };
    }

    /// <summary>
    /// Formats with two decimals in Polish culture and appends the currency code when one is given.
    /// For example, 1234.5 with "PLN" gives "1 234,50 PLN" (the gap is the culture's group
    /// separator). KPI totals pass no currency and show the bare number.
    /// </summary>
    private static string Money(decimal amount, string? currency = null)
        => amount.ToString("N2", Pl) + (string.IsNullOrWhiteSpace(currency) ? string.Empty : " " + currency);

    private static string FormatDate(DateOnly? date) => date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Unlike TryGetOptionalDecimal, this only tries invariant culture after turning commas into
    /// dots. Failure throws with field "value", which MapValidationFocus sends to the estimated
    /// value input.
    /// </summary>
    private static decimal? ParseDecimal(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        if (decimal.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
            return amount;
        throw new AssetValidationException("value", "Nieprawidłowa liczba: " + text);
    }

    /// <summary>
    /// Blank gives null; otherwise it must be an invariant integer, or it throws with field
    /// "value".
    /// </summary>
    private static int? ParseInt(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        if (int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            return value;
        throw new AssetValidationException("value", "Nieprawidłowa liczba całkowita: " + text);
    }

    /// <summary>
    /// Blank gives null; otherwise it must be exact yyyy-MM-dd, or it throws with field "date".
    /// </summary>
    private static DateOnly? ParseDate(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        if (DateOnly.TryParseExact(text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return date;
        throw new AssetValidationException("date", "Nieprawidłowa data (yyyy-MM-dd): " + text);
    }

    /// <summary>
    /// Source keeps the service item because the filters, selection matching and commands read its
    /// Id, Kind and IsActive. All the other members are text and tones preformatted by ToRow.
    /// </summary>
    public sealed record WealthRowVm(
        WealthItem Source,
        string DisplayName,
        string TypeLabel,
        string EstimatedText,
        string LoanText,
        string NetText,
        string StatusText,
        string NetTone,
        string LoanTone,
        string StatusTone,
        string TypeTone,
        string TypeIconGlyph);

    /// <summary>
    /// ShareRatio is already clamped to 0..1 by LoadAsync; ShareText is the percent formatted in
    /// Polish culture.
    /// </summary>
    public sealed record StructureSegmentVm(string Label, string ValueText, string ShareText, double ShareRatio, string Tone);

    /// <summary>
    /// Observable so a check box bound to IsSelected keeps its state. BuildDraft reads IsSelected
    /// to collect the linked account ids.
    /// </summary>
    public sealed class PfPickVm : ObservableObject
    {
        private bool _isSelected;

        public PfPickVm(int id, string label, bool isSelected)
        {
            Id = id;
            Label = label;
            _isSelected = isSelected;
        }

        public int Id { get; }

        public string Label { get; }

        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    }

    /// <summary>
    /// All members are preformatted text built in PrepareFormAsync from the asset's linked
    /// transactions.
    /// </summary>
    public sealed record LinkedTxnVm(string Date, string Type, string Category, string AmountText);
}
