/*
 * Backs the projects screen: it loads a project overview from IProjectService into a full row
 * list, filters that list into the bound Items collection, and fills the summary KPI texts.
 * Opening the editor reloads form options and, for an existing project, its details, plan items,
 * linked transactions and completed tasks. It then shows a separate editor window through an
 * EditorWindowSession. Saving or deleting a project or a plan item calls the service, refreshes
 * the editor details and then reloads the whole overview. IsBusy and IsEditorOpen gate the
 * commands, and their setters re-evaluate every command's CanExecute through NotifyCommands.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Planner;
using NorlaVia.Application.Projects;
using NorlaVia.Desktop.Ui;
using NorlaVia.Desktop.Views;

namespace NorlaVia.Desktop.ViewModels;

public sealed partial class ProjectsViewModel : ObservableObject
{
    /// <summary>
    /// Sentinel entry at the top of FilterStatusOptions; when FilterStatus equals it, ApplyFilters
    /// skips the status filter.
    /// </summary>
    private const string AllStatusesLabel = "Wszystkie statusy";
    /// <summary>
    /// pl-PL culture for all user-facing numbers and money; Inv is used for the text that the form
    /// fields parse and write.
    /// </summary>
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly IProjectService _projectService;
    /// <summary>
    /// Every row from the last LoadAsync, unfiltered; Items holds only the subset that passes the
    /// current search and status filter.
    /// </summary>
    private readonly List<ProjectRowVm> _allItems = new();

    private bool _isBusy;
    private bool _isEditorOpen;
    private bool _isNewProject;
    private bool _isPlanItemEditorOpen;
    private string _status = string.Empty;
    private string? _editorError;
    private string? _itemError;
    private string? _focusField;
    private string _subtitle = "Budżety projektów, postęp pozycji i wydatki powiązane.";
    private string _countKpi = "—";
    private string _activeKpi = "—";
    private string _plannedKpi = "—";
    private string _spentKpi = "—";
    private string _spentTone = "neutral";
    private string _budgetUsageKpi = "—";
    private string _activeProjectsHint = string.Empty;
    private string _plannedHint = "Zaplanowane koszty projektów";
    private string _listHeader = "Projekty";
    private string _countText = "0 projektów";
    private string _searchText = string.Empty;
    private string _filterStatus = AllStatusesLabel;
    private ProjectRowVm? _selectedItem;
    private ProjectItemRowVm? _selectedPlanItem;
    /// <summary>
    /// Id of the project open in the editor, null while a new project is still unsaved;
    /// CanManageProjectPlan and SaveItemAsync depend on it being set.
    /// </summary>
    private long? _editingId;
    private string _name = string.Empty;
    private string _description = string.Empty;
    private string _currency = "PLN";
    private string _statusValue = "DRAFT";
    private string _budgetTotalText = string.Empty;
    private string _dateStartText = string.Empty;
    private string _dateEndText = string.Empty;
    private ProjectTemplateOption? _selectedTemplate;
    private string _plannedSpentText = string.Empty;
    /// <summary>
    /// Id of the plan item being edited, null when the item form is adding a new one; this decides
    /// PlanItemPrimaryActionLabel and the id sent in ProjectItemDraft.
    /// </summary>
    private long? _editingItemId;
    private string _itemName = string.Empty;
    private string _itemType = "EXPENSE";
    private string _itemAmountText = string.Empty;
    private string _itemDateText = string.Empty;
    private ProjectCategoryOption? _selectedCategory;
    private string _itemNote = string.Empty;
    private string _itemSortOrderText = "0";
    private bool _itemCompleted;

    /// <summary>
    /// Owns the separate editor window; ShowEditorWindow opens it, and CloseEditor closes it when
    /// IsOpen.
    /// </summary>
    private readonly NorlaVia.Desktop.Ui.EditorWindowSession _editorSession = new();
    public ObservableCollection<ProjectRowVm> Items { get; } = new();
    public ObservableCollection<string> FilterStatusOptions { get; } = new();
    public ObservableCollection<UiCodeOption> StatusOptions { get; } = new();
    public ObservableCollection<string> CurrencyOptions { get; } = new();
    public ObservableCollection<UiCodeOption> ItemTypeOptions { get; } = new();
    public ObservableCollection<ProjectTemplateOption> TemplateOptions { get; } = new();
    public ObservableCollection<ProjectCategoryOption> CategoryOptions { get; } = new();
    public ObservableCollection<ProjectItemRowVm> PlanItems { get; } = new();
    public ObservableCollection<LinkedProjectTxnVm> LinkedTransactions { get; } = new();

    public ObservableCollection<CompletedTaskRowVm> CompletedTasks { get; } = new();

    /// <summary>
    /// Optional navigation callback set by the host; OpenCompletedTaskAsync does nothing while it
    /// is null.
    /// </summary>
    public Func<long, Task>? NavigateToPlannerTaskAsync { get; set; }

    public ProjectsViewModel(IProjectService projectService)
    {
        _projectService = projectService;
        // Each predicate reads state such as IsBusy, IsEditorOpen or the selections, so
        // NotifyCommands must run whenever that state changes or buttons keep a stale enabled
        // state.
        LoadCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        NewCommand = new AsyncRelayCommand(OpenNewAsync, () => !IsBusy);
        EditCommand = new AsyncRelayCommand(OpenEditAsync, () => !IsBusy && SelectedItem is not null);
        DeleteCommand = new AsyncRelayCommand(DeleteAsync, () => !IsBusy && SelectedItem is not null);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => !IsBusy && IsEditorOpen);
        CancelCommand = new RelayCommand(CloseEditor, () => IsEditorOpen && !IsBusy);
        // Adding or saving a plan item needs a saved project (CanManageProjectPlan) and an open
        // item form, on top of the open editor and a non-busy view.
        SaveItemCommand = new AsyncRelayCommand(
            SaveItemAsync,
            () => !IsBusy && IsEditorOpen && CanManageProjectPlan && IsPlanItemEditorOpen);
        NewItemCommand = new RelayCommand(BeginNewItem, () => !IsBusy && IsEditorOpen && CanManageProjectPlan);
        EditItemCommand = new RelayCommand(BeginEditItem, () => !IsBusy && SelectedPlanItem is not null);
        DeleteItemCommand = new AsyncRelayCommand(DeleteItemAsync, () => !IsBusy && SelectedPlanItem is not null);
        CancelItemEditCommand = new RelayCommand(CancelItemEdit, () => IsPlanItemEditorOpen && !IsBusy);
        // These two commands have no CanExecute predicate, so NotifyCommands does not touch them.
        ClearFiltersCommand = new RelayCommand(ClearFilters);
        OpenCompletedTaskCommand = new AsyncRelayCommand<CompletedTaskRowVm?>(OpenCompletedTaskAsync);
        // Seeds the "all statuses" entry so the filter combo has a valid value before the first
        // LoadAsync replaces the list.
        FilterStatusOptions.Add(AllStatusesLabel);
    }

    public IAsyncRelayCommand LoadCommand { get; }
    public IAsyncRelayCommand NewCommand { get; }
    public IAsyncRelayCommand EditCommand { get; }
    public IAsyncRelayCommand DeleteCommand { get; }
    public IAsyncRelayCommand SaveCommand { get; }
    public IRelayCommand CancelCommand { get; }
    public IAsyncRelayCommand SaveItemCommand { get; }
    public IRelayCommand NewItemCommand { get; }
    public IRelayCommand EditItemCommand { get; }
    public IAsyncRelayCommand DeleteItemCommand { get; }
    public IRelayCommand CancelItemEditCommand { get; }
    public IRelayCommand ClearFiltersCommand { get; }
    public IAsyncRelayCommand<CompletedTaskRowVm?> OpenCompletedTaskCommand { get; }

    public string Status
    {
        get => _status;
        private set
        {
            // ShowStatusError is derived from Status, so its change is raised here only when the
            // text really changed.
            if (SetProperty(ref _status, value))
                OnPropertyChanged(nameof(ShowStatusError));
        }
    }

    /// <summary>
    /// Error detection is text-based: any status starting with "Błąd", which every catch block here
    /// prepends, or containing the deletion-refusal phrase counts as an error.
    /// </summary>
    public bool ShowStatusError =>
        Status.StartsWith("Błąd", StringComparison.OrdinalIgnoreCase)
        || Status.Contains("nie może być usunięty", StringComparison.OrdinalIgnoreCase);

    public string Subtitle
    {
        get => _subtitle;
        private set => SetProperty(ref _subtitle, value);
    }

    public string CountKpi
    {
        get => _countKpi;
        private set => SetProperty(ref _countKpi, value);
    }

    public string ActiveKpi
    {
        get => _activeKpi;
        private set => SetProperty(ref _activeKpi, value);
    }

    public string PlannedKpi
    {
        get => _plannedKpi;
        private set => SetProperty(ref _plannedKpi, value);
    }

    public string SpentKpi
    {
        get => _spentKpi;
        private set => SetProperty(ref _spentKpi, value);
    }

    public string SpentTone
    {
        get => _spentTone;
        private set => SetProperty(ref _spentTone, value);
    }

    public string BudgetUsageKpi
    {
        get => _budgetUsageKpi;
        private set => SetProperty(ref _budgetUsageKpi, value);
    }

    /// <summary>
    /// Combines the two KPIs once both are real values, e.g. ActiveKpi "3" and CountKpi "5" give "3
    /// z 5"; before the first load both are "—", so the placeholder is shown as is.
    /// </summary>
    public string ActiveProjectsDisplayText =>
        CountKpi is not ("—" or "") && ActiveKpi is not ("—" or "")
            ? $"{ActiveKpi} z {CountKpi}"
            : ActiveKpi;

    public string ActiveProjectsHint
    {
        get => _activeProjectsHint;
        private set => SetProperty(ref _activeProjectsHint, value);
    }

    public string PlannedHint
    {
        get => _plannedHint;
        private set => SetProperty(ref _plannedHint, value);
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

    public bool HasItems => Items.Count > 0;

    public bool HasAnyProjects => _allItems.Count > 0;

    /// <summary>
    /// The empty state tells two cases apart: no projects at all offers adding one, while projects
    /// hidden by filters offer clearing the filters.
    /// </summary>
    public bool ShowEmptyAddProject => !HasItems && !HasAnyProjects;

    public bool ShowEmptyClearFilters => !HasItems && HasAnyProjects;

    public bool HasSelection => SelectedItem is not null;

    public string SearchText
    {
        get => _searchText;
        // Every edit to the search box re-runs ApplyFilters at once; ClearFilters writes the
        // backing field directly to avoid filtering twice.
        set
        {
            if (SetProperty(ref _searchText, value))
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

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Busy state feeds almost every CanExecute predicate, so each change re-evaluates the
            // commands.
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

    public bool IsNewProject
    {
        get => _isNewProject;
        private set
        {
            // Title, description, button labels and tab visibility all derive from IsNewProject,
            // so a change refreshes them together.
            if (SetProperty(ref _isNewProject, value))
                NotifyEditorChrome();
        }
    }

    public bool IsPlanItemEditorOpen
    {
        get => _isPlanItemEditorOpen;
        private set
        {
            // Both the item button label and SaveItemCommand/CancelItemEditCommand depend on this
            // flag.
            if (SetProperty(ref _isPlanItemEditorOpen, value))
            {
                OnPropertyChanged(nameof(PlanItemPrimaryActionLabel));
                NotifyCommands();
            }
        }
    }

    public string EditorTitle => IsNewProject ? "Dodaj projekt" : "Edytuj projekt";

    public string EditorDescription =>
        IsNewProject
            ? "Określ najważniejsze informacje, budżet i ramy czasowe projektu."
            : "Aktualizuj dane, plan i wydatki powiązane z projektem.";

    public string PrimaryActionLabel => IsNewProject ? "Dodaj projekt" : "Zapisz zmiany";

    public string SecondaryActionLabel => IsNewProject ? "Anuluj" : "Zamknij";

    public string ProjectStatusLabel => ProjectLabels.ProjectStatus(StatusValue);

    public string ProjectStatusTone => ProjectLabels.ProjectStatusTone(StatusValue);

    /// <summary>
    /// Plan items can only be managed once the project has an id, which after a new project is set
    /// by SaveAsync.
    /// </summary>
    public bool CanManageProjectPlan => _editingId.HasValue;

    public bool ShowProjectPlanLockedHint => !CanManageProjectPlan;

    public bool ShowProjectTabs => !IsNewProject;

    public string PlanItemPrimaryActionLabel => _editingItemId is null ? "Dodaj pozycję" : "Zapisz zmiany";

    public string PlanProgressText => PlannedSpentText;

    public bool HasLinkedTransactions => LinkedTransactions.Count > 0;

    public bool HasCompletedTasks => CompletedTasks.Count > 0;

    public string? EditorError
    {
        get => _editorError;
        private set => SetProperty(ref _editorError, value);
    }

    public string? ItemError
    {
        get => _itemError;
        private set => SetProperty(ref _itemError, value);
    }

    public string? FocusField
    {
        get => _focusField;
        private set => SetProperty(ref _focusField, value);
    }

    public ProjectRowVm? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (SetProperty(ref _selectedItem, value))
            {
                // Edit and Delete are enabled only with a selection, so the commands are
                // re-evaluated whenever it changes.
                NotifyCommands();
                OnPropertyChanged(nameof(HasSelection));
            }
        }
    }

    public ProjectItemRowVm? SelectedPlanItem
    {
        get => _selectedPlanItem;
        set
        {
            if (SetProperty(ref _selectedPlanItem, value))
                NotifyCommands();
        }
    }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    public string Currency
    {
        get => _currency;
        set => SetProperty(ref _currency, value);
    }

    public string StatusValue
    {
        get => _statusValue;
        set
        {
            // The status badge text and tone come from ProjectLabels using this code, so both are
            // raised along with it.
            if (SetProperty(ref _statusValue, value))
            {
                OnPropertyChanged(nameof(ProjectStatusLabel));
                OnPropertyChanged(nameof(ProjectStatusTone));
            }
        }
    }

    public string BudgetTotalText
    {
        get => _budgetTotalText;
        set => SetProperty(ref _budgetTotalText, value);
    }

    public string DateStartText
    {
        get => _dateStartText;
        // The text form is the source of truth; DateStartValue is derived from it, so a change
        // here also raises the DateTime view.
        private set
        {
            if (SetProperty(ref _dateStartText, value))
                OnPropertyChanged(nameof(DateStartValue));
        }
    }

    public DateTime? DateStartValue
    {
        // Text that is not exactly yyyy-MM-dd reads back as null here instead of throwing; only
        // ParseDate in SaveAsync reports bad dates.
        get => ToDateTime(TryParseDateOnly(_dateStartText));
        set
        {
            // A picked date is stored as yyyy-MM-dd text under the DateStartText name, so text and
            // value stay one field and both notifications fire.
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
            // Same text-backed pattern as the start date: DateEndValue is recomputed from this
            // text.
            if (SetProperty(ref _dateEndText, value))
                OnPropertyChanged(nameof(DateEndValue));
        }
    }

    public DateTime? DateEndValue
    {
        // Unparsable end-date text also reads back as null rather than raising an error.
        get => ToDateTime(TryParseDateOnly(_dateEndText));
        set
        {
            // The end date from the picker is stored as yyyy-MM-dd text under DateEndText, the
            // only place it is kept.
            var text = ToDateText(value);
            if (SetProperty(ref _dateEndText, text, nameof(DateEndText)))
                OnPropertyChanged(nameof(DateEndValue));
        }
    }

    public ProjectTemplateOption? SelectedTemplate
    {
        get => _selectedTemplate;
        set => SetProperty(ref _selectedTemplate, value);
    }

    public string PlannedSpentText
    {
        get => _plannedSpentText;
        private set
        {
            // PlanProgressText only mirrors this value, so it is raised whenever the summary text
            // changes.
            if (SetProperty(ref _plannedSpentText, value))
                OnPropertyChanged(nameof(PlanProgressText));
        }
    }

    public string ItemName
    {
        get => _itemName;
        set => SetProperty(ref _itemName, value);
    }

    public string ItemType
    {
        get => _itemType;
        set => SetProperty(ref _itemType, value);
    }

    public string ItemAmountText
    {
        get => _itemAmountText;
        set => SetProperty(ref _itemAmountText, value);
    }

    public string ItemDateText
    {
        get => _itemDateText;
        private set
        {
            // The item date follows the same text-backed pattern; ItemDateValue is derived from
            // this string.
            if (SetProperty(ref _itemDateText, value))
                OnPropertyChanged(nameof(ItemDateValue));
        }
    }

    public DateTime? ItemDateValue
    {
        // ItemDateValue parses the backing text on each read; empty or malformed text gives null.
        get => ToDateTime(TryParseDateOnly(_itemDateText));
        set
        {
            // Converting through ToDateText drops the time part, so the stored value is always a
            // plain yyyy-MM-dd string.
            var text = ToDateText(value);
            if (SetProperty(ref _itemDateText, text, nameof(ItemDateText)))
                OnPropertyChanged(nameof(ItemDateValue));
        }
    }

    public ProjectCategoryOption? SelectedCategory
    {
        get => _selectedCategory;
        set => SetProperty(ref _selectedCategory, value);
    }

    public string ItemNote
    {
        get => _itemNote;
        set => SetProperty(ref _itemNote, value);
    }

    public string ItemSortOrderText
    {
        get => _itemSortOrderText;
        set => SetProperty(ref _itemSortOrderText, value);
    }

    public bool ItemCompleted
    {
        get => _itemCompleted;
        set => SetProperty(ref _itemCompleted, value);
    }

    public async Task LoadAsync()
    {
        // IsBusy is reset in finally, so a failed load still re-enables the commands.
        IsBusy = true;
        try
        {
            var overview = await _projectService.GetOverviewAsync();
            // The full list is rebuilt from scratch on every load; rows are not merged with
            // earlier ones.
            _allItems.Clear();
            foreach (var item in overview.Items)
                _allItems.Add(new ProjectRowVm(item));

            // Status filter options come from the distinct status texts of the loaded rows,
            // compared case-insensitively and sorted, after the sentinel entry.
            FilterStatusOptions.Clear();
            FilterStatusOptions.Add(AllStatusesLabel);
            foreach (var status in _allItems.Select(i => i.StatusText).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x))
                FilterStatusOptions.Add(status);
            // When the current filter status no longer exists, the backing field is reset directly
            // and only the change is raised, so the setter does not run ApplyFilters here; it runs
            // once below.
            if (!FilterStatusOptions.Contains(FilterStatus))
            {
                _filterStatus = AllStatusesLabel;
                OnPropertyChanged(nameof(FilterStatus));
            }

            var summary = overview.Summary;
            CountKpi = summary.Count.ToString(Pl);
            ActiveKpi = summary.ActiveCount.ToString(Pl);
            PlannedKpi = Money(summary.TotalPlanned, summary.Currency);
            SpentKpi = Money(summary.TotalSpent, summary.Currency);
            // A project set with no planned total but some spending is shown as a warning; zero
            // and zero stays neutral; otherwise UiTone decides from the planned and spent totals.
            SpentTone = summary.TotalPlanned <= 0
                ? (summary.TotalSpent > 0 ? "warning" : "neutral")
                : UiTone.FromBudgetProgress(true, summary.TotalPlanned, summary.TotalSpent);
            // Usage is spent over planned as a percentage, e.g. 500 spent of 2000 planned gives
            // 25, shown as "25,0%" in pl-PL; with no positive plan it stays "—" to avoid dividing
            // by zero.
            BudgetUsageKpi = summary.TotalPlanned <= 0
                ? "—"
                : (summary.TotalSpent / summary.TotalPlanned * 100m).ToString("N1", Pl) + "%";
            // e.g. 5 projects with 3 active give "3 aktywnych z 5"; equal counts give the
            // all-active text, and zero projects the empty text.
            ActiveProjectsHint = summary.Count == 0
                ? "Brak projektów"
                : summary.ActiveCount == summary.Count
                    ? "Wszystkie projekty są aktywne"
                    : $"{summary.ActiveCount} aktywnych z {summary.Count}";
            PlannedHint = "Zaplanowane koszty projektów";
            // ActiveProjectsDisplayText is computed from CountKpi and ActiveKpi and has no setter,
            // so its change is raised by hand after both are set.
            OnPropertyChanged(nameof(ActiveProjectsDisplayText));

            // Filtering runs after _allItems and the filter options are final so Items, the counts
            // and the empty-state flags match the new data.
            ApplyFilters();
            Status = _allItems.Count == 0 ? "Brak projektów." : $"Załadowano {_allItems.Count} projektów.";
        }
        catch (Exception ex)
        {
            // The "Błąd: " prefix is what makes ShowStatusError true.
            Status = "Błąd: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ClearFilters()
    {
        // Backing fields are written directly so the two property setters do not each trigger
        // ApplyFilters; one explicit call follows.
        _searchText = string.Empty;
        _filterStatus = AllStatusesLabel;
        OnPropertyChanged(nameof(SearchText));
        OnPropertyChanged(nameof(FilterStatus));
        ApplyFilters();
    }

    private void ApplyFilters()
    {
        // Both filters narrow the same lazy sequence; it is materialized once before Items is
        // rebuilt.
        IEnumerable<ProjectRowVm> filtered = _allItems;
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var needle = SearchText.Trim();
            // The trimmed search text matches a row when it occurs, ignoring case, in the display
            // name, the status text or the dates text.
            filtered = filtered.Where(item =>
                item.DisplayName.Contains(needle, StringComparison.OrdinalIgnoreCase)
                || item.StatusText.Contains(needle, StringComparison.OrdinalIgnoreCase)
                || item.DatesText.Contains(needle, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(FilterStatus) && FilterStatus != AllStatusesLabel)
        {
            filtered = filtered.Where(item => string.Equals(item.StatusText, FilterStatus, StringComparison.OrdinalIgnoreCase));
        }

        var list = filtered.ToList();
        // The selected project's id is taken before Items is cleared so the selection can be found
        // again among the new row objects.
        var selectedId = SelectedItem?.Source.Id;
        Items.Clear();
        foreach (var row in list)
            Items.Add(row);

        ListHeader = "Projekty";
        // An unfiltered list shows a count with the Polish plural, e.g. "3 projekty"; a filtered
        // one shows "shown z total", e.g. "2 z 7".
        CountText = list.Count == _allItems.Count
            ? $"{list.Count} {ProjectsLabel(list.Count)}"
            : $"{list.Count} z {_allItems.Count}";
        // These flags read Items and _allItems, which have no change notification of their own for
        // them, so they are raised by hand after each rebuild.
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(HasAnyProjects));
        OnPropertyChanged(nameof(ShowEmptyAddProject));
        OnPropertyChanged(nameof(ShowEmptyClearFilters));

        // Selection is restored by id onto the new row object; if that project was filtered out or
        // removed, the selection is cleared so Edit and Delete disable.
        if (selectedId is not null)
        {
            var restored = Items.FirstOrDefault(i => i.Source.Id == selectedId);
            if (restored is not null)
            {
                SelectedItem = restored;
                return;
            }
        }

        if (SelectedItem is not null)
            SelectedItem = null;
    }

    /// <summary>
    /// Polish noun form for the count: 1 gives "projekt", 2 to 4 give "projekty", and everything
    /// else, 0 included, gives "projektów".
    /// </summary>
    private static string ProjectsLabel(int count) => count switch
    {
        1 => "projekt",
        >= 2 and <= 4 => "projekty",
        _ => "projektów"
    };

    private Task OpenNewAsync() => OpenEditorAsync(null);

    private Task OpenEditAsync() => SelectedItem is null
        ? Task.CompletedTask
        : OpenEditorAsync(SelectedItem.Source.Id);

    /// <summary>
    /// Called with null for a new project or with an id to edit one. Form options are reloaded on
    /// each opening, and the window is shown only after every load step has succeeded. A failure
    /// leaves the editor closed and reports through Status.
    /// </summary>
    private async Task OpenEditorAsync(long? id)
    {
        IsBusy = true;
        EditorError = null;
        ItemError = null;
        try
        {
            var options = await _projectService.GetFormOptionsAsync();
            StatusOptions.Clear();
            foreach (var o in ProjectLabels.StatusOptionsFrom(options.Statuses))
                StatusOptions.Add(o);
            CurrencyOptions.Clear();
            foreach (var c in options.Currencies)
                CurrencyOptions.Add(c.Code);
            ItemTypeOptions.Clear();
            foreach (var t in ProjectLabels.ItemTypeOptionsFrom(options.ItemTypes))
                ItemTypeOptions.Add(t);
            TemplateOptions.Clear();
            // Id 0 marks "no template"; SaveAsync sends a template id only when the selected
            // option's Id is above 0.
            TemplateOptions.Add(new ProjectTemplateOption(0, "Bez szablonu", null));
            foreach (var tpl in options.Templates)
                TemplateOptions.Add(tpl);
            CategoryOptions.Clear();
            // Id 0 marks "no category"; SaveItemAsync sends a category id only when it is above 0.
            CategoryOptions.Add(new ProjectCategoryOption(0, "(brak)"));
            foreach (var cat in options.Categories)
                CategoryOptions.Add(cat);

            PlanItems.Clear();
            LinkedTransactions.Clear();
            CompletedTasks.Clear();
            OnPropertyChanged(nameof(HasLinkedTransactions));
            OnPropertyChanged(nameof(HasCompletedTasks));
            // Must run after CategoryOptions is refilled, because ResetItemFormFields selects the
            // first category option as the default.
            ClearItemForm();

            if (id is not null)
            {
                // A missing project throws so the catch reports it and the editor is never shown
                // with stale fields.
                var detail = await _projectService.GetAsync(id.Value) ?? throw new InvalidOperationException("Nie znaleziono projektu.");
                _editingId = detail.Id;
                IsNewProject = false;
                Name = detail.Name;
                Description = detail.Description ?? string.Empty;
                Currency = detail.Currency;
                StatusValue = detail.Status;
                // The budget is written with the invariant culture so ParseDecimal reads it back
                // with its first, invariant attempt.
                BudgetTotalText = detail.BudgetTotal?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                DateStartValue = ToDateTime(detail.DateStart);
                DateEndValue = ToDateTime(detail.DateEnd);
                // Templates only apply when creating a project, so an existing one always shows
                // the "no template" entry.
                SelectedTemplate = TemplateOptions.FirstOrDefault();
                ApplyPlanSummary(detail);

                foreach (var i in detail.Items)
                    PlanItems.Add(new ProjectItemRowVm(i));
                foreach (var t in detail.LinkedTransactions)
                    LinkedTransactions.Add(ToLinkedTxn(t));
                FillCompletedTasks(detail.CompletedTasks);
                OnPropertyChanged(nameof(HasLinkedTransactions));
            }
            else
            {
                _editingId = null;
                IsNewProject = true;
                Name = string.Empty;
                Description = string.Empty;
                // A new project starts in the default currency from the service options and in
                // DRAFT status.
                Currency = options.DefaultCurrency;
                StatusValue = "DRAFT";
                BudgetTotalText = string.Empty;
                DateStartValue = null;
                DateEndValue = null;
                SelectedTemplate = TemplateOptions.FirstOrDefault();
                PlannedSpentText = string.Empty;
            }

            NotifyEditorChrome();
            ShowEditorWindow();
            // Focus goes to the name field each time the editor opens.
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

    private async Task SaveAsync()
    {
        IsBusy = true;
        EditorError = null;
        try
        {
            // ParseDate throws ProjectValidationException on malformed text, which the first catch
            // below turns into EditorError.
            var dateStart = ParseDate(DateStartText);
            var dateEnd = ParseDate(DateEndText);
            // End before start is rejected before the service is called, and focus is sent to the
            // end date.
            if (dateStart.HasValue && dateEnd.HasValue && dateEnd.Value < dateStart.Value)
            {
                EditorError = "Data zakończenia nie może być wcześniejsza od daty rozpoczęcia.";
                RequestFocus("DateEnd");
                return;
            }

            var draft = new ProjectDraft(
                _editingId,
                Name,
                Description,
                Currency,
                ParseDecimal(BudgetTotalText),
                dateStart,
                dateEnd,
                StatusValue,
                _editingId is null && SelectedTemplate is { Id: > 0 } tpl ? tpl.Id : null);

            var wasNew = IsNewProject;
            var saved = await _projectService.SaveAsync(draft);
            // Taking the saved id turns a new project into an edited one, which unlocks plan
            // management and switches the titles and labels.
            _editingId = saved.Id;
            IsNewProject = false;
            NotifyEditorChrome();
            // The window title is updated explicitly because the open session was given the title
            // when it was shown.
            _editorSession.SetTitle(EditorTitle);
            // Editor details are refreshed before the list reload so the open form shows the
            // values the service actually stored.
            await RefreshEditorDetailsAsync(saved.Id);
            await LoadAsync();
            Status = "Zapisano projekt.";
            if (wasNew)
                RequestFocus(nameof(Name));
        }
        catch (ProjectValidationException ex)
        {
            EditorError = ex.Message;
            // The exception's field name is mapped to a form field so the view can focus the input
            // that failed.
            FocusValidationField(ex.Field);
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
            return;

        // The item count comes from the list row and is only used to build the warning text.
        var planItemsCount = SelectedItem.Source.ItemsCount;
        var consequence = planItemsCount > 0
            ? $"Usunięte zostaną także {FormatPlanItemsCount(planItemsCount)}. Projektu z powiązanymi transakcjami nie można usunąć. Tej operacji nie można cofnąć."
            : "Projektu z powiązanymi transakcjami nie można usunąć. Tej operacji nie można cofnąć.";

        // Nothing is deleted unless the user confirms; the dialog shows the project name, planned
        // amount, progress, deadline and status.
        if (!ConfirmDialog.Delete(
                "Sprawdź zakres projektu przed trwałym usunięciem.",
                "Usuwanie projektu",
                "Usunąć ten projekt?",
                "Usuń projekt",
                "Anuluj",
                null,
                consequence,
                summary: new ConfirmationDialogSummary(
                    "Projekt",
                    SelectedItem.DisplayName,
                    SelectedItem.PlannedText,
                    $"Postęp: {SelectedItem.ProgressText} · Termin: {SelectedItem.DateRangeHint}",
                    "Plan budżetu",
                    SelectedItem.StatusText)))
        {
            return;
        }

        // The id is taken before awaiting, because LoadAsync later rebuilds Items and may clear
        // SelectedItem.
        var id = SelectedItem.Source.Id;
        IsBusy = true;
        try
        {
            await _projectService.DeleteAsync(id);
            // The editor is closed before the reload so it does not stay open on a project that no
            // longer exists.
            CloseEditor();
            await LoadAsync();
            Status = "Usunięto projekt.";
        }
        catch (ProjectValidationException ex)
        {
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
    /// Polish form for the plan-item count: the "pozycje" form when the last digit is 2 to 4 and
    /// the last two digits are not 12 to 14, e.g. 3 or 22; "pozycji" otherwise, e.g. 5, 12 or 13.
    /// </summary>
    private static string FormatPlanItemsCount(int count)
    {
        if (count == 1)
            return "1 pozycja planu";

        var mod10 = count % 10;
        var mod100 = count % 100;
        // The "or" binds inside the pattern, so this reads as last digit in 2..4 AND last two
        // digits below 12 or above 14.
        var isFew = mod10 is >= 2 and <= 4 && mod100 is < 12 or > 14;
        return isFew ? $"{count} pozycje planu" : $"{count} pozycji planu";
    }

    private void BeginNewItem()
    {
        // The fields are reset without clearing SelectedPlanItem, unlike ClearItemForm.
        ResetItemFormFields();
        ItemError = null;
        IsPlanItemEditorOpen = true;
        OnPropertyChanged(nameof(PlanItemPrimaryActionLabel));
        RequestFocus(nameof(ItemName));
    }

    private void BeginEditItem()
    {
        // Only edits when a plan item with a source record is selected; otherwise the form stays
        // unchanged.
        if (SelectedPlanItem?.Source is not { } item)
            return;

        _editingItemId = item.Id;
        ItemName = item.Name;
        ItemType = item.Type;
        // Amounts are written with the invariant culture, matching the first parse attempt in
        // ParseDecimal.
        ItemAmountText = item.PlannedAmount?.ToString(Inv) ?? string.Empty;
        ItemDateValue = ToDateTime(item.PlannedDate);
        // A category id that is missing or no longer in the options falls back to the first
        // option, the "(brak)" entry.
        SelectedCategory = CategoryOptions.FirstOrDefault(c => c.Id == item.CategoryId) ?? CategoryOptions.FirstOrDefault();
        ItemNote = item.Note ?? string.Empty;
        ItemSortOrderText = item.SortOrder.ToString(Inv);
        // The checkbox only reflects whether a completion time is set; the time itself is not kept
        // in the form.
        ItemCompleted = item.CompletedAt is not null;
        ItemError = null;
        IsPlanItemEditorOpen = true;
        OnPropertyChanged(nameof(PlanItemPrimaryActionLabel));
        RequestFocus(nameof(ItemName));
    }

    private void CancelItemEdit()
    {
        ClearItemForm();
    }

    private async Task SaveItemAsync()
    {
        // Items belong to a saved project, so without a project id nothing is sent and the user is
        // asked to save first.
        if (_editingId is not { } projectId)
        {
            ItemError = "Najpierw zapisz projekt.";
            return;
        }

        IsBusy = true;
        ItemError = null;
        try
        {
            // An empty or non-integer sort order is sent as 0, e.g. "abc" gives 0.
            var sortOrder = int.TryParse(ItemSortOrderText.Trim(), NumberStyles.Integer, Inv, out var so) ? so : 0;
            var draft = new ProjectItemDraft(
                _editingItemId,
                ItemType,
                ItemName,
                ParseDecimal(ItemAmountText),
                ParseDate(ItemDateText),
                SelectedCategory is { Id: > 0 } c ? c.Id : null,
                Currency,
                sortOrder,
                ItemNote,
                null,
                ItemCompleted ? DateTime.UtcNow.Date : null);

            await _projectService.SaveItemAsync(projectId, draft);
            // The form is closed before the refresh so the new PlanItems list has no selected
            // item.
            ClearItemForm();
            await RefreshEditorDetailsAsync(projectId);
            await LoadAsync();
            Status = "Zapisano pozycję planu.";
        }
        catch (ProjectValidationException ex)
        {
            ItemError = ex.Message;
            // Item field names map to the item inputs, e.g. "plannedamount" focuses the amount
            // field.
            FocusItemValidationField(ex.Field);
        }
        catch (Exception ex)
        {
            ItemError = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task DeleteItemAsync()
    {
        // Deletion needs both a saved project and a selected item, and asks for a Yes in a message
        // box first.
        if (_editingId is not { } projectId || SelectedPlanItem is null)
            return;
        if (MessageBox.Show(
                $"Usunąć pozycję „{SelectedPlanItem.Source.Name}”?",
                "Projekty",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        IsBusy = true;
        try
        {
            await _projectService.DeleteItemAsync(projectId, SelectedPlanItem.Source.Id);
            ClearItemForm();
            await RefreshEditorDetailsAsync(projectId);
            await LoadAsync();
            Status = "Usunięto pozycję planu.";
        }
        catch (Exception ex)
        {
            // Any failure is shown inside the item section, not in the page Status.
            ItemError = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Reloads one project into the open editor, overwriting the project fields and the three
    /// lists; the item form and template are not touched. A null result leaves the form as it was.
    /// </summary>
    private async Task RefreshEditorDetailsAsync(long projectId)
    {
        var detail = await _projectService.GetAsync(projectId);
        if (detail is null)
            return;

        Name = detail.Name;
        Description = detail.Description ?? string.Empty;
        Currency = detail.Currency;
        StatusValue = detail.Status;
        BudgetTotalText = detail.BudgetTotal?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        DateStartValue = ToDateTime(detail.DateStart);
        DateEndValue = ToDateTime(detail.DateEnd);
        ApplyPlanSummary(detail);

        PlanItems.Clear();
        foreach (var item in detail.Items)
            PlanItems.Add(new ProjectItemRowVm(item));

        LinkedTransactions.Clear();
        foreach (var t in detail.LinkedTransactions)
            LinkedTransactions.Add(ToLinkedTxn(t));

        FillCompletedTasks(detail.CompletedTasks);

        OnPropertyChanged(nameof(HasLinkedTransactions));
        NotifyEditorChrome();
    }

    /// <summary>
    /// Replaces the completed-task list and raises HasCompletedTasks, which depends on its count.
    /// </summary>
    private void FillCompletedTasks(IReadOnlyList<PlannerCompletedTaskLink> tasks)
    {
        CompletedTasks.Clear();
        foreach (var task in tasks)
            CompletedTasks.Add(CompletedTaskRowVm.From(task));

        OnPropertyChanged(nameof(HasCompletedTasks));
    }

    private async Task OpenCompletedTaskAsync(CompletedTaskRowVm? row)
    {
        if (row is null || NavigateToPlannerTaskAsync is null)
            return;

        // The editor is closed before navigating so it does not stay open over the planner.
        CloseEditor();
        await NavigateToPlannerTaskAsync(row.Id);
    }

    private void ApplyPlanSummary(ProjectDetail detail)
    {
        // e.g. planned 1200 and spent 300 in PLN with 2 of 5 items done give "Plan wydatków: 1
        // 200,00 PLN · wydane: 300,00 PLN · postęp: 2/5", with pl-PL digit grouping.
        PlannedSpentText =
            $"Plan wydatków: {Money(detail.PlannedExpense, detail.Currency)} · " +
            $"wydane: {Money(detail.SpentTotal, detail.Currency)} · " +
            $"postęp: {detail.ItemsCompletedCount}/{detail.ItemsCount}";
    }

    /// <summary>
    /// Turns a linked transaction into a display row with the date as yyyy-MM-dd, the type label,
    /// the category name or empty, and the formatted amount.
    /// </summary>
    private static LinkedProjectTxnVm ToLinkedTxn(ProjectLinkedTransaction txn)
        => new(
            FormatDate(txn.TransactionDate),
            FinanceLabels.TransactionType(txn.Type),
            txn.CategoryName ?? string.Empty,
            Money(txn.Amount, txn.Currency));

    private void ShowEditorWindow()
    {
        // IsEditorOpen is set before showing so SaveCommand and CancelCommand are already enabled
        // when the window appears.
        IsEditorOpen = true;
        NotifyEditorChrome();
        _editorSession.Show(
            this,
            () => new ProjectEditorView(),
            EditorTitle,
            onClosed: () =>
            {
                IsEditorOpen = false;
                EditorError = null;
                ItemError = null;
                FocusField = null;
                IsPlanItemEditorOpen = false;
                NotifyCommands();
            },
            width: 680,
            height: 780,
            helpContextId: "projects.editor");
        _editorSession.SetTitle(EditorTitle);
        NotifyCommands();
    }

    private void CloseEditor()
    {
        // With an open session the window is closed here and the method returns without resetting
        // state itself; that reset is in the onClosed callback given to the session.
        if (_editorSession.IsOpen)
        {
            _editorSession.Close();
            return;
        }

        IsEditorOpen = false;
        EditorError = null;
        ItemError = null;
        FocusField = null;
        IsPlanItemEditorOpen = false;
        NotifyCommands();
    }

    /// <summary>
    /// Closes the item form completely: fields reset, item selection dropped, form flag and error
    /// cleared.
    /// </summary>
    private void ClearItemForm()
    {
        ResetItemFormFields();
        SelectedPlanItem = null;
        IsPlanItemEditorOpen = false;
        ItemError = null;
    }

    private void ResetItemFormFields()
    {
        // Clearing the edited item id switches the item form back to add mode.
        _editingItemId = null;
        ItemName = string.Empty;
        ItemType = "EXPENSE";
        ItemAmountText = string.Empty;
        ItemDateValue = null;
        SelectedCategory = CategoryOptions.FirstOrDefault();
        ItemNote = string.Empty;
        ItemSortOrderText = "0";
        ItemCompleted = false;
        OnPropertyChanged(nameof(PlanItemPrimaryActionLabel));
    }

    /// <summary>
    /// Raises every property derived from IsNewProject, StatusValue or _editingId; needed after
    /// changes to _editingId, which has no setter to raise them.
    /// </summary>
    private void NotifyEditorChrome()
    {
        OnPropertyChanged(nameof(EditorTitle));
        OnPropertyChanged(nameof(EditorDescription));
        OnPropertyChanged(nameof(PrimaryActionLabel));
        OnPropertyChanged(nameof(SecondaryActionLabel));
        OnPropertyChanged(nameof(ProjectStatusLabel));
        OnPropertyChanged(nameof(ProjectStatusTone));
        OnPropertyChanged(nameof(CanManageProjectPlan));
        OnPropertyChanged(nameof(ShowProjectPlanLockedHint));
        OnPropertyChanged(nameof(ShowProjectTabs));
    }

    private void NotifyCommands()
    {
        LoadCommand.NotifyCanExecuteChanged();
        NewCommand.NotifyCanExecuteChanged();
        EditCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
        SaveItemCommand.NotifyCanExecuteChanged();
        NewItemCommand.NotifyCanExecuteChanged();
        EditItemCommand.NotifyCanExecuteChanged();
        DeleteItemCommand.NotifyCanExecuteChanged();
        CancelItemEditCommand.NotifyCanExecuteChanged();
    }

    private void RequestFocus(string? field)
    {
        // Setting the same field again would raise nothing, so the change is raised by hand,
        // letting the view move focus back to a field that is already named.
        if (string.Equals(FocusField, field, StringComparison.Ordinal))
        {
            OnPropertyChanged(nameof(FocusField));
            return;
        }

        FocusField = field;
    }

    private void FocusValidationField(string? field)
    {
        // The service's field name is trimmed and lowercased before mapping, so "Date_Start" or "
        // DATESTART " both reach the start-date input.
        var normalized = (field ?? string.Empty).Trim().ToLowerInvariant();
        switch (normalized)
        {
            case "name":
                RequestFocus(nameof(Name));
                break;
            // Several names, amount among them, map to the budget input because ParseDecimal
            // reports its failures as "amount".
            case "budget":
            case "amount":
            case "budgettotal":
                RequestFocus("BudgetTotal");
                break;
            case "datestart":
            case "date_start":
                RequestFocus("DateStart");
                break;
            // The generic "date" that ParseDate reports maps to the end-date input.
            case "date":
            case "dateend":
            case "date_end":
                RequestFocus("DateEnd");
                break;
            // Unknown or empty field names fall back to the name input.
            default:
                RequestFocus(nameof(Name));
                break;
        }
    }

    private void FocusItemValidationField(string? field)
    {
        // Same normalization as for the project form, mapped onto the plan-item inputs.
        var normalized = (field ?? string.Empty).Trim().ToLowerInvariant();
        switch (normalized)
        {
            case "name":
                RequestFocus(nameof(ItemName));
                break;
            case "amount":
            case "plannedamount":
                RequestFocus("ItemAmount");
                break;
            case "date":
            case "planneddate":
                RequestFocus("ItemDate");
                break;
            // Unrecognized item fields, including the category, fall back to the item name input.
            default:
                RequestFocus(nameof(ItemName));
                break;
        }
    }

    /// <summary>
    /// Amounts are shown with two decimals, pl-PL grouping and a comma, e.g. 1234.5 and "PLN" give
    /// "1 234,50 PLN".
    /// </summary>
    private static string Money(decimal amount, string currency)
        => string.Create(Pl, $"{amount:N2} {currency}");

    private static string FormatDate(DateOnly? value)
        => value?.ToString("yyyy-MM-dd", Inv) ?? string.Empty;

    private static string FormatDate(DateOnly value)
        => value.ToString("yyyy-MM-dd", Inv);

    /// <summary>
    /// Blank text means no date; anything else must be exactly yyyy-MM-dd after trimming, or a
    /// validation error for "date" is thrown.
    /// </summary>
    private static DateOnly? ParseDate(string? text)
    {
        text = text?.Trim();
        if (string.IsNullOrWhiteSpace(text))
            return null;
        if (!DateOnly.TryParseExact(text, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var value))
            throw new ProjectValidationException("date", "Nieprawidłowa data.");
        return value;
    }

    /// <summary>
    /// Same format as ParseDate but returns null on bad input, so the date properties can be read
    /// without throwing.
    /// </summary>
    private static DateOnly? TryParseDateOnly(string? text)
    {
        text = text?.Trim();
        if (string.IsNullOrWhiteSpace(text))
            return null;
        return DateOnly.TryParseExact(text, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var value) ? value : null;
    }

    /// <summary>
    /// A date becomes a DateTime at midnight for binding to date pickers.
    /// </summary>
    private static DateTime? ToDateTime(DateOnly? value)
        => value?.ToDateTime(TimeOnly.MinValue);

    /// <summary>
    /// Only the date part is kept; any time of day in the picked value is dropped.
    /// </summary>
    private static string ToDateText(DateTime? value)
        => value.HasValue ? DateOnly.FromDateTime(value.Value).ToString("yyyy-MM-dd", Inv) : string.Empty;

    /// <summary>
    /// Accepts a comma or a dot as decimal separator and ignores spaces, e.g. "1 234,56" becomes
    /// "1234.56" and parses as 1234.56. Blank text gives null.
    /// </summary>
    private static decimal? ParseDecimal(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // Regular and non-breaking spaces are removed first, so digit groups typed or pasted in
        // pl-PL style do not break parsing.
        var normalized = text.Replace('\u00A0', ' ').Replace(" ", string.Empty);
        if (decimal.TryParse(normalized.Replace(',', '.'), NumberStyles.Number, Inv, out var value))
            return value;
        // Only when the comma-to-dot form fails is the text tried again as pl-PL.
        if (decimal.TryParse(normalized, NumberStyles.Number, Pl, out value))
            return value;
        // The "amount" field name sends focus to the budget input on the project form or the
        // amount input on the item form.
        throw new ProjectValidationException("amount", "Nieprawidłowa kwota.");
    }
}
