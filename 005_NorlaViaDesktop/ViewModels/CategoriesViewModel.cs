/*
 * Lists budget categories and their parent/child tree, edits them in a modal editor window and
 * adds categories in bulk from templates in a second window, all through ICategoryService and
 * IFinancialAccountService. LoadAsync fetches categories and account options, and RebuildItems
 * turns the cached list into the visible Items rows by applying the inactive and text filters and
 * the collapsed-parent set. The editor and the template picker each have their own
 * EditorWindowSession, open flag and reset path. IsBusy gates every async command, so most
 * operations set it, await the service and clear it in a finally block. Labels and options are
 * built from FinanceLabels and display text in Polish.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Finance;
using NorlaVia.Desktop.Ui;
using NorlaVia.Desktop.Views;

namespace NorlaVia.Desktop.ViewModels;

public sealed partial class CategoriesViewModel : ObservableObject
{
    /// <summary>
    /// Category queries, saves, deletes, seeding and template operations all go through this
    /// service; the account service only supplies the default-account options.
    /// </summary>
    private readonly ICategoryService _categoryService;
    private readonly IFinancialAccountService _accountService;
    /// <summary>
    /// Separate sessions let the category editor and the template picker be shown and closed
    /// independently; opening either one closes the other first.
    /// </summary>
    private readonly EditorWindowSession _editorSession = new();
    private readonly EditorWindowSession _templateSession = new();
    /// <summary>
    /// Ids of parent categories whose children are hidden; LoadAsync never clears this set, so
    /// collapse state survives reloads and filter changes.
    /// </summary>
    private readonly HashSet<int> _collapsedCategoryIds = new();
    private string _status = string.Empty;
    private string _summaryText = string.Empty;
    private bool _isBusy;
    private bool _isEditorOpen;
    private bool _isTemplatePickerOpen;
    private string? _editorError;
    /// <summary>
    /// Null means the editor is creating a category; otherwise it holds the id being edited and is
    /// passed to the save draft and excluded from the parent options.
    /// </summary>
    private int? _editingId;
    private CategoryListItem? _selectedItem;
    /// <summary>
    /// An empty string means no kind filter; a non-empty code is sent to the service, unlike the
    /// text and inactive filters, which are applied locally.
    /// </summary>
    private string _filterKind = string.Empty;
    private string _filterText = string.Empty;
    private bool _showInactive;
    /// <summary>
    /// Categories as returned by the service for the current FilterKind; RebuildItems filters this
    /// list locally and the summary counts come from it.
    /// </summary>
    private IReadOnlyList<CategoryListItem> _allCategories = Array.Empty<CategoryListItem>();
    /// <summary>
    /// Unfiltered category list used only to build parent options, so the editor can offer parents
    /// of its own kind even while the list shows a different kind.
    /// </summary>
    private IReadOnlyList<CategoryListItem> _parentCategories = Array.Empty<CategoryListItem>();
    private string? _focusField;
    private string _name = string.Empty;
    private string _kind = "EXPENSE";
    private CategoryLookupOption? _selectedParent;
    private CategoryLookupOption? _selectedDefaultAccount;
    private bool _isActive = true;
    private bool _isFixedMonthlyCost;
    private string _templateSearchText = string.Empty;
    private string _templateKindFilter = string.Empty;
    private int _selectedTemplateCount;
    /// <summary>
    /// Created on first access of FilteredTemplates and reused afterwards.
    /// </summary>
    private ICollectionView? _filteredTemplatesView;

    /// <summary>
    /// Builds the option lists and commands; nothing is loaded here, so LoadAsync has to be called
    /// before the list has content.
    /// </summary>
    public CategoriesViewModel(ICategoryService categoryService, IFinancialAccountService accountService)
    {
        _categoryService = categoryService;
        _accountService = accountService;
        Items = new ObservableCollection<CategoryRow>();
        // The filter lists start with an empty-code "Wszystkie" (all) option, which the filters
        // read as "no filter"; the editor list has no such entry, so a new category always gets a
        // real kind.
        FilterKindOptions = new ObservableCollection<UiCodeOption>(
            new[] { new UiCodeOption(string.Empty, "Wszystkie") }.Concat(FinanceLabels.CategoryKindOptions));
        EditorKindOptions = new ObservableCollection<UiCodeOption>(FinanceLabels.CategoryKindOptions);
        TemplateKindOptions = new ObservableCollection<UiCodeOption>(
            new[] { new UiCodeOption(string.Empty, "Wszystkie") }.Concat(FinanceLabels.CategoryKindOptions));
        ParentOptions = new ObservableCollection<CategoryLookupOption>();
        AccountOptions = new ObservableCollection<CategoryLookupOption>();
        Templates = new ObservableCollection<TemplatePickRow>();
        EditorDescription = "Utwórz kategorię i określ jej miejsce w strukturze budżetu.";

        // Most async commands can run only while IsBusy is false; the IsBusy setter raises
        // CanExecuteChanged so buttons update as operations start and end.
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        NewCommand = new AsyncRelayCommand(OpenCreateAsync, () => !IsBusy);
        EditCommand = new AsyncRelayCommand<object?>(OpenEditAsync, _ => !IsBusy);
        // Delete also needs a selection; the SelectedItem setter re-notifies commands so this
        // re-evaluates when the selection changes.
        DeleteCommand = new AsyncRelayCommand(DeleteAsync, () => !IsBusy && SelectedItem is not null);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => !IsBusy && IsEditorOpen);
        CancelEditCommand = new RelayCommand(CloseEditor);
        SeedCommand = new AsyncRelayCommand(SeedAsync, () => !IsBusy);
        OpenTemplatesCommand = new AsyncRelayCommand(OpenTemplatesAsync, () => !IsBusy);
        // Apply is enabled only while the picker is open, nothing is running and at least one
        // selectable template is ticked.
        ApplyTemplatesCommand = new AsyncRelayCommand(
            ApplyTemplatesAsync,
            () => IsTemplatePickerOpen && !IsBusy && SelectedTemplateCount > 0);
        CancelTemplatesCommand = new RelayCommand(CloseTemplates);
        SelectVisibleTemplatesCommand = new RelayCommand(ToggleVisibleTemplates);
        ClearFiltersCommand = new RelayCommand(ClearFilters);
        ToggleCategoryCommand = new RelayCommand<object?>(ToggleCategory);
    }

    public ObservableCollection<CategoryRow> Items { get; }
    public ObservableCollection<UiCodeOption> FilterKindOptions { get; }
    public ObservableCollection<UiCodeOption> EditorKindOptions { get; }
    public ObservableCollection<UiCodeOption> TemplateKindOptions { get; }
    public ObservableCollection<CategoryLookupOption> ParentOptions { get; }
    public ObservableCollection<CategoryLookupOption> AccountOptions { get; }
    public ObservableCollection<TemplatePickRow> Templates { get; }

    /// <summary>
    /// Wraps Templates in its default collection view with the template filter, grouping by
    /// GroupLabel and sorting by group then name, so rows appear grouped under their parent.
    /// </summary>
    public ICollectionView FilteredTemplates
    {
        get
        {
            if (_filteredTemplatesView is null)
            {
                // GetDefaultView returns the view shared by every binding to the same collection,
                // so anything bound directly to Templates sees the same filter and order.
                _filteredTemplatesView = CollectionViewSource.GetDefaultView(Templates);
                _filteredTemplatesView.Filter = FilterTemplate;
                _filteredTemplatesView.GroupDescriptions.Clear();
                _filteredTemplatesView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(TemplatePickRow.GroupLabel)));
                _filteredTemplatesView.SortDescriptions.Clear();
                _filteredTemplatesView.SortDescriptions.Add(new SortDescription(nameof(TemplatePickRow.GroupLabel), ListSortDirection.Ascending));
                _filteredTemplatesView.SortDescriptions.Add(new SortDescription(nameof(TemplatePickRow.Name), ListSortDirection.Ascending));
            }

            return _filteredTemplatesView;
        }
    }

    public IAsyncRelayCommand RefreshCommand { get; }
    public IAsyncRelayCommand NewCommand { get; }
    public IAsyncRelayCommand<object?> EditCommand { get; }
    public IAsyncRelayCommand DeleteCommand { get; }
    public IAsyncRelayCommand SaveCommand { get; }
    public IRelayCommand CancelEditCommand { get; }
    public IAsyncRelayCommand SeedCommand { get; }
    public IAsyncRelayCommand OpenTemplatesCommand { get; }
    public IAsyncRelayCommand ApplyTemplatesCommand { get; }
    public IRelayCommand CancelTemplatesCommand { get; }
    public IRelayCommand SelectVisibleTemplatesCommand { get; }
    public IRelayCommand ClearFiltersCommand { get; }
    public IRelayCommand ToggleCategoryCommand { get; }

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

    /// <summary>
    /// Every command's CanExecute depends on this value, so a change re-notifies all of them.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                NotifyCommands();
            }
        }
    }

    public bool IsEditorOpen
    {
        get => _isEditorOpen;
        private set => SetProperty(ref _isEditorOpen, value);
    }

    /// <summary>
    /// Changing this flips the template picker's labels and the Apply command's availability, so
    /// both are re-notified.
    /// </summary>
    public bool IsTemplatePickerOpen
    {
        get => _isTemplatePickerOpen;
        private set
        {
            if (SetProperty(ref _isTemplatePickerOpen, value))
            {
                NotifyTemplateChrome();
                NotifyCommands();
            }
        }
    }

    /// <summary>
    /// Derived from _editingId, so callers raise NotifyEditorChrome after changing it because no
    /// setter does.
    /// </summary>
    public bool IsEditingExistingCategory => _editingId is not null;

    public string EditorTitle => IsEditingExistingCategory ? "Edytuj kategorię" : "Dodaj kategorię";
    public string EditorDescription { get; }
    public string PrimaryActionLabel => IsEditingExistingCategory ? "Zapisz zmiany" : "Dodaj kategorię";
    public string KindLabel => FinanceLabels.CategoryKind(Kind);
    public bool ShowKindBadge => !string.IsNullOrWhiteSpace(Kind);
    /// <summary>
    /// The fixed-monthly-cost option is only offered for the EXPENSE kind, compared
    /// case-insensitively.
    /// </summary>
    public bool ShowFixedMonthlyCost => string.Equals(Kind, "EXPENSE", StringComparison.OrdinalIgnoreCase);

    public string? EditorError
    {
        get => _editorError;
        private set => SetProperty(ref _editorError, value);
    }

    public string? FocusField
    {
        get => _focusField;
        private set => SetProperty(ref _focusField, value);
    }

    /// <summary>
    /// Changing the selection re-evaluates commands, notably Delete, which requires a selection.
    /// </summary>
    public CategoryListItem? SelectedItem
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

    public string FilterKind
    {
        get => _filterKind;
        set
        {
            if (SetProperty(ref _filterKind, value))
            {
                // A kind change needs new data from the service, so the setter starts a full
                // reload rather than a local rebuild; the returned task is not awaited.
                _ = LoadAsync();
            }
        }
    }

    /// <summary>
    /// Text filtering works on the cached list, so only a local rebuild is needed.
    /// </summary>
    public string FilterText
    {
        get => _filterText;
        set
        {
            if (SetProperty(ref _filterText, value))
            {
                RebuildItems();
            }
        }
    }

    /// <summary>
    /// Hiding or showing inactive categories is also a local rebuild with no service call.
    /// </summary>
    public bool ShowInactive
    {
        get => _showInactive;
        set
        {
            if (SetProperty(ref _showInactive, value))
            {
                RebuildItems();
            }
        }
    }

    /// <summary>
    /// These flags drive the list's empty states and are re-raised together by NotifyListState
    /// after each rebuild.
    /// </summary>
    public bool HasItems => Items.Count > 0;
    public bool HasAnyCategories => _allCategories.Count > 0;
    public bool HasActiveFilters => !string.IsNullOrWhiteSpace(FilterText) || !string.IsNullOrWhiteSpace(FilterKind) || ShowInactive;
    /// <summary>
    /// Offers "clear filters" when nothing is visible but either a filter is set or categories
    /// exist; for example, when every category is inactive and ShowInactive is off,
    /// HasAnyCategories is true, so this shows rather than the "new" prompt.
    /// </summary>
    public bool ShowEmptyClearFilters => !HasItems && (HasActiveFilters || HasAnyCategories);
    /// <summary>
    /// The "new category" prompt appears only when there are no rows, no active filter and no
    /// categories at all.
    /// </summary>
    public bool ShowEmptyNew => !HasItems && !ShowEmptyClearFilters;

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    /// <summary>
    /// Changing the kind updates the dependent editor labels and rebuilds the parent options,
    /// because parents are offered only from the same kind.
    /// </summary>
    public string Kind
    {
        get => _kind;
        set
        {
            if (SetProperty(ref _kind, value))
            {
                // An income category cannot be a fixed monthly cost, so switching to INCOME clears
                // the flag; other non-expense kinds leave it as is.
                if (string.Equals(value, "INCOME", StringComparison.OrdinalIgnoreCase))
                {
                    IsFixedMonthlyCost = false;
                }

                OnPropertyChanged(nameof(KindLabel));
                OnPropertyChanged(nameof(ShowKindBadge));
                OnPropertyChanged(nameof(ShowFixedMonthlyCost));
                // Called without an extra parent id, so an inactive current parent is dropped;
                // OpenEditAsync calls it again afterwards with the category's own parent id.
                RefreshParentOptions();
            }
        }
    }

    public CategoryLookupOption? SelectedParent
    {
        get => _selectedParent;
        set => SetProperty(ref _selectedParent, value);
    }

    public CategoryLookupOption? SelectedDefaultAccount
    {
        get => _selectedDefaultAccount;
        set => SetProperty(ref _selectedDefaultAccount, value);
    }

    public bool IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, value);
    }

    public bool IsFixedMonthlyCost
    {
        get => _isFixedMonthlyCost;
        set => SetProperty(ref _isFixedMonthlyCost, value);
    }

    public string TemplateSearchText
    {
        get => _templateSearchText;
        set
        {
            if (SetProperty(ref _templateSearchText, value))
            {
                RefreshTemplateFilter();
            }
        }
    }

    public string TemplateKindFilter
    {
        get => _templateKindFilter;
        set
        {
            if (SetProperty(ref _templateKindFilter, value))
            {
                RefreshTemplateFilter();
            }
        }
    }

    /// <summary>
    /// The count drives the Apply label, summary and Apply availability, so a change notifies all
    /// of them.
    /// </summary>
    public int SelectedTemplateCount
    {
        get => _selectedTemplateCount;
        private set
        {
            if (SetProperty(ref _selectedTemplateCount, value))
            {
                NotifyTemplateChrome();
                ApplyTemplatesCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Counts the items the filtered view yields, so it changes only after the view is refreshed
    /// and this property is re-raised.
    /// </summary>
    public int VisibleTemplateCount => FilteredTemplates.Cast<object>().Count();
    public bool HasSelectedTemplates => SelectedTemplateCount > 0;
    public string TemplatePrimaryActionLabel => $"Dodaj wybrane ({SelectedTemplateCount})";

    /// <summary>
    /// Summary text for the picker: 0 gives "Nie wybrano kategorii" (none selected), 1 gives "1
    /// wybrana", and any other count uses the "wybrane" form.
    /// </summary>
    public string TemplateSelectionSummary => SelectedTemplateCount switch
    {
        0 => "Nie wybrano kategorii",
        1 => "1 wybrana",
        _ => $"{SelectedTemplateCount} wybrane"
    };

    /// <summary>
    /// The label reads "Odznacz widoczne" (unselect visible) only when there is at least one
    /// visible selectable row and all of them are ticked; otherwise it reads "Zaznacz widoczne",
    /// matching what ToggleVisibleTemplates will do.
    /// </summary>
    public string ToggleVisibleTemplatesLabel
    {
        get
        {
            var visible = GetVisibleSelectableTemplates().ToList();
            // The Count > 0 check matters because All returns true on an empty list, which would
            // otherwise show the unselect label with nothing to unselect.
            return visible.Count > 0 && visible.All(static row => row.IsSelected)
                ? "Odznacz widoczne"
                : "Zaznacz widoczne";
        }
    }

    /// <summary>
    /// Reloads accounts and categories, then rebuilds the rows and parent options; callers such as
    /// save, delete and template apply also rely on it to refresh the list.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        Status = "Ładowanie kategorii...";

        try
        {
            // Accounts are reloaded first so the default-account options are current before any
            // editor is filled in.
            await LoadAccountOptionsAsync();
            // A blank FilterKind is passed as null, which asks the service for categories of every
            // kind.
            var loaded = await _categoryService.ListAsync(string.IsNullOrWhiteSpace(FilterKind) ? null : FilterKind);
            _allCategories = loaded;
            // With no kind filter the loaded list already contains every category and is reused;
            // otherwise a second, unfiltered query supplies the parent candidates.
            _parentCategories = string.IsNullOrWhiteSpace(FilterKind) ? loaded : await _categoryService.ListAsync(null);

            RebuildItems();
            RefreshParentOptions();
        }
        catch (Exception ex)
        {
            // On failure the cached lists keep whatever they held before, and only the status
            // shows the error message.
            Status = $"Błąd: {ex.Message}";
        }
        finally
        {
            // Cleared in finally so the commands become usable again even when loading throws.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Resets the text and inactive filters through their backing fields so their setters do not
    /// each rebuild, then does a single refresh at the end.
    /// </summary>
    private void ClearFilters()
    {
        var hadKindFilter = !string.IsNullOrWhiteSpace(_filterKind);
        // The property change events are raised manually just below, since the setters are
        // bypassed.
        _filterText = string.Empty;
        _showInactive = false;
        OnPropertyChanged(nameof(FilterText));
        OnPropertyChanged(nameof(ShowInactive));

        // A kind filter change already starts LoadAsync, which ends in a rebuild, so returning
        // here avoids a second rebuild.
        if (hadKindFilter)
        {
            FilterKind = string.Empty;
            return;
        }

        RebuildItems();
    }

    /// <summary>
    /// Flips the collapse state of one parent category; the command accepts a list row, a category
    /// item or a raw id, and ignores anything else.
    /// </summary>
    private void ToggleCategory(object? parameter)
    {
        var id = parameter switch
        {
            CategoryRow row => row.Source.Id,
            CategoryListItem category => category.Id,
            int idValue => idValue,
            _ => (int?)null
        };

        if (id is null)
        {
            return;
        }

        // HashSet.Remove returns false when the id was not present, so an expanded parent becomes
        // collapsed and a collapsed one becomes expanded.
        if (!_collapsedCategoryIds.Remove(id.Value))
        {
            _collapsedCategoryIds.Add(id.Value);
        }

        RebuildItems();
    }

    /// <summary>
    /// Rebuilds the visible rows from the cached categories, keeps the selection by id where
    /// possible and refreshes the summary, status and empty-state flags.
    /// </summary>
    private void RebuildItems()
    {
        // The id is captured before Items is cleared so the selection can be restored against the
        // new item instances.
        var selectedId = SelectedItem?.Id;
        var filtered = ApplyLocalFilters(_allCategories).ToList();
        // Counts children per parent within the filtered set, so a parent whose children are all
        // filtered out is shown with no expand toggle; only key presence is used below.
        var childCountsByParent = filtered
            .Where(static category => category.ParentId.HasValue)
            .GroupBy(category => category.ParentId!.Value)
            .ToDictionary(group => group.Key, group => group.Count());

        Items.Clear();
        foreach (var category in filtered)
        {
            // Only children of a collapsed parent are hidden; the parent row itself stays and
            // shows a collapsed toggle.
            if (category.ParentId.HasValue && _collapsedCategoryIds.Contains(category.ParentId.Value))
            {
                continue;
            }

            // For example, parent 5 with visible child rows and 5 not in the collapsed set gives
            // hasChildren true and isExpanded true; once 5 is collapsed, isExpanded is false and
            // its children are skipped.
            var hasChildren = childCountsByParent.ContainsKey(category.Id);
            var isExpanded = hasChildren && !_collapsedCategoryIds.Contains(category.Id);
            Items.Add(CreateRow(category, hasChildren, isExpanded));
        }

        // The selection is restored from the filtered list rather than Items, so it becomes null
        // when the category no longer passes the filters, but stays set when it is merely hidden
        // under a collapsed parent.
        SelectedItem = selectedId.HasValue
            ? filtered.FirstOrDefault(category => category.Id == selectedId.Value)
            : null;
        // The summary counts the whole cached list, which reflects the kind filter but not the
        // text or inactive filters, while the status below reports the number of rows actually
        // shown.
        var totalCount = _allCategories.Count;
        var activeCount = _allCategories.Count(static category => category.IsActive);
        SummaryText = $"{FormatCategoryCount(totalCount)} • {activeCount} aktywnych";
        Status = $"Załadowano {Items.Count} kategorii";
        NotifyListState();
    }

    /// <summary>
    /// Maps a category to a display row: child names get a four-space indent in DisplayName,
    /// missing parent or account names show "—", sort order is formatted with invariant culture,
    /// and the badge flags and tones follow IsActive and IsFixedMonthlyCost.
    /// </summary>
    private static CategoryRow CreateRow(CategoryListItem category, bool hasChildren, bool isExpanded)
    {
        var isChild = category.ParentId.HasValue;
        var hasDefaultAccount = !string.IsNullOrWhiteSpace(category.DefaultAccountName);
        return new CategoryRow(
            category,
            isChild ? "    " + category.Name : category.Name,
            category.Name,
            FinanceLabels.CategoryKind(category.Kind),
            category.ParentName ?? "—",
            hasDefaultAccount ? category.DefaultAccountName! : "—",
            "Aktywna",
            "Nieaktywna",
            "Koszt stały",
            category.SortOrder.ToString(System.Globalization.CultureInfo.InvariantCulture),
            isChild,
            hasChildren,
            isExpanded,
            category.IsActive,
            !category.IsActive,
            category.IsFixedMonthlyCost,
            hasDefaultAccount,
            category.IsActive ? "success" : "neutral",
            "info",
            (isExpanded ? "Zwiń podkategorie: " : "Rozwiń podkategorie: ") + category.Name);
    }

    /// <summary>
    /// Drops inactive categories unless ShowInactive is on, then keeps only categories that match
    /// the search text plus the parents of matching children, so a match always keeps its parent
    /// row for context.
    /// </summary>
    private IEnumerable<CategoryListItem> ApplyLocalFilters(
        IEnumerable<CategoryListItem> source)
    {
        // Inactive filtering runs first, so an inactive parent is still excluded even when a child
        // of it matches the search.
        IEnumerable<CategoryListItem> filtered = ShowInactive
            ? source
            : source.Where(category => category.IsActive);

        // With no search text the sequence is returned lazily, with no extra list built.
        if (string.IsNullOrWhiteSpace(FilterText))
        {
            return filtered;
        }

        // The text is trimmed, so surrounding spaces in the search box do not stop matches.
        var needle = FilterText.Trim();
        var filteredList = filtered.ToList();

        // For example, with a parent "Car" (id 1) and children "Fuel" (2) and "Insurance" (3),
        // searching "fu" matches only 2 and also adds 1, so rows 1 and 2 are kept and 3 is
        // dropped.
        var matchingIds = new HashSet<int>();
        foreach (var category in filteredList)
        {
            if (!MatchesSearch(category, needle))
            {
                continue;
            }

            matchingIds.Add(category.Id);

            // Adding the parent id only keeps that parent if it is itself in the list after the
            // inactive filter.
            if (category.ParentId is { } parentId)
            {
                matchingIds.Add(parentId);
            }
        }

        return filteredList.Where(category => matchingIds.Contains(category.Id));
    }

    /// <summary>
    /// Matches on the category name, its parent's name or its default account name, ignoring case;
    /// since ParentName is checked, searching for a parent's name matches all of its children too.
    /// </summary>
    private static bool MatchesSearch(CategoryListItem category, string needle)
        => category.Name.Contains(needle, StringComparison.OrdinalIgnoreCase)
           || (category.ParentName?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false)
           || (category.DefaultAccountName?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// Builds the count with Polish plural forms: 1 gives "kategoria", counts ending in 2 to 4
    /// except 12 to 14 give "kategorie", everything else gives "kategorii"; so 22 gives "22
    /// kategorie", 12 gives "12 kategorii" and 21 gives "21 kategorii".
    /// </summary>
    private static string FormatCategoryCount(int count)
        => count switch
        {
            1 => "1 kategoria",
            _ when count % 10 is >= 2 and <= 4 && count % 100 is not (12 or 13 or 14) => $"{count} kategorie",
            _ => $"{count} kategorii"
        };

    /// <summary>
    /// These are computed properties with no setters, so each rebuild must raise them explicitly
    /// for the empty-state bindings to update.
    /// </summary>
    private void NotifyListState()
    {
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(HasAnyCategories));
        OnPropertyChanged(nameof(HasActiveFilters));
        OnPropertyChanged(nameof(ShowEmptyClearFilters));
        OnPropertyChanged(nameof(ShowEmptyNew));
    }

    /// <summary>
    /// Rebuilds the default-account choices, with id 0 reserved for "no default account".
    /// </summary>
    private async Task LoadAccountOptionsAsync()
    {
        var accounts = await _accountService.ListAsync();
        AccountOptions.Clear();
        // Id 0 is the "no account" sentinel; SaveAsync turns any id of zero or below into a null
        // account on the draft.
        AccountOptions.Add(new CategoryLookupOption(0, "Bez konta domyślnego"));
        foreach (var account in accounts)
        {
            // When the account has a currency, it is trimmed and upper-cased and appended after
            // the name; otherwise the name is shown alone.
            var label = string.IsNullOrWhiteSpace(account.Currency)
                ? account.Name
                : $"{account.Name} · {account.Currency.Trim().ToUpperInvariant()}";
            AccountOptions.Add(new CategoryLookupOption(account.Id, label));
        }
    }

    /// <summary>
    /// Rebuilds the parent choices for the current editor kind: only top-level categories of the
    /// same kind, active ones, plus the optional includeParentId even if inactive, and never the
    /// category being edited.
    /// </summary>
    private void RefreshParentOptions(int? includeParentId = null)
    {
        ParentOptions.Clear();
        // Id 0 means "no parent"; it is always the first entry, so FirstOrDefault falls back to
        // it.
        ParentOptions.Add(new CategoryLookupOption(0, "Bez kategorii nadrzędnej"));

        // Requiring ParentId null keeps candidates to top-level categories, so the editor can only
        // place a category one level deep; excluding _editingId keeps a category from becoming its
        // own parent.
        var options = _parentCategories
            .Where(c => c.ParentId is null
                        && (c.IsActive || c.Id == includeParentId)
                        && string.Equals(c.Kind, Kind, StringComparison.OrdinalIgnoreCase)
                        && c.Id != _editingId)
            ;

        foreach (var c in options)
        {
            // An inactive parent can only be present through includeParentId, and it is marked
            // with "(nieaktywna)" (inactive).
            var label = c.IsActive ? c.Name : $"{c.Name} (nieaktywna)";
            ParentOptions.Add(new CategoryLookupOption(c.Id, label));
        }
    }

    /// <summary>
    /// Reloads, resets the editor fields to defaults for a new expense category, closes the
    /// template picker and opens the editor window.
    /// </summary>
    private async Task OpenCreateAsync()
    {
        await LoadAsync();
        // Cleared before Kind is set, so the parent refresh triggered by Kind does not exclude the
        // previously edited category.
        _editingId = null;
        EditorError = null;
        Name = string.Empty;
        // If Kind was already EXPENSE the setter does nothing, which is why the parent options are
        // refreshed explicitly on the next line.
        Kind = "EXPENSE";
        RefreshParentOptions();
        // Both selections fall back to the first entries, which are the "no parent" and "no
        // default account" sentinels.
        SelectedParent = ParentOptions.FirstOrDefault();
        SelectedDefaultAccount = AccountOptions.FirstOrDefault();
        IsActive = true;
        IsFixedMonthlyCost = false;
        CloseTemplates();
        ShowCategoryEditor();
    }

    /// <summary>
    /// Edits the category passed in or, failing that, the current selection; the list is reloaded
    /// first so the parent and account options are current.
    /// </summary>
    private async Task OpenEditAsync(object? parameter)
    {
        var category = parameter as CategoryListItem ?? SelectedItem;
        if (category is null)
        {
            Status = "Wybierz kategorię do edycji.";
            return;
        }

        SelectedItem = category;
        await LoadAsync();
        // After the reload the selection is pointed at the freshly loaded instance with the same
        // id, falling back to the old object if it is gone; the editor fields below are filled
        // from the object captured before the reload.
        SelectedItem = _allCategories.FirstOrDefault(c => c.Id == category.Id) ?? category;
        // Set before Kind so the parent refresh triggered by the Kind setter already excludes this
        // category from its own parent choices.
        _editingId = category.Id;
        EditorError = null;
        Name = category.Name;
        Kind = category.Kind;
        // Refreshed again with the current parent id so an inactive parent still appears and can
        // stay selected.
        RefreshParentOptions(category.ParentId);
        // A null parent id maps to 0, the "no parent" option; if the parent is not in the list,
        // the selection falls back to that same first option.
        SelectedParent = ParentOptions.FirstOrDefault(o => o.Id == (category.ParentId ?? 0))
            ?? ParentOptions.FirstOrDefault();
        // The default account follows the same pattern: a null id maps to the 0 sentinel, and a
        // missing account falls back to the first option.
        SelectedDefaultAccount = AccountOptions.FirstOrDefault(o => o.Id == (category.DefaultFinancialAccountId ?? 0))
            ?? AccountOptions.FirstOrDefault();
        IsActive = category.IsActive;
        IsFixedMonthlyCost = category.IsFixedMonthlyCost;
        CloseTemplates();
        ShowCategoryEditor();
    }

    /// <summary>
    /// Sends the editor fields as a CategoryDraft, with _editingId null for a new category, and
    /// sentinel ids of zero or below sent as null.
    /// </summary>
    private async Task SaveAsync()
    {
        EditorError = null;
        IsBusy = true;
        try
        {
            // Nothing is checked on the client; validation happens in the service, and its
            // exception message is shown in the editor.
            await _categoryService.SaveAsync(new CategoryDraft(
                _editingId,
                SelectedParent is null || SelectedParent.Id <= 0 ? null : SelectedParent.Id,
                SelectedDefaultAccount is null || SelectedDefaultAccount.Id <= 0 ? null : SelectedDefaultAccount.Id,
                Kind,
                Name,
                IsActive,
                IsFixedMonthlyCost));

            // The editor is closed before the reload, so the refreshed list shows the saved
            // category; if saving throws, the editor stays open with the error.
            CloseEditor();
            await LoadAsync();
        }
        catch (FinanceValidationException ex)
        {
            // Validation errors and other failures are both reported in EditorError, keeping the
            // form open for correction.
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
    /// Deletes the selected category after a confirmation dialog; cancelling the dialog or having
    /// no selection does nothing.
    /// </summary>
    private async Task DeleteAsync()
    {
        if (SelectedItem is null)
        {
            return;
        }

        // The prompt quotes the category name in Polish quotation marks and uses "Kategorie" as
        // the caption.
        if (!ConfirmDialog.Delete($"Usunąć kategorię „{SelectedItem.Name}”?", "Kategorie"))
        {
            return;
        }

        IsBusy = true;
        try
        {
            // Any open editor is closed after a successful delete and the list is reloaded; a
            // failure is reported in Status and the list is left as it was.
            await _categoryService.DeleteAsync(SelectedItem.Id);
            CloseEditor();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Status = $"Błąd usuwania: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Asks the service to fill in default categories; Seeded reports whether anything was added,
    /// and the list is reloaded either way.
    /// </summary>
    private async Task SeedAsync()
    {
        IsBusy = true;
        try
        {
            var result = await _categoryService.SeedDefaultsAsync();
            // The message distinguishes a completed seed from one skipped because categories
            // already exist.
            Status = result.Seeded
                ? "Wypełniono kategorie domyślnymi szablonami."
                : "Kategorie już istnieją — pominięto seed.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Status = $"Błąd seed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Loads all templates into fresh, unselected rows, resets the picker's search and kind
    /// filters, closes the category editor and opens the picker window.
    /// </summary>
    private async Task OpenTemplatesAsync()
    {
        IsBusy = true;
        try
        {
            // Rows are rebuilt on each opening, so ticks from an earlier session are dropped.
            var templates = await _categoryService.ListTemplatesAsync();
            Templates.Clear();
            foreach (var template in templates)
            {
                // Each row receives OnTemplateSelectionChanged so that ticking a row updates the
                // selected count and toggle label.
                Templates.Add(new TemplatePickRow(template, OnTemplateSelectionChanged)
                {
                    IsSelected = false
                });
            }

            // Each of these setters refreshes the filter when its value changes; the explicit
            // refresh below covers the case where both were already empty.
            TemplateSearchText = string.Empty;
            TemplateKindFilter = string.Empty;
            // The count is recalculated for the new rows before the window opens so the Apply
            // label and button start in the right state.
            RecalculateSelectedTemplateCount();
            RefreshTemplateFilter();
            CloseEditor();
            ShowTemplatePicker();
            Status = templates.Count == 0 ? "Brak szablonów w bazie." : $"Szablonów: {templates.Count}";
        }
        catch (Exception ex)
        {
            Status = $"Błąd szablonów: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Sends the ids of ticked, selectable templates to the service, then closes the picker,
    /// reloads and reports how many were added and skipped.
    /// </summary>
    private async Task ApplyTemplatesAsync()
    {
        // Rows that cannot be selected are left out even if ticked.
        var selected = Templates.Where(t => t.IsSelected && t.CanSelect).Select(t => t.Source.Id).ToList();
        if (selected.Count == 0)
        {
            Status = "Nie wybrano żadnego szablonu.";
            return;
        }

        IsBusy = true;
        try
        {
            // The service returns Added and Skipped counts, reported below.
            var result = await _categoryService.AddFromTemplatesAsync(selected);
            CloseTemplates();
            await LoadAsync();
            // Set after LoadAsync so this message stays in place instead of the reload's own
            // status.
            Status = $"Dodano {result.Added}, pominięto {result.Skipped}.";
        }
        catch (Exception ex)
        {
            Status = $"Błąd dodawania szablonów: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Works on visible selectable rows only: if any is unticked, all of them are ticked; otherwise
    /// all are unticked. For example, 3 visible rows with 2 ticked all become ticked, and pressing
    /// again clears all 3.
    /// </summary>
    private void ToggleVisibleTemplates()
    {
        var visible = GetVisibleSelectableTemplates().ToList();
        if (visible.Count == 0)
        {
            return;
        }

        // Each assignment below runs the row's selection callback, so the count and label are
        // updated row by row.
        var selectAll = visible.Any(static row => !row.IsSelected);
        foreach (var row in visible)
        {
            row.IsSelected = selectAll;
        }
    }

    /// <summary>
    /// Yields only the rows that pass the current filter, in the view's sort order, skipping rows
    /// that cannot be selected.
    /// </summary>
    private IEnumerable<TemplatePickRow> GetVisibleSelectableTemplates()
    {
        foreach (var item in FilteredTemplates)
        {
            if (item is TemplatePickRow row && row.CanSelect)
            {
                yield return row;
            }
        }
    }

    /// <summary>
    /// Filter for the template view: the kind code must match when a kind filter is set, and the
    /// trimmed search text must appear in the name, group, secondary text or localized kind label,
    /// ignoring case.
    /// </summary>
    private bool FilterTemplate(object obj)
    {
        if (obj is not TemplatePickRow row)
        {
            return false;
        }

        // The kind filter compares the raw kind code on the source, not the displayed label.
        if (!string.IsNullOrWhiteSpace(TemplateKindFilter) &&
            !string.Equals(row.Source.Kind, TemplateKindFilter, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // No search text means every row that passed the kind check is shown.
        if (string.IsNullOrWhiteSpace(TemplateSearchText))
        {
            return true;
        }

        // Since GroupLabel is searched, searching for a parent name shows every template in that
        // group.
        var needle = TemplateSearchText.Trim();
        return row.Name.Contains(needle, StringComparison.OrdinalIgnoreCase)
               || row.GroupLabel.Contains(needle, StringComparison.OrdinalIgnoreCase)
               || row.SecondaryText.Contains(needle, StringComparison.OrdinalIgnoreCase)
               || row.KindLabel.Contains(needle, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Re-runs the view filter and re-raises the values computed from the view, which do not update
    /// on their own.
    /// </summary>
    private void RefreshTemplateFilter()
    {
        // Refresh re-evaluates FilterTemplate for every row, which is needed whenever the search
        // or kind filter changes.
        FilteredTemplates.Refresh();
        OnPropertyChanged(nameof(VisibleTemplateCount));
        OnPropertyChanged(nameof(ToggleVisibleTemplatesLabel));
    }

    /// <summary>
    /// Called by a row after its IsSelected value changes, keeping the count and toggle label
    /// current.
    /// </summary>
    private void OnTemplateSelectionChanged()
    {
        RecalculateSelectedTemplateCount();
        OnPropertyChanged(nameof(ToggleVisibleTemplatesLabel));
    }

    /// <summary>
    /// Only rows that are both ticked and selectable are counted, matching what ApplyTemplatesAsync
    /// will send.
    /// </summary>
    private void RecalculateSelectedTemplateCount()
        => SelectedTemplateCount = Templates.Count(static row => row.IsSelected && row.CanSelect);

    /// <summary>
    /// Opens the category editor window through its session, registering an onClosed callback that
    /// resets the editor state and re-evaluates commands.
    /// </summary>
    private void ShowCategoryEditor()
    {
        // Set before the window is shown so Save is available once NotifyCommands runs at the end.
        IsEditorOpen = true;
        NotifyEditorChrome();
        // Passes the view model, a factory for the view, the title, the close callback, a 600 by
        // 580 size, two flags and the key "categories.editor".
        _editorSession.Show(
            this,
            () => new CategoryEditorView(),
            EditorTitle,
            onClosed: () =>
            {
                // The same reset that CloseEditor does itself when no window session is open.
                IsEditorOpen = false;
                EditorError = null;
                FocusField = null;
                NotifyCommands();
            },
            width: 600,
            height: 580,
            true,
            false,
            "categories.editor");
        // Called again after Show so the title also updates when the session was already open, for
        // example when switching from create to edit.
        _editorSession.SetTitle(EditorTitle);
        // Setting FocusField to "Name" asks the view to focus the name field on each opening.
        RequestFocus("Name");
        NotifyCommands();
    }

    /// <summary>
    /// Opens the template picker window through its own session in the same way as the editor, with
    /// a 620 by 720 size and the key "categories.templates".
    /// </summary>
    private void ShowTemplatePicker()
    {
        IsTemplatePickerOpen = true;
        NotifyTemplateChrome();
        // The onClosed callback clears the picker flag so Apply is disabled after the window goes
        // away.
        _templateSession.Show(
            this,
            () => new CategoryTemplatesEditorView(),
            "Szablony kategorii",
            onClosed: () =>
            {
                IsTemplatePickerOpen = false;
                NotifyCommands();
            },
            width: 620,
            height: 720,
            true,
            false,
            "categories.templates");
        _templateSession.SetTitle("Szablony kategorii");
        NotifyCommands();
    }

    /// <summary>
    /// Closes the editor window when its session is open; otherwise it resets the editor flags
    /// itself, the same way the onClosed callback does.
    /// </summary>
    private void CloseEditor()
    {
        if (_editorSession.IsOpen)
        {
            _editorSession.Close();
            return;
        }

        // The fallback path, when no window is open, still keeps the flags consistent.
        IsEditorOpen = false;
        EditorError = null;
        FocusField = null;
        NotifyCommands();
    }

    /// <summary>
    /// Same pattern as CloseEditor for the template picker: close through the session when it is
    /// open, otherwise clear the flag directly.
    /// </summary>
    private void CloseTemplates()
    {
        if (_templateSession.IsOpen)
        {
            _templateSession.Close();
            return;
        }

        // The IsTemplatePickerOpen setter already notifies commands on a change; the extra call
        // covers the case where the value was already false.
        IsTemplatePickerOpen = false;
        NotifyCommands();
    }

    /// <summary>
    /// These computed editor properties depend on _editingId and Kind, so they are raised together
    /// whenever the editor opens.
    /// </summary>
    private void NotifyEditorChrome()
    {
        OnPropertyChanged(nameof(IsEditingExistingCategory));
        OnPropertyChanged(nameof(EditorTitle));
        OnPropertyChanged(nameof(PrimaryActionLabel));
        OnPropertyChanged(nameof(KindLabel));
        OnPropertyChanged(nameof(ShowKindBadge));
        OnPropertyChanged(nameof(ShowFixedMonthlyCost));
    }

    /// <summary>
    /// These template properties are computed from the selection count and the view, so they are
    /// raised together when either changes.
    /// </summary>
    private void NotifyTemplateChrome()
    {
        OnPropertyChanged(nameof(HasSelectedTemplates));
        OnPropertyChanged(nameof(TemplatePrimaryActionLabel));
        OnPropertyChanged(nameof(TemplateSelectionSummary));
        OnPropertyChanged(nameof(VisibleTemplateCount));
        OnPropertyChanged(nameof(ToggleVisibleTemplatesLabel));
    }

    /// <summary>
    /// Re-evaluates CanExecute for every command that has a condition; the plain relay commands for
    /// cancel, clear and toggle have none and are not listed.
    /// </summary>
    private void NotifyCommands()
    {
        RefreshCommand.NotifyCanExecuteChanged();
        NewCommand.NotifyCanExecuteChanged();
        EditCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        SeedCommand.NotifyCanExecuteChanged();
        OpenTemplatesCommand.NotifyCanExecuteChanged();
        ApplyTemplatesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Sets FocusField, or re-raises its change event when the value is already the same, so the
    /// view can move focus again on a repeated request.
    /// </summary>
    private void RequestFocus(string field)
    {
        // Without this branch SetProperty would ignore an identical value and reopening the editor
        // would not refocus the field.
        if (FocusField == field)
        {
            OnPropertyChanged(nameof(FocusField));
        }
        else
        {
            FocusField = field;
        }
    }

    /// <summary>
    /// An id and label pair used for parent and account choices, where id 0 stands for "none".
    /// </summary>
    public sealed record CategoryLookupOption(int Id, string Name);

    /// <summary>
    /// A display row for one category: Source keeps the original item for commands, and the
    /// remaining fields are precomputed text, flags and tone names built by CreateRow.
    /// </summary>
    public sealed record CategoryRow(
        CategoryListItem Source,
        string DisplayName,
        string Name,
        string Kind,
        string Parent,
        string DefaultAccount,
        string ActiveLabel,
        string InactiveLabel,
        string FixedLabel,
        string SortOrder,
        bool IsChild,
        bool HasChildren,
        bool IsExpanded,
        bool ShowActiveBadge,
        bool ShowInactiveBadge,
        bool ShowFixedBadge,
        bool HasDefaultAccount,
        string ActiveTone,
        string FixedTone,
        string ExpandAutomationName);

    /// <summary>
    /// A selectable template row that keeps its own tick state and calls back into the view model
    /// when that state changes.
    /// </summary>
    public sealed class TemplatePickRow : ObservableObject
    {
        /// <summary>
        /// Optional callback run after IsSelected actually changes; rows created without one just
        /// change silently.
        /// </summary>
        private readonly Action? _selectionChanged;
        private bool _isSelected;

        /// <summary>
        /// Precomputes every display field from the template once, since the template data does not
        /// change while the picker is open.
        /// </summary>
        public TemplatePickRow(CategoryTemplateItem source, Action? selectionChanged = null)
        {
            Source = source;
            _selectionChanged = selectionChanged;
            Name = source.Name;
            KindLabel = FinanceLabels.CategoryKind(source.Kind);
            ParentName = source.ParentName;
            // Children are grouped under their parent's name, falling back to their own name if it
            // is missing, and top-level templates are grouped under their own name, so each parent
            // heads a group shared with its children.
            GroupLabel = source.ParentId is not null ? source.ParentName ?? source.Name : source.Name;
            // "Kategoria główna" (main category) is used for top-level templates and for children
            // without a parent name.
            var parentPath = source.ParentId is null ? "Kategoria główna" : source.ParentName ?? "Kategoria główna";
            SecondaryText = $"{KindLabel} · {parentPath}";
            // Templates the service marks with LikelyAdded become non-selectable rows.
            IsAlreadyAdded = source.LikelyAdded;
        }

        public CategoryTemplateItem Source { get; }
        public string Name { get; }
        public string KindLabel { get; }
        public string? ParentName { get; }
        public string GroupLabel { get; }
        public string SecondaryText { get; }
        public bool IsAlreadyAdded { get; }
        /// <summary>
        /// A row already added can never be ticked, and all selection logic checks this.
        /// </summary>
        public bool CanSelect => !IsAlreadyAdded;

        /// <summary>
        /// Refuses ticks on non-selectable rows; in that case the value can only be forced back to
        /// false, and the callback runs only if it was true before.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (!CanSelect)
                {
                    // SetProperty returns true only when the value actually changes, so the
                    // callback fires only on a real change from true to false.
                    if (_isSelected && SetProperty(ref _isSelected, false))
                    {
                        _selectionChanged?.Invoke();
                    }

                    return;
                }

                // For selectable rows a change raises the callback, and assigning the same value
                // again does nothing.
                if (SetProperty(ref _isSelected, value))
                {
                    _selectionChanged?.Invoke();
                }
            }
        }
    }
}
