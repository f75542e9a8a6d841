/*
 * Backs a budget-rules screen: LoadAsync fills Categories with the active categories and Items
 * with display rows built from every rule. The New and Edit commands copy either defaults or a
 * chosen rule into the editable fields, then open a separate editor window through
 * EditorWindowSession. SaveAsync validates those text and checkbox fields, packs the twelve month
 * flags into a bit mask, sends a BudgetRuleDraft to the rule service and reloads; DeleteAsync
 * confirms, deletes and reloads. IsBusy, SelectedItem and IsEditorOpen decide which commands can
 * run, and NotifyCommands must follow their changes so bound buttons update.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Finance;
using NorlaVia.Desktop.Ui;
using NorlaVia.Desktop.Views;

namespace NorlaVia.Desktop.ViewModels;

public sealed partial class BudgetRulesViewModel : ObservableObject
{
    private readonly IBudgetRuleService _ruleService;
    private readonly ICategoryService _categoryService;
    /// <summary>
    /// One session per view model, so create and edit both reuse the same editor window slot;
    /// IsOpen and the onClosed callback keep IsEditorOpen in step with it.
    /// </summary>
    private readonly EditorWindowSession _editorSession = new();

    private string _status = string.Empty;
    private bool _isBusy;
    private bool _isEditorOpen;
    private string? _editorError;

    private BudgetRuleListItem? _selectedItem;
    /// <summary>
    /// Null means the editor is creating a new rule; a value is the id of the rule being edited and
    /// is passed as the first BudgetRuleDraft argument on save.
    /// </summary>
    private long? _editingId;

    private CategoryLookup? _selectedCategory;
    /// <summary>
    /// Kind has a private setter and is normally overwritten from the selected category, so this
    /// initial value only shows before any category is chosen.
    /// </summary>
    private string _kind = "EXPENSE";
    private string _amountText = string.Empty;
    private string _frequency = "MONTHLY";
    private string _distribution = "FULL";
    private string _paymentDayText = string.Empty;
    private string _startYearText = string.Empty;
    private string _endYearText = string.Empty;
    private string _note = string.Empty;
    private bool _isActive = true;

    /// <summary>
    /// Each flag is one calendar month, M1 for the first; BuildMask and ApplyMask map them to bits
    /// 0 through 11 of the rule's months mask.
    /// </summary>
    private bool _m1 = true, _m2 = true, _m3 = true, _m4 = true, _m5 = true, _m6 = true;
    private bool _m7 = true, _m8 = true, _m9 = true, _m10 = true, _m11 = true, _m12 = true;

    /// <summary>
    /// Pl formats amounts for display; Inv is used for integers and for the amount text put into
    /// the editor, so round-tripping does not depend on the user's culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Pl = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public ObservableCollection<RuleRow> Items { get; } = new();
    public ObservableCollection<CategoryLookup> Categories { get; } = new();
    public ObservableCollection<UiCodeOption> FrequencyOptions { get; } = new(FinanceLabels.BudgetFrequencyOptions);
    public ObservableCollection<UiCodeOption> DistributionOptions { get; } = new(FinanceLabels.BudgetDistributionOptions);

    public BudgetRulesViewModel(IBudgetRuleService ruleService, ICategoryService categoryService)
    {
        _ruleService = ruleService;
        _categoryService = categoryService;

        // Every async command except Save and Delete is gated only by IsBusy; CancelEdit and
        // ToggleAllMonths have no predicate and so are never refreshed by NotifyCommands.
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        NewCommand = new AsyncRelayCommand(OpenCreateAsync, () => !IsBusy);
        EditCommand = new AsyncRelayCommand<object?>(OpenEditAsync, _ => !IsBusy);
        // Delete also needs a selected rule, and Save needs the editor open, so SelectedItem and
        // IsEditorOpen changes must be followed by NotifyCommands.
        DeleteCommand = new AsyncRelayCommand(DeleteAsync, () => !IsBusy && SelectedItem != null);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => !IsBusy && IsEditorOpen);
        CancelEditCommand = new RelayCommand(CloseEditor);
        ToggleAllMonthsCommand = new RelayCommand(ToggleAllMonths);
    }

    public IAsyncRelayCommand RefreshCommand { get; }
    public IAsyncRelayCommand NewCommand { get; }
    public IAsyncRelayCommand<object?> EditCommand { get; }
    public IAsyncRelayCommand DeleteCommand { get; }
    public IAsyncRelayCommand SaveCommand { get; }
    public IRelayCommand CancelEditCommand { get; }
    public IRelayCommand ToggleAllMonthsCommand { get; }

    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public bool IsBusy
    {
        get => _isBusy;
        // Only a real change re-evaluates the commands, which disables them for the whole of a
        // load, save or delete.
        private set { if (SetProperty(ref _isBusy, value)) NotifyCommands(); }
    }

    public bool IsEditorOpen
    {
        get => _isEditorOpen;
        // Unlike IsBusy, this setter does not refresh commands; ShowRuleEditor, CloseEditor and
        // the onClosed callback call NotifyCommands themselves.
        private set => SetProperty(ref _isEditorOpen, value);
    }

    public string? EditorError { get => _editorError; private set => SetProperty(ref _editorError, value); }
    public BudgetRuleListItem? SelectedItem
    {
        get => _selectedItem;
        set { if (SetProperty(ref _selectedItem, value)) NotifyCommands(); }
    }

    /// <summary>
    /// Computed from the field, which raises no change event of its own, so callers raise it
    /// through NotifyEditorChrome after changing _editingId.
    /// </summary>
    public bool IsEditingExistingRule => _editingId is not null;

    public string RuleEditorTitle => IsEditingExistingRule
        ? "Edytuj regułę budżetową"
        : "Dodaj regułę budżetową";

    public string RuleEditorDescription { get; } = "Zaplanuj cykliczną kwotę dla wybranej kategorii.";

    public string RulePrimaryActionLabel => IsEditingExistingRule
        ? "Zapisz zmiany"
        : "Dodaj regułę";

    public string FrequencyLabel => FinanceLabels.BudgetFrequency(Frequency);
    public string KindLabel => FinanceLabels.CategoryKind(Kind);

    public string SelectedCategoryContextText =>
        SelectedCategory is not null
            ? "Konto i waluta wynikają z wybranej kategorii."
            : "Wybierz kategorię, aby ustawić konto i walutę.";

    public string SelectedCategoryAccountText =>
        string.IsNullOrWhiteSpace(SelectedCategory?.DefaultAccountName)
            ? "—"
            : SelectedCategory!.DefaultAccountName!;

    public string SelectedCategoryCurrencyText =>
        string.IsNullOrWhiteSpace(SelectedCategory?.Currency)
            ? "—"
            : SelectedCategory!.Currency!;

    /// <summary>
    /// True only when all twelve month flags are set; NotifyMonthsChrome raises it again whenever
    /// any flag changes.
    /// </summary>
    public bool AllMonthsSelected => M1 && M2 && M3 && M4 && M5 && M6 && M7 && M8 && M9 && M10 && M11 && M12;

    public string ToggleAllMonthsLabel => AllMonthsSelected
        ? "Odznacz wszystkie"
        : "Zaznacz wszystkie";

    public CategoryLookup? SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            // Setting the same category again returns early, so Kind and the dependent labels are
            // not touched.
            if (!SetProperty(ref _selectedCategory, value))
            {
                return;
            }

            if (value is not null)
            {
                // Kind always follows the chosen category; choosing null leaves the previous Kind
                // in place.
                Kind = value.Kind;
            }

            OnPropertyChanged(nameof(SelectedCategoryContextText));
            OnPropertyChanged(nameof(SelectedCategoryAccountText));
            OnPropertyChanged(nameof(SelectedCategoryCurrencyText));
            OnPropertyChanged(nameof(KindLabel));
            NotifyEditorChrome();
        }
    }

    public string Kind
    {
        get => _kind;
        private set
        {
            if (SetProperty(ref _kind, value))
            {
                OnPropertyChanged(nameof(KindLabel));
            }
        }
    }

    public string AmountText { get => _amountText; set => SetProperty(ref _amountText, value); }

    public string Frequency
    {
        get => _frequency;
        set
        {
            if (SetProperty(ref _frequency, value))
            {
                OnPropertyChanged(nameof(FrequencyLabel));
            }
        }
    }

    public string Distribution { get => _distribution; set => SetProperty(ref _distribution, value); }
    public string PaymentDayText { get => _paymentDayText; set => SetProperty(ref _paymentDayText, value); }
    public string StartYearText { get => _startYearText; set => SetProperty(ref _startYearText, value); }
    public string EndYearText { get => _endYearText; set => SetProperty(ref _endYearText, value); }
    public string Note { get => _note; set => SetProperty(ref _note, value); }
    public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }

    public bool M1 { get => _m1; set { if (SetProperty(ref _m1, value)) NotifyMonthsChrome(); } }
    public bool M2 { get => _m2; set { if (SetProperty(ref _m2, value)) NotifyMonthsChrome(); } }
    public bool M3 { get => _m3; set { if (SetProperty(ref _m3, value)) NotifyMonthsChrome(); } }
    public bool M4 { get => _m4; set { if (SetProperty(ref _m4, value)) NotifyMonthsChrome(); } }
    public bool M5 { get => _m5; set { if (SetProperty(ref _m5, value)) NotifyMonthsChrome(); } }
    public bool M6 { get => _m6; set { if (SetProperty(ref _m6, value)) NotifyMonthsChrome(); } }
    public bool M7 { get => _m7; set { if (SetProperty(ref _m7, value)) NotifyMonthsChrome(); } }
    public bool M8 { get => _m8; set { if (SetProperty(ref _m8, value)) NotifyMonthsChrome(); } }
    public bool M9 { get => _m9; set { if (SetProperty(ref _m9, value)) NotifyMonthsChrome(); } }
    public bool M10 { get => _m10; set { if (SetProperty(ref _m10, value)) NotifyMonthsChrome(); } }
    public bool M11 { get => _m11; set { if (SetProperty(ref _m11, value)) NotifyMonthsChrome(); } }
    public bool M12 { get => _m12; set { if (SetProperty(ref _m12, value)) NotifyMonthsChrome(); } }

    /// <summary>
    /// Also called at the end of SaveAsync and DeleteAsync; its finally clears IsBusy, which at
    /// that point is still inside the caller's busy section.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        Status = "Ładowanie reguł...";
        try
        {
            // If listing categories throws, neither collection is cleared and the old rows stay;
            // if listing rules throws, Categories is already refreshed but Items keeps the old
            // rows.
            var cats = await _categoryService.ListAsync();
            Categories.Clear();
            var categoryById = new Dictionary<int, CategoryLookup>();
            // Only active categories go into Categories and the lookup, so a rule whose category
            // is inactive gets no account and its currency falls back to the rule's own.
            foreach (var c in cats.Where(c => c.IsActive))
            {
                var lookup = new CategoryLookup(c.Id, c.Name, c.Kind, c.DefaultAccountName, c.DefaultAccountCurrency);
                Categories.Add(lookup);
                categoryById[c.Id] = lookup;
            }

            var rules = await _ruleService.ListAsync(activeOnly: false);
            Items.Clear();
            foreach (var r in rules)
            {
                categoryById.TryGetValue(r.CategoryId, out var category);
                var account = string.IsNullOrWhiteSpace(category?.DefaultAccountName) ? "—" : category!.DefaultAccountName!;
                // Currency is taken from the category's default account first, then from the rule,
                // then PLN; for example a rule in an inactive category with blank currency shows
                // "PLN".
                var currency = !string.IsNullOrWhiteSpace(category?.Currency)
                    ? category!.Currency!
                    : string.IsNullOrWhiteSpace(r.Currency) ? "PLN" : r.Currency;

                Items.Add(new RuleRow(
                    r,
                    FinanceLabels.CategoryKind(r.Kind),
                    r.CategoryName,
                    account,
                    r.Amount.ToString("N2", Pl) + " " + currency,
                    FinanceLabels.BudgetFrequency(r.Frequency),
                    FormatMask(r.MonthsMask),
                    FinanceLabels.BudgetDistribution(r.Distribution),
                    r.PaymentDay?.ToString(Inv) ?? "—",
                    r.IsActive ? "Tak" : "Nie"));
            }

            Status = $"Reguł: {rules.Count}";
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
    /// Nothing awaits here; the completed task only fits the AsyncRelayCommand signature.
    /// </summary>
    private Task OpenCreateAsync()
    {
        _editingId = null;
        EditorError = null;
        // Assigning the first category also sets Kind through the SelectedCategory setter; with no
        // categories this is null and SaveAsync will refuse to save.
        SelectedCategory = Categories.FirstOrDefault();
        AmountText = string.Empty;
        Frequency = "MONTHLY";
        Distribution = "FULL";
        PaymentDayText = StartYearText = EndYearText = Note = string.Empty;
        IsActive = true;
        SetAllMonths(true);
        // Needed because _editingId was reset without a change event, so the title and primary
        // button label would otherwise keep the edit-mode text.
        NotifyEditorChrome();
        ShowRuleEditor();
        return Task.CompletedTask;
    }

    private Task OpenEditAsync(object? parameter)
    {
        // The command parameter wins, for example a row passed from the list, and the current
        // selection is the fallback.
        var rule = parameter as BudgetRuleListItem ?? SelectedItem;
        if (rule is null)
        {
            Status = "Wybierz regułę do edycji.";
            return Task.CompletedTask;
        }

        // Selecting the rule being edited also re-evaluates DeleteCommand through the SelectedItem
        // setter.
        SelectedItem = rule;
        _editingId = rule.Id;
        EditorError = null;

        // Only active categories are in the list, so a rule in an inactive category opens with no
        // category and cannot be saved until one is chosen.
        SelectedCategory = Categories.FirstOrDefault(c => c.Id == rule.CategoryId);
        // Written with the invariant culture, e.g. 1234.5 becomes "1234.5"; TryParseAmount reads
        // that back through its final invariant attempt if the pl-PL attempts do not accept it.
        AmountText = rule.Amount.ToString(Inv);
        Frequency = rule.Frequency;
        Distribution = rule.Distribution;
        PaymentDayText = rule.PaymentDay?.ToString(Inv) ?? string.Empty;
        StartYearText = rule.StartYear?.ToString(Inv) ?? string.Empty;
        EndYearText = rule.EndYear?.ToString(Inv) ?? string.Empty;
        Note = rule.Note ?? string.Empty;
        IsActive = rule.IsActive;
        // Restores the month checkboxes from the stored mask; bits above the twelfth are not kept
        // in the flags.
        ApplyMask(rule.MonthsMask);
        NotifyEditorChrome();
        ShowRuleEditor();
        return Task.CompletedTask;
    }

    private async Task SaveAsync()
    {
        // Validation stops at the first failing field, so only one message is shown at a time, and
        // the editor stays open on any failure.
        EditorError = null;

        if (SelectedCategory is null)
        {
            EditorError = "Wybierz kategorię.";
            return;
        }

        if (!TryParseAmount(AmountText, out var amount))
        {
            EditorError = "Wpisz prawidłową kwotę.";
            return;
        }

        int? paymentDay = null;
        if (!string.IsNullOrWhiteSpace(PaymentDayText))
        {
            // Only the range 1 to 31 is checked, so 31 is accepted whatever months are selected.
            if (!int.TryParse(PaymentDayText.Trim(), System.Globalization.NumberStyles.Integer, Inv, out var d)
                || d is < 1 or > 31)
            {
                EditorError = "Dzień płatności musi mieścić się w zakresie 1–31.";
                return;
            }

            paymentDay = d;
        }

        int? startYear = null, endYear = null;
        if (!string.IsNullOrWhiteSpace(StartYearText))
        {
            // ParseOptionalYear reports a bad year by throwing FormatException; any integer is
            // accepted, and the only further check is end not before start.
            try { startYear = ParseOptionalYear(StartYearText); }
            catch (FormatException) { EditorError = "Wpisz prawidłowy rok początkowy."; return; }
        }

        if (!string.IsNullOrWhiteSpace(EndYearText))
        {
            try { endYear = ParseOptionalYear(EndYearText); }
            catch (FormatException) { EditorError = "Wpisz prawidłowy rok końcowy."; return; }
        }

        // Either year may be missing; the order check runs only when both are given, so 2025 to
        // 2024 is rejected but 2025 with no end passes.
        if (startYear.HasValue && endYear.HasValue && endYear < startYear)
        {
            EditorError = "Rok końcowy nie może być wcześniejszy niż początkowy.";
            return;
        }

        // Example: January, March and December checked give 1 + 4 + 2048 = 2053; a mask of zero
        // would mean a rule that never applies, so it is refused.
        var mask = BuildMask();
        if (mask == 0)
        {
            EditorError = "Wybierz co najmniej jeden miesiąc.";
            return;
        }

        // Currency comes from the category's default account, not from the user; a value that is
        // not three characters after trimming becomes PLN.
        var currency = ResolveCurrency(SelectedCategory.Currency);

        IsBusy = true;
        try
        {
            var draft = new BudgetRuleDraft(
                _editingId,
                SelectedCategory.Id,
                Kind,
                amount,
                currency,
                Frequency,
                mask,
                null,
                Distribution,
                paymentDay,
                startYear,
                endYear,
                Note,
                IsActive);

            await _ruleService.SaveAsync(draft);
            // The editor closes only after the service accepted the draft; on an exception the
            // message goes to EditorError and the window stays open for correction.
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
        if (SelectedItem is null)
        {
            return;
        }

        // A declined confirmation returns before IsBusy is set, so nothing changes and the
        // commands stay enabled.
        if (!ConfirmDialog.Delete(
                $"Usunąć regułę budżetową „{SelectedItem.CategoryName}”?",
                "Reguły budżetowe"))
        {
            return;
        }

        IsBusy = true;
        try
        {
            await _ruleService.DeleteAsync(SelectedItem.Id);
            // Closes any open editor, since it may be showing the rule that was just deleted.
            CloseEditor();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // Errors go to Status rather than EditorError because delete runs from the list, not
            // from the editor.
            Status = "Błąd usuwania: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ShowRuleEditor()
    {
        // Set before the window is shown so SaveCommand can execute as soon as the editor appears.
        IsEditorOpen = true;
        NotifyEditorChrome();

        _editorSession.Show(
            this,
            () => new BudgetRuleEditorView(),
            RuleEditorTitle,
            onClosed: () =>
            {
                IsEditorOpen = false;
                EditorError = null;
                NotifyCommands();
            },
            width: 680,
            height: 760,
            helpContextId: "budget.rule-editor");

        // Re-applies the current create or edit title, so a window reused by the session shows the
        // right mode.
        _editorSession.SetTitle(RuleEditorTitle);
        NotifyCommands();
    }

    private void CloseEditor()
    {
        // When a window is open, closing it and relying on the onClosed callback does the reset;
        // the lines below only run when no session window is open.
        if (_editorSession.IsOpen)
        {
            _editorSession.Close();
            return;
        }

        IsEditorOpen = false;
        EditorError = null;
        NotifyCommands();
    }

    private void ToggleAllMonths()
    {
        // If all months are checked this clears them all; otherwise, even with eleven checked, it
        // checks all twelve.
        SetAllMonths(!AllMonthsSelected);
    }

    private int BuildMask()
    {
        var mask = 0;
        if (M1) mask |= 1 << 0;
        if (M2) mask |= 1 << 1;
        if (M3) mask |= 1 << 2;
        if (M4) mask |= 1 << 3;
        if (M5) mask |= 1 << 4;
        if (M6) mask |= 1 << 5;
        if (M7) mask |= 1 << 6;
        if (M8) mask |= 1 << 7;
        if (M9) mask |= 1 << 8;
        if (M10) mask |= 1 << 9;
        if (M11) mask |= 1 << 10;
        if (M12) mask |= 1 << 11;
        return mask;
    }

    private void ApplyMask(int mask)
    {
        // Fields are written directly so NotifyMonthsChrome is not raised twelve times; the two
        // notify calls below raise everything once.
        _m1 = (mask & (1 << 0)) != 0;
        _m2 = (mask & (1 << 1)) != 0;
        _m3 = (mask & (1 << 2)) != 0;
        _m4 = (mask & (1 << 3)) != 0;
        _m5 = (mask & (1 << 4)) != 0;
        _m6 = (mask & (1 << 5)) != 0;
        _m7 = (mask & (1 << 6)) != 0;
        _m8 = (mask & (1 << 7)) != 0;
        _m9 = (mask & (1 << 8)) != 0;
        _m10 = (mask & (1 << 9)) != 0;
        _m11 = (mask & (1 << 10)) != 0;
        _m12 = (mask & (1 << 11)) != 0;
        NotifyAllMonthProperties();
        NotifyMonthsChrome();
    }

    private void SetAllMonths(bool value)
    {
        _m1 = _m2 = _m3 = _m4 = _m5 = _m6 = value;
        _m7 = _m8 = _m9 = _m10 = _m11 = _m12 = value;
        NotifyAllMonthProperties();
        NotifyMonthsChrome();
    }

    private void NotifyAllMonthProperties()
    {
        OnPropertyChanged(nameof(M1));
        OnPropertyChanged(nameof(M2));
        OnPropertyChanged(nameof(M3));
        OnPropertyChanged(nameof(M4));
        OnPropertyChanged(nameof(M5));
        OnPropertyChanged(nameof(M6));
        OnPropertyChanged(nameof(M7));
        OnPropertyChanged(nameof(M8));
        OnPropertyChanged(nameof(M9));
        OnPropertyChanged(nameof(M10));
        OnPropertyChanged(nameof(M11));
        OnPropertyChanged(nameof(M12));
    }

    private void NotifyMonthsChrome()
    {
        OnPropertyChanged(nameof(AllMonthsSelected));
        OnPropertyChanged(nameof(ToggleAllMonthsLabel));
    }

    private static string FormatMask(int mask)
    {
        string[] roman = ["I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X", "XI", "XII"];
        // The literal is all twelve low bits set, 4095; any other mask is listed month by month,
        // so 2053 gives "I,III,XII" and zero gives the dash.
        if (mask == 0b111111111111)
        {
            return "Wszystkie";
        }

        var parts = new System.Text.StringBuilder();
        for (var i = 0; i < 12; i++)
        {
            if ((mask & (1 << i)) == 0)
            {
                continue;
            }

            if (parts.Length > 0)
            {
                parts.Append(',');
            }

            parts.Append(roman[i]);
        }

        return parts.Length == 0 ? "—" : parts.ToString();
    }

    private static int? ParseOptionalYear(string text)
    {
        // Blank text yields null; SaveAsync already skips blank input, so in practice only the
        // throw path and the parse path are reached.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var t = text.Trim();
        if (int.TryParse(t, System.Globalization.NumberStyles.Integer, Inv, out var y))
        {
            return y;
        }

        throw new FormatException("invalid_year");
    }

    private static string ResolveCurrency(string? currency)
    {
        var c = currency?.Trim();
        return !string.IsNullOrWhiteSpace(c) && c.Length == 3
            ? c.ToUpperInvariant()
            : "PLN";
    }

    private static bool TryParseAmount(string text, out decimal amount)
    {
        amount = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Non-breaking and narrow non-breaking spaces, which pl-PL formatting can produce, are
        // turned into ordinary spaces before parsing.
        var s = text.Trim()
            .Replace('\u00A0', ' ')
            .Replace('\u202F', ' ');

        // Three attempts from strict to loose: pl-PL as typed, pl-PL without any spaces, so "1
        // 234,50" becomes "1234,50", then invariant with commas turned into dots.
        // NumberStyles.Number allows a leading sign, and no range check is made here.
        if (decimal.TryParse(
                s,
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.GetCultureInfo("pl-PL"),
                out amount))
        {
            return true;
        }

        s = s.Replace(" ", string.Empty);
        if (decimal.TryParse(
                s,
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.GetCultureInfo("pl-PL"),
                out amount))
        {
            return true;
        }

        return decimal.TryParse(
            s.Replace(',', '.'),
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture,
            out amount);
    }

    /// <summary>
    /// Raises every derived editor label at once, including ones that have no backing field of
    /// their own, so the window matches the current mode and category.
    /// </summary>
    private void NotifyEditorChrome()
    {
        OnPropertyChanged(nameof(IsEditingExistingRule));
        OnPropertyChanged(nameof(RuleEditorTitle));
        OnPropertyChanged(nameof(RuleEditorDescription));
        OnPropertyChanged(nameof(RulePrimaryActionLabel));
        OnPropertyChanged(nameof(FrequencyLabel));
        OnPropertyChanged(nameof(KindLabel));
        OnPropertyChanged(nameof(SelectedCategoryContextText));
        OnPropertyChanged(nameof(SelectedCategoryAccountText));
        OnPropertyChanged(nameof(SelectedCategoryCurrencyText));
        OnPropertyChanged(nameof(AllMonthsSelected));
        OnPropertyChanged(nameof(ToggleAllMonthsLabel));
    }

    /// <summary>
    /// Re-evaluates every predicate-based command; call it after any change to IsBusy, SelectedItem
    /// or IsEditorOpen.
    /// </summary>
    private void NotifyCommands()
    {
        RefreshCommand.NotifyCanExecuteChanged();
        NewCommand.NotifyCanExecuteChanged();
        EditCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Currency here is the category's default account currency, copied in LoadAsync, and drives
    /// both the editor display and ResolveCurrency.
    /// </summary>
    public sealed record CategoryLookup(int Id, string Name, string Kind, string? DefaultAccountName, string? Currency);
    /// <summary>
    /// Display-only row: all columns are preformatted strings, while Source keeps the underlying
    /// rule.
    /// </summary>
    public sealed record RuleRow(
        BudgetRuleListItem Source,
        string Kind,
        string Category,
        string Account,
        string Amount,
        string Frequency,
        string Months,
        string Distribution,
        string PaymentDay,
        string Active);
}
