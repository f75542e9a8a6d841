/*
 * Backs the insurance policy register screen and its pop-up editor. LoadAsync pulls every policy
 * into _allItems, computes the three KPI counts and the type-filter list, then ApplyFilters copies
 * the matching rows into Items; each filter setter runs ApplyFilters again. The editor flow loads
 * form options, fills or resets the bound fields, shows the window, and on save validates locally,
 * sends a draft to the service, closes, reloads and reselects the saved row. IsBusy, IsEditorOpen
 * and SelectedItem drive command enablement through NotifyCommands. Dates and amounts are edited
 * as text and parsed leniently in invariant and pl-PL cultures.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using NorlaVia.Application.Insurance;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Desktop.Ui;
using NorlaVia.Desktop.Views;

namespace NorlaVia.Desktop.ViewModels;

public sealed class InsurancesViewModel : ObservableObject
{
    /// <summary>
    /// pl-PL culture used to format KPI counts and amounts, and as the first culture tried when
    /// parsing amounts and the fallback when parsing dates.
    /// </summary>
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");
    /// <summary>
    /// These labels are also the filter values: ApplyFilters compares FilterType and FilterStatus
    /// to them ordinally, so editing the text here also changes which branch matches.
    /// </summary>
    private const string AllTypesLabel = "Wszystkie typy";
    private const string StatusAll = "Wszystkie";
    private const string StatusActive = "Aktywne";
    private const string StatusInactive = "Nieaktywne";

    private readonly IInsuranceService _insuranceService;
    private readonly EditorWindowSession _editorSession = new();
    /// <summary>
    /// Full unfiltered result of the last successful LoadAsync; Items is only the filtered copy
    /// that ApplyFilters rebuilds from it.
    /// </summary>
    private readonly List<InsuranceRowVm> _allItems = [];
    private bool _filterExpiringOnly;
    private bool _isBusy;
    private bool _isEditorOpen;
    private string _status = string.Empty;
    private string _subtitle = "Rejestr polis: typ, towarzystwo, przedmiot, powiązania i przypomnienia.";
    private string _activeKpi = "—";
    private string _expiringKpi = "—";
    private string _expiredKpi = "—";
    private string _listHeader = "Ubezpieczenia";
    private string _countText = "0 pozycji";
    private string _searchText = string.Empty;
    private string _filterType = AllTypesLabel;
    private string _filterStatus = StatusActive;
    /// <summary>
    /// The error and focus fields start as null and are set back to null by ClearFieldErrors, so
    /// null stands for "no error" and "no focus request".
    /// </summary>
    private string _editorError = null!;
    private string _nameFieldError = null!;
    private string _insurerFieldError = null!;
    private string _typeFieldError = null!;
    private string _premiumFieldError = null!;
    private string _endDateFieldError = null!;
    private string _focusField = null!;
    private InsuranceRowVm? _selectedItem;
    /// <summary>
    /// Null means the editor is creating a new policy. It selects EditorTitle, SaveButtonText, the
    /// draft Id and the success message in SaveAsync.
    /// </summary>
    private long? _editingId;
    private string _name = string.Empty;
    private string _insuranceType = "OTHER";
    private string _insurerName = string.Empty;
    private string _policyNumber = string.Empty;
    private string _startDateText = string.Empty;
    private string _endDateText = string.Empty;
    private string _premiumAmountText = string.Empty;
    private string _currency = "PLN";
    private InsuranceAssetOption? _selectedAsset;
    private bool _reminderEnabled = true;
    private bool _isActive = true;
    private string _note = string.Empty;

    public ObservableCollection<InsuranceRowVm> Items { get; } = [];
    public ObservableCollection<string> TypeFilterOptions { get; } = [];
    public ObservableCollection<string> StatusOptions { get; } = [];
    public ObservableCollection<UiCodeOption> InsuranceTypeOptions { get; } = [];
    public ObservableCollection<string> CurrencyOptions { get; } = [];
    public ObservableCollection<InsuranceAssetOption> AssetOptions { get; } = [];
    public ObservableCollection<InsuranceLinkedTxnVm> LinkedTransactions { get; } = [];

    public InsurancesViewModel(IInsuranceService insuranceService)
    {
        _insuranceService = insuranceService;
        // Can-execute lambdas are only re-read when NotifyCommands runs, which happens when
        // IsBusy, IsEditorOpen or SelectedItem changes.
        LoadCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        NewCommand = new AsyncRelayCommand(OpenNewAsync, () => !IsBusy);
        EditCommand = new AsyncRelayCommand(OpenEditAsync, () => !IsBusy && SelectedItem is not null);
        DeactivateCommand = new AsyncRelayCommand(DeactivateAsync, () => !IsBusy && SelectedItem is { IsActive: true });
        ActivateCommand = new AsyncRelayCommand(ActivateAsync, () => !IsBusy && SelectedItem is { IsActive: false });
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => !IsBusy && IsEditorOpen);
        CancelCommand = new RelayCommand(CloseEditor, () => IsEditorOpen && !IsBusy);
        // ClearFiltersCommand has no guard and is not in NotifyCommands, so it stays enabled even
        // while busy.
        ClearFiltersCommand = new RelayCommand(ClearFilters);

        StatusOptions.Add(StatusAll);
        StatusOptions.Add(StatusActive);
        StatusOptions.Add(StatusInactive);
        // Seeded with the "all types" entry so the filter has its default value before the first
        // load; LoadAsync rebuilds the rest.
        TypeFilterOptions.Add(AllTypesLabel);
    }

    public IAsyncRelayCommand LoadCommand { get; }
    public IAsyncRelayCommand NewCommand { get; }
    public IAsyncRelayCommand EditCommand { get; }
    public IAsyncRelayCommand DeactivateCommand { get; }
    public IAsyncRelayCommand ActivateCommand { get; }
    public IAsyncRelayCommand SaveCommand { get; }
    public IRelayCommand CancelCommand { get; }
    public IRelayCommand ClearFiltersCommand { get; }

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
    /// True when the status text starts with the error prefix; the error paths in this class all
    /// build their message with that prefix. The Status setter raises the change for this property.
    /// </summary>
    public bool ShowStatusError =>
        Status.StartsWith("Błąd", StringComparison.OrdinalIgnoreCase);

    public string Subtitle
    {
        get => _subtitle;
        private set => SetProperty(ref _subtitle, value);
    }

    public string ActiveKpi
    {
        get => _activeKpi;
        private set => SetProperty(ref _activeKpi, value);
    }

    public string ExpiringKpi
    {
        get => _expiringKpi;
        private set => SetProperty(ref _expiringKpi, value);
    }

    public string ExpiredKpi
    {
        get => _expiredKpi;
        private set => SetProperty(ref _expiredKpi, value);
    }

    public string ListHeader
    {
        get => _listHeader;
        private set => SetProperty(ref _listHeader, value);
    }

    public string CountText
    {
        get => _countText;
        private set => SetProperty(ref _countText, value);
    }

    /// <summary>
    /// Every filter setter rebuilds Items synchronously, and only when the value actually changed.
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

    public string FilterType
    {
        get => _filterType;
        set
        {
            if (SetProperty(ref _filterType, value))
                ApplyFilters();
        }
    }

    public string FilterStatus
    {
        get => _filterStatus;
        set
        {
            if (SetProperty(ref _filterStatus, value))
                ApplyFilters();
        }
    }

    public bool FilterExpiringOnly
    {
        get => _filterExpiringOnly;
        set
        {
            if (SetProperty(ref _filterExpiringOnly, value))
                ApplyFilters();
        }
    }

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
                OnPropertyChanged(nameof(EditorTitle));
                OnPropertyChanged(nameof(SaveButtonText));
            }
        }
    }

    public InsuranceRowVm? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (SetProperty(ref _selectedItem, value))
                NotifyCommands();
        }
    }

    /// <summary>
    /// Both texts depend only on _editingId and are re-announced only when IsEditorOpen changes, so
    /// _editingId must be set before ShowEditorWindow opens the editor.
    /// </summary>
    public string EditorTitle => _editingId is null ? "Nowe ubezpieczenie" : "Edycja ubezpieczenia";
    public string SaveButtonText => _editingId is null ? "Dodaj" : "Zapisz";

    public string EditorError
    {
        get => _editorError;
        private set => SetProperty(ref _editorError, value);
    }

    public string NameFieldError
    {
        get => _nameFieldError;
        private set => SetProperty(ref _nameFieldError, value);
    }

    public string InsurerFieldError
    {
        get => _insurerFieldError;
        private set => SetProperty(ref _insurerFieldError, value);
    }

    public string TypeFieldError
    {
        get => _typeFieldError;
        private set => SetProperty(ref _typeFieldError, value);
    }

    public string PremiumFieldError
    {
        get => _premiumFieldError;
        private set => SetProperty(ref _premiumFieldError, value);
    }

    public string EndDateFieldError
    {
        get => _endDateFieldError;
        private set => SetProperty(ref _endDateFieldError, value);
    }

    public string FocusField
    {
        get => _focusField;
        private set => SetProperty(ref _focusField, value);
    }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public string InsuranceType
    {
        get => _insuranceType;
        set => SetProperty(ref _insuranceType, value);
    }

    public string InsurerName
    {
        get => _insurerName;
        set => SetProperty(ref _insurerName, value);
    }

    public string PolicyNumber
    {
        get => _policyNumber;
        set => SetProperty(ref _policyNumber, value);
    }

    public string StartDateText
    {
        get => _startDateText;
        set
        {
            if (SetProperty(ref _startDateText, value))
                OnPropertyChanged(nameof(StartDate));
        }
    }

    /// <summary>
    /// Wrapper over StartDateText, which is the stored value. The getter parses the text, so
    /// unreadable text reads as null; the setter writes it back in yyyy-MM-dd form, and a null
    /// clears it.
    /// </summary>
    public DateTime? StartDate
    {
        get => ParseDateOrNull(StartDateText)?.ToDateTime(TimeOnly.MinValue);
        set => StartDateText = value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;
    }

    public string EndDateText
    {
        get => _endDateText;
        set
        {
            if (SetProperty(ref _endDateText, value))
                OnPropertyChanged(nameof(EndDate));
        }
    }

    public DateTime? EndDate
    {
        get => ParseDateOrNull(EndDateText)?.ToDateTime(TimeOnly.MinValue);
        set => EndDateText = value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;
    }

    public string PremiumAmountText
    {
        get => _premiumAmountText;
        set => SetProperty(ref _premiumAmountText, value);
    }

    public string Currency
    {
        get => _currency;
        set => SetProperty(ref _currency, value);
    }

    public InsuranceAssetOption? SelectedAsset
    {
        get => _selectedAsset;
        set => SetProperty(ref _selectedAsset, value);
    }

    public bool ReminderEnabled
    {
        get => _reminderEnabled;
        set => SetProperty(ref _reminderEnabled, value);
    }

    public bool IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, value);
    }

    public string Note
    {
        get => _note;
        set => SetProperty(ref _note, value);
    }

    /// <summary>
    /// Not raised automatically when LinkedTransactions changes; code that refills the collection
    /// calls OnPropertyChanged for it.
    /// </summary>
    public bool HasLinkedTransactions => LinkedTransactions.Count > 0;

    /// <summary>
    /// Used for the first load and as the refresh after save, activate and deactivate. If the
    /// schema check fails it returns early and leaves _allItems and Items as they were.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            if (!await _insuranceService.IsSchemaReadyAsync())
            {
                Status = "Błąd: brak tabeli ubezpieczeń w bazie.";
                return;
            }

            // All narrowing happens locally in ApplyFilters, so changing a filter never calls the
            // service again.
            var rows = await _insuranceService.ListAsync(new InsuranceListFilters(null, null, null, false));
            _allItems.Clear();
            _allItems.AddRange(rows.Select(InsuranceRowVm.From));

            var active = _allItems.Count(item => item.IsActive);
            // Counts use inclusive bounds and only active rows: 0 and 30 days count as expiring,
            // -1 counts as expired, 31 counts in neither, and a null DaysUntilExpiry matches
            // neither pattern.
            var expiring30 = _allItems.Count(item => item.IsActive && item.DaysUntilExpiry is >= 0 and <= 30);
            var expired = _allItems.Count(item => item.IsActive && item.DaysUntilExpiry is < 0);

            ActiveKpi = active.ToString(Pl);
            ExpiringKpi = expiring30.ToString(Pl);
            ExpiredKpi = expired.ToString(Pl);
            Subtitle = active == 0
                ? "Brak aktywnych polis — dodaj pierwsze ubezpieczenie."
                : $"Aktywne: {active}. Wygasające ≤ 30 dni: {expiring30}.";

            // Rebuilt from the distinct labels of the loaded rows, ordered with the default
            // comparer. FilterType is not reset here, so a selected label that no longer appears
            // still narrows the list.
            TypeFilterOptions.Clear();
            TypeFilterOptions.Add(AllTypesLabel);
            foreach (var label in rows.Select(item => item.TypeLabel).Distinct().OrderBy(label => label))
                TypeFilterOptions.Add(label);

            ApplyFilters();
            Status = string.Empty;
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
    /// Narrows _allItems in a fixed order: search text, type, status, then the expiring-only flag.
    /// Each step only adds a Where, and the query runs once in ToList.
    /// </summary>
    private void ApplyFilters()
    {
        IEnumerable<InsuranceRowVm> query = _allItems;

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // The search term is trimmed, then matched case-insensitively as a substring of the
            // name, insurer, policy number or asset name. For example "ac" matches a name
            // containing "AC".
            var term = SearchText.Trim();
            query = query.Where(item =>
                Contains(item.Name, term) ||
                Contains(item.InsurerName, term) ||
                Contains(item.PolicyNumber, term) ||
                Contains(item.AssetName, term));
        }

        if (!string.Equals(FilterType, AllTypesLabel, StringComparison.Ordinal) &&
            !string.IsNullOrWhiteSpace(FilterType))
        {
            query = query.Where(item =>
                string.Equals(item.TypeLabel, FilterType, StringComparison.OrdinalIgnoreCase));
        }

        // A status of "all" matches neither branch, so active and inactive rows both pass.
        if (string.Equals(FilterStatus, StatusActive, StringComparison.Ordinal))
        {
            query = query.Where(item => item.IsActive);
        }
        else if (string.Equals(FilterStatus, StatusInactive, StringComparison.Ordinal))
        {
            query = query.Where(item => !item.IsActive);
        }

        // Uses the same 0–30 day rule as the expiring KPI, so with no other filter the row count
        // equals ExpiringKpi.
        if (FilterExpiringOnly)
        {
            query = query.Where(item =>
                item.IsActive && item.DaysUntilExpiry is >= 0 and <= 30);
        }

        var filtered = query.ToList();
        Items.Clear();
        foreach (var item in filtered)
            Items.Add(item);

        // Only a count of exactly 1 gets the singular text; 0, 2 and 5 all use the "pozycji" form.
        CountText = filtered.Count == 1 ? "1 pozycja" : $"{filtered.Count} pozycji";
        ListHeader = FilterExpiringOnly ? "Wygasające ubezpieczenia" : "Ubezpieczenia";
    }

    /// <summary>
    /// Each assignment goes through a setter that reapplies filters, so this can rebuild Items up
    /// to four times. The status goes back to active, not to "all".
    /// </summary>
    private void ClearFilters()
    {
        SearchText = string.Empty;
        FilterType = AllTypesLabel;
        FilterStatus = StatusActive;
        FilterExpiringOnly = false;
    }

    /// <summary>
    /// Form options are loaded first so that ResetEditorFields can take the first currency and the
    /// leading "no link" asset entry as defaults.
    /// </summary>
    private async Task OpenNewAsync()
    {
        IsBusy = true;
        try
        {
            await LoadFormOptionsAsync();
            _editingId = null;
            ResetEditorFields();
            LinkedTransactions.Clear();
            OnPropertyChanged(nameof(HasLinkedTransactions));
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
    /// Reloads the full record from the service rather than using the row. A missing record throws,
    /// and the catch shows it in Status.
    /// </summary>
    private async Task OpenEditAsync()
    {
        if (SelectedItem is null)
            return;

        IsBusy = true;
        try
        {
            await LoadFormOptionsAsync();
            var detail = await _insuranceService.GetAsync(SelectedItem.Id)
                ?? throw new InvalidOperationException("Nie znaleziono ubezpieczenia.");

            _editingId = detail.Id;
            Name = detail.Name;
            InsuranceType = detail.InsuranceType;
            InsurerName = detail.InsurerName;
            PolicyNumber = detail.PolicyNumber ?? string.Empty;
            StartDateText = FormatDate(detail.StartDate);
            EndDateText = FormatDate(detail.EndDate);
            // Written with pl-PL N2 formatting so TryParseDecimal, which tries pl-PL first, reads
            // it back unchanged.
            PremiumAmountText = detail.PremiumAmount?.ToString("N2", Pl) ?? string.Empty;
            Currency = detail.Currency;
            // An asset id that is absent from the current options falls back to the first option,
            // which LoadFormOptionsAsync always makes the "no link" entry.
            SelectedAsset = detail.AssetId is { } assetId
                ? AssetOptions.FirstOrDefault(option => option.Id == assetId) ?? AssetOptions.FirstOrDefault()
                : AssetOptions.FirstOrDefault();
            ReminderEnabled = detail.ReminderEnabled;
            IsActive = detail.IsActive;
            Note = detail.Note ?? string.Empty;
            LinkedTransactions.Clear();
            // Linked transactions are turned into display strings here; a missing category name
            // shows as a dash.
            foreach (var tx in detail.LinkedTransactions)
            {
                LinkedTransactions.Add(new InsuranceLinkedTxnVm(
                    tx.TransactionDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    tx.Type,
                    tx.CategoryName ?? "—",
                    tx.Amount.ToString("N2", Pl) + " " + tx.Currency));
            }

            OnPropertyChanged(nameof(HasLinkedTransactions));
            ClearFieldErrors();
            EditorError = null;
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
    /// Checks run in a fixed order and stop at the first failure, so only one field error and one
    /// focus request show at a time. An empty premium or end date is allowed, but text that is
    /// present must parse.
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
                NameFieldError = "Nazwa / przedmiot jest wymagany.";
                EditorError = NameFieldError;
                RequestFocus(nameof(Name));
                return;
            }

            if (string.IsNullOrWhiteSpace(InsurerName))
            {
                InsurerFieldError = "Towarzystwo jest wymagane.";
                EditorError = InsurerFieldError;
                RequestFocus("Insurer");
                return;
            }

            if (string.IsNullOrWhiteSpace(InsuranceType))
            {
                TypeFieldError = "Wybierz typ ubezpieczenia.";
                EditorError = TypeFieldError;
                RequestFocus("Type");
                return;
            }

            if (!string.IsNullOrWhiteSpace(PremiumAmountText) && !TryParseDecimal(PremiumAmountText, out _))
            {
                PremiumFieldError = "Nieprawidłowa kwota składki.";
                EditorError = PremiumFieldError;
                RequestFocus("Premium");
                return;
            }

            var startDate = ParseDateOrNull(StartDateText);
            var endDate = ParseDateOrNull(EndDateText);
            if (!string.IsNullOrWhiteSpace(EndDateText) && endDate is null)
            {
                EndDateFieldError = "Wybierz prawidłową datę końca.";
                EditorError = EndDateFieldError;
                RequestFocus("EndDate");
                return;
            }

            // Both dates are compared as DateOnly only when both parse; an end date equal to the
            // start date passes.
            if (startDate is not null && endDate is not null && endDate < startDate)
            {
                EndDateFieldError = "Data końca nie może być wcześniejsza niż początek.";
                EditorError = EndDateFieldError;
                RequestFocus("EndDate");
                return;
            }

            // After a successful save the editor is closed and the list reloaded. The saved row is
            // reselected by Id, and SelectedItem becomes null if the current filters hide that
            // row.
            var saved = await _insuranceService.SaveAsync(BuildDraft());
            CloseEditor();
            await LoadAsync();
            SelectedItem = Items.FirstOrDefault(item => item.Id == saved.Id);
            // _editingId is not cleared by CloseEditor, so it still tells whether this save was an
            // insert or an update.
            Status = _editingId is null ? "Dodano ubezpieczenie." : "Zapisano zmiany.";
        }
        catch (InsuranceValidationException ex)
        {
            EditorError = ex.Message;
            MapValidationFocus(ex.Field, ex.Message);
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
    /// Asks for confirmation before setting IsBusy; cancelling leaves everything unchanged.
    /// Activation below runs without a dialog.
    /// </summary>
    private async Task DeactivateAsync()
    {
        if (SelectedItem is null)
            return;

        if (!ConfirmDialog.Show(
                "Deaktywacja",
                $"Dezaktywować „{SelectedItem.Name}”?",
                "Polisa zniknie z listy aktywnych. Możesz ją później ponownie aktywować.",
                "Dezaktywuj",
                "Anuluj",
                contextLabel: "Portfel: "))
        {
            return;
        }

        IsBusy = true;
        try
        {
            await _insuranceService.SetActiveAsync(SelectedItem.Id, false);
            await LoadAsync();
            Status = "Ubezpieczenie dezaktywowane.";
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

    private async Task ActivateAsync()
    {
        if (SelectedItem is null)
            return;

        IsBusy = true;
        try
        {
            await _insuranceService.SetActiveAsync(SelectedItem.Id, true);
            await LoadAsync();
            Status = "Ubezpieczenie aktywowane.";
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
    /// Rebuilds the type, currency and asset lists on each editor open. PLN is added when the
    /// service returns no currencies.
    /// </summary>
    private async Task LoadFormOptionsAsync()
    {
        var options = await _insuranceService.GetFormOptionsAsync();

        InsuranceTypeOptions.Clear();
        foreach (var option in InsuranceLabels.TypesFrom(options.InsuranceTypes))
            InsuranceTypeOptions.Add(option);

        CurrencyOptions.Clear();
        foreach (var code in options.Currencies.Select(item => item.Code))
            CurrencyOptions.Add(code);
        if (CurrencyOptions.Count == 0)
            CurrencyOptions.Add("PLN");

        AssetOptions.Clear();
        // Id 0 is the "no link" entry; BuildDraft sends only ids above 0, so selecting this entry
        // saves no asset.
        AssetOptions.Add(new InsuranceAssetOption(0L, "— bez powiązania —", string.Empty, true));
        foreach (var asset in options.Assets)
            AssetOptions.Add(asset);

        // Currency is replaced by the service default only when it is blank, so a value already
        // loaded for editing is kept.
        if (string.IsNullOrWhiteSpace(Currency))
            Currency = options.DefaultCurrency;
    }

    /// <summary>
    /// IsEditorOpen is set before the window is shown so the title and button text are already
    /// correct. The onClosed callback resets the open flag and all error texts.
    /// </summary>
    private void ShowEditorWindow()
    {
        IsEditorOpen = true;
        NotifyCommands();

        _editorSession.Show(
            dataContext: this,
            contentFactory: () => new InsuranceEditorView(),
            title: EditorTitle,
            onClosed: () =>
            {
                IsEditorOpen = false;
                ClearFieldErrors();
                EditorError = null;
                NotifyCommands();
            },
            width: 640,
            height: 720,
            true,
            false,
            "insurance.editor");
    }

    /// <summary>
    /// When the session reports an open window, only Close is called here; the flag and error reset
    /// are left to the onClosed callback passed in ShowEditorWindow.
    /// </summary>
    private void CloseEditor()
    {
        if (_editorSession.IsOpen)
        {
            _editorSession.Close();
            return;
        }

        IsEditorOpen = false;
        EditorError = null;
    }

    /// <summary>
    /// The text fields are parsed again here. A premium that does not parse becomes null, though
    /// SaveAsync already rejects such text before building the draft.
    /// </summary>
    private InsuranceDraft BuildDraft() =>
        new(
            Id: _editingId,
            Name: Name,
            InsuranceType: InsuranceType,
            InsurerName: InsurerName,
            PolicyNumber: PolicyNumber,
            StartDate: ParseDateOrNull(StartDateText),
            EndDate: ParseDateOrNull(EndDateText),
            PremiumAmount: TryParseDecimal(PremiumAmountText, out var premium) ? premium : null,
            Currency: Currency,
            AssetId: SelectedAsset is { Id: > 0 } asset ? asset.Id : null,
            ReminderEnabled: ReminderEnabled,
            IsActive: IsActive,
            Note: Note);

    private void ResetEditorFields()
    {
        Name = string.Empty;
        InsuranceType = "OTHER";
        InsurerName = string.Empty;
        PolicyNumber = string.Empty;
        StartDateText = string.Empty;
        EndDateText = string.Empty;
        PremiumAmountText = string.Empty;
        Currency = CurrencyOptions.FirstOrDefault() ?? "PLN";
        SelectedAsset = AssetOptions.FirstOrDefault();
        ReminderEnabled = true;
        IsActive = true;
        Note = string.Empty;
        ClearFieldErrors();
        EditorError = null;
    }

    /// <summary>
    /// Also clears FocusField, so the next RequestFocus for any field is always seen as a change.
    /// </summary>
    private void ClearFieldErrors()
    {
        NameFieldError = null;
        InsurerFieldError = null;
        TypeFieldError = null;
        PremiumFieldError = null;
        EndDateFieldError = null;
        FocusField = null;
    }

    /// <summary>
    /// SetProperty ignores an equal value, so asking twice for the same field would raise no event.
    /// Clearing the field and raising the change first makes the view receive a new focus request
    /// each time, for example after two failed saves on Name.
    /// </summary>
    private void RequestFocus(string field)
    {
        if (string.Equals(_focusField, field, StringComparison.Ordinal))
        {
            _focusField = null!;
            OnPropertyChanged(nameof(FocusField));
        }

        FocusField = field;
    }

    /// <summary>
    /// The key is trimmed and lowercased, so " End_Date " maps to "end_date". Unknown keys set no
    /// field error, and the message still shows through EditorError.
    /// </summary>
    private void MapValidationFocus(string field, string message)
    {
        var key = field.Trim().ToLowerInvariant();
        switch (key)
        {
            case "name":
                NameFieldError = message;
                RequestFocus(nameof(Name));
                break;
            case "insurer_name":
                InsurerFieldError = message;
                RequestFocus("Insurer");
                break;
            case "insurance_type":
                TypeFieldError = message;
                RequestFocus("Type");
                break;
            case "premium_amount":
                PremiumFieldError = message;
                RequestFocus("Premium");
                break;
            case "end_date":
                EndDateFieldError = message;
                RequestFocus("EndDate");
                break;
        }
    }

    /// <summary>
    /// ClearFiltersCommand is left out because it has no can-execute condition.
    /// </summary>
    private void NotifyCommands()
    {
        LoadCommand.NotifyCanExecuteChanged();
        NewCommand.NotifyCanExecuteChanged();
        EditCommand.NotifyCanExecuteChanged();
        DeactivateCommand.NotifyCanExecuteChanged();
        ActivateCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A null or empty field never matches, so rows without a policy number or asset are only found
    /// by their other fields.
    /// </summary>
    private static bool Contains(string? haystack, string needle) =>
        !string.IsNullOrEmpty(haystack) &&
        haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);

    private static string FormatDate(DateOnly? value) =>
        value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Tries invariant culture first, which reads the yyyy-MM-dd form the setters write, then pl-PL
    /// for day.month.year input. Text that fails both returns null.
    /// </summary>
    private static DateOnly? ParseDateOrNull(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        return DateOnly.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ||
               DateOnly.TryParse(text.Trim(), Pl, DateTimeStyles.None, out value)
            ? value
            : null;
    }

    /// <summary>
    /// Tries pl-PL first, then invariant: "12,50" parses as 12.50 under pl-PL, while "12.50" fails
    /// pl-PL and parses as 12.50 under invariant. Blank text returns false with value 0.
    /// </summary>
    private static bool TryParseDecimal(string? text, out decimal value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        return decimal.TryParse(text.Trim(), NumberStyles.Number, Pl, out value) ||
               decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }
}
