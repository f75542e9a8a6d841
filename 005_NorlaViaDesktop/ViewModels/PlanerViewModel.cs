/*
 * Drives the planner screen: it loads lists, categories and tasks from IPlannerService, shows them
 * as a navigation tree and a task list, and edits one task at a time in a detail panel or a
 * separate editor window. Task rows pass through a fixed pipeline: the service returns open or
 * completed rows for the selected facets into _loadedTasks, ApplyTaskSearch filters them by search
 * text, date range and tab, sorts them into Tasks, and RebuildTaskSections groups Tasks into
 * due-date sections. The detail panel and the editor bind the same field properties, and
 * _editingTaskId says which task they hold. Field changes in the panel are saved by a debounced
 * autosave. IsBusy gates nearly every command while a service call runs. LoadAsync has to run
 * first, because it checks the schema and fills the option lists the other steps read.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Planner;
using NorlaVia.Desktop.Ui;
using NorlaVia.Desktop.Views;

namespace NorlaVia.Desktop.ViewModels;

public sealed partial class PlanerViewModel : ObservableObject
{
    /// <summary>
    /// Marker for an unset hour or minute. It is the first entry of both picker lists and the
    /// default of both fields, and blank input is normalized to it. TryReadDueTime treats it as "no
    /// time".
    /// </summary>
    private const string NoClockPart = "—";
    /// <summary>
    /// Tab codes compared against ActiveTab. TabCompleted is also passed to ListTasksAsync as the
    /// status filter for completed rows. SelectTabAsync maps any code not listed here to TabAll.
    /// </summary>
    public const string TabAll = "all";
    public const string TabToday = "today";
    public const string TabOverdue = "overdue";
    public const string TabUpcoming = "upcoming";
    public const string TabCompleted = "completed";

    /// <summary>
    /// Default hint under the transaction search box. It is restored when the search is emptied,
    /// when a new task is started, and when a different task is opened.
    /// </summary>
    private const string TxnSearchPrompt = "Wpisz nazwę lub kwotę i kliknij Szukaj.";
    /// <summary>
    /// Keys returned by GetDueBucket. They also serve as section keys and as keys of
    /// _taskSectionExpanded, so renaming one drops any remembered expand state for that bucket.
    /// </summary>
    private const string BucketOverdue = "overdue";
    private const string BucketToday = "today";
    private const string BucketTomorrow = "tomorrow";
    private const string BucketThisWeek = "thisWeek";
    private const string BucketThisMonth = "thisMonth";
    private const string BucketLater = "later";
    private const string BucketNoDue = "noDue";

    /// <summary>
    /// Polish culture for amounts, the date in the "today" section title, and title sorting and
    /// searching, whatever the thread culture is.
    /// </summary>
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    /// <summary>
    /// Display order of the due-date sections. RebuildTaskSections walks this array and skips
    /// buckets without rows, so a bucket key missing here would never get a section even if
    /// GetDueBucket returned it.
    /// </summary>
    private static readonly string[] InboxBucketOrder =
    [
        BucketOverdue,
        BucketToday,
        BucketTomorrow,
        BucketThisWeek,
        BucketThisMonth,
        BucketLater,
        BucketNoDue
    ];

    private readonly IPlannerService _plannerService;
    /// <summary>
    /// Separate sessions, so the task editor window and the mail settings window are shown and
    /// closed independently of each other.
    /// </summary>
    private readonly EditorWindowSession _editorSession = new();
    private readonly EditorWindowSession _mailSession = new();
    /// <summary>
    /// Debounce timer for detail-panel autosave. ScheduleDetailAutosave restarts it on every
    /// qualifying field change, so only the last edit in a burst leads to a save.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _detailAutosaveTimer;
    private string _status = string.Empty;
    private string _subtitle = "Sprawy, terminy i powiązania z finansami.";
    private string _listHeader = "Skrzynka";
    private string _countText = "0 aktywnych spraw";
    private bool _isBusy;
    private bool _isMailPanel;
    private bool _isEditorOpen;
    private bool _isDetailPanelOpen;
    private bool _isFiltersPanelVisible;
    private bool _isFinancialLinksExpanded;
    private bool _sortDueAscending = true;
    /// <summary>
    /// Raised while fields are filled by code (loading a task, resetting for a new one). The
    /// setters then don't schedule an autosave of the values that were just loaded.
    /// </summary>
    private bool _suppressDetailAutosave;
    private string _activeTab = TabAll;
    /// <summary>
    /// Either "inbox", where facets are ignored on reload, or "open", where the selected lists,
    /// categories and priorities are sent to the service. Toggling facets switches between the two.
    /// </summary>
    private string _activeFilter = "inbox";
    private string _quickAddTitle = string.Empty;
    private PlanerNavItemVm? _selectedNav;
    /// <summary>
    /// Facet selections. List and category ids come from the checked nav items.
    /// </summary>
    private readonly HashSet<long> _selectedListIds = [];
    private readonly HashSet<long> _selectedCategoryIds = [];
    /// <summary>
    /// Priorities compare case-insensitively, so "low" and "LOW" are one entry.
    /// </summary>
    private readonly HashSet<string> _selectedPriorities = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys of nav sections the user collapsed. They are kept outside the nav items because
    /// RebuildNav recreates those items on every reload.
    /// </summary>
    private readonly HashSet<string> _collapsedSections = new(StringComparer.Ordinal);
    /// <summary>
    /// Expand state per due bucket that the user set explicitly. Buckets absent here fall back to
    /// the default in RebuildTaskSections.
    /// </summary>
    private readonly Dictionary<string, bool> _taskSectionExpanded = new(StringComparer.Ordinal);
    private bool _useTaskSections;
    /// <summary>
    /// While true, SelectedTask accepts null; at all other times null assignments to it are
    /// ignored.
    /// </summary>
    private bool _clearingTaskSelection;
    private string _taskSearchText = string.Empty;
    private DateTime? _taskSearchDateFrom;
    private DateTime? _taskSearchDateTo;
    /// <summary>
    /// Rows from the last reload for the current set (open or completed), before search, tab filter
    /// and sort. Tasks is rebuilt from this list.
    /// </summary>
    private readonly List<PlanerTaskRowVm> _loadedTasks = [];
    /// <summary>
    /// Last lists and categories from the service, kept so BuildFacetHeader can turn selected ids
    /// into names.
    /// </summary>
    private IReadOnlyList<PlannerListItem> _navLists = [];
    private IReadOnlyList<PlannerCategoryItem> _navCategories = [];
    private PlanerTaskRowVm? _selectedTask;
    /// <summary>
    /// Id of the task shown in the panel or editor; null for a new task or when nothing is open. It
    /// becomes the draft Id in PersistTaskAsync and the target of linking, unlinking and deleting.
    /// </summary>
    private long? _editingTaskId;
    private int _tabAllCount;
    private int _tabTodayCount;
    private int _tabOverdueCount;
    private int _tabUpcomingCount;
    private int _tabCompletedCount;
    /// <summary>
    /// Equals the open-task count from UpdateTabCounts. It is copied onto the inbox nav item.
    /// </summary>
    private int _inboxBadgeCount;
    private string _title = string.Empty;
    private string _note = string.Empty;
    private DateTime? _dueDate;
    private string _dueHour = NoClockPart;
    private string _dueMinute = NoClockPart;
    /// <summary>
    /// Priority and recurrence codes default to "NONE", the same value QuickAddTaskAsync sends.
    /// </summary>
    private string _priority = "NONE";
    private string _recurrenceKind = "NONE";
    /// <summary>
    /// Held as text for the input box. PersistTaskAsync parses it and falls back to 1.
    /// </summary>
    private string _recurrenceIntervalText = "1";
    private DateTime? _recurrenceEndDate;
    private bool _remindEnabled;
    private string _remindDaysText = "1";
    private bool _weekdayMon;
    private bool _weekdayTue;
    private bool _weekdayWed;
    private bool _weekdayThu;
    private bool _weekdayFri;
    private bool _weekdaySat;
    private bool _weekdaySun;
    private PlannerListItem? _selectedListOption;
    private PlannerCategoryItem? _selectedCategoryOption;
    private PlannerFinancialCategoryOption? _selectedFinancialCategory;
    private PlannerLinkOption? _selectedProjectOption;
    private PlannerLinkOption? _selectedGoalOption;
    private PlannerLinkOption? _selectedAssetOption;
    private string? _editorError;
    private string _budgetPreview = string.Empty;
    private string _linkedTotalText = string.Empty;
    private string _txnSearch = string.Empty;
    private string _txnSearchHint = TxnSearchPrompt;
    private string _listNameDraft = string.Empty;
    private string _categoryNameDraft = string.Empty;
    private bool _isListComposerVisible;
    private bool _isCategoryComposerVisible;
    private bool _mailEnabled;
    private string _mailHost = string.Empty;
    private string _mailPort = "587";
    private string _mailSecurity = "STARTTLS";
    private string _mailUsername = string.Empty;
    private string _mailPassword = string.Empty;
    private string _mailFrom = string.Empty;
    private string _mailTo = string.Empty;
    private string _mailDaysBefore = "1";
    private bool _mailOnDue = true;
    private bool _mailOverdue = true;
    /// <summary>
    /// Filled when the loaded settings report a stored password, so an empty password box means
    /// "keep it".
    /// </summary>
    private string _mailPasswordHint = string.Empty;

    /// <summary>
    /// Sets up the autosave timer and every command. Most CanExecute predicates read IsBusy,
    /// IsEditorOpen, IsDetailPanelOpen or IsMailPanel, so the setters of those flags re-evaluate
    /// them through NotifyCommands.
    /// </summary>
    public PlanerViewModel(IPlannerService plannerService)
    {
        _plannerService = plannerService;
        _detailAutosaveTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(400)
        };
        // The timer is stopped before saving, so one burst of edits gives one save and not a save
        // on every interval.
        _detailAutosaveTimer.Tick += async (_, _) =>
        {
            _detailAutosaveTimer.Stop();
            await SaveDetailAsync();
        };

        // LoadCommand is disabled while busy, and LoadAsync repeats the check, so a second load
        // can't start over a running one.
        LoadCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        SelectNavCommand = new AsyncRelayCommand<PlanerNavItemVm?>(SelectNavAsync, _ => !IsBusy);
        SelectTabCommand = new AsyncRelayCommand<string?>(SelectTabAsync, _ => !IsBusy);
        ToggleSectionCommand = new RelayCommand<PlanerNavItemVm?>(ToggleSection);
        ToggleTaskSectionCommand = new RelayCommand<PlanerTaskSectionVm?>(ToggleTaskSection);
        ExpandAllTaskSectionsCommand = new RelayCommand(ExpandAllTaskSections, () => UseTaskSections);
        CollapseAllTaskSectionsCommand = new RelayCommand(CollapseAllTaskSections, () => UseTaskSections);
        ClearTaskSearchCommand = new RelayCommand(ClearTaskSearch, () => HasTaskSearch);
        ToggleFilterCommand = new AsyncRelayCommand<PlanerNavItemVm?>(ToggleFilterAsync, _ => !IsBusy);
        ToggleFiltersPanelCommand = new RelayCommand(() => IsFiltersPanelVisible = !IsFiltersPanelVisible);
        ToggleSortCommand = new RelayCommand(ToggleSort);
        TogglePriorityFilterCommand = new AsyncRelayCommand<string?>(TogglePriorityFilterAsync, _ => !IsBusy);
        NewTaskCommand = new RelayCommand(BeginNewTask, () => !IsBusy);
        // EditTaskCommand reads the plain field _editingTaskId, so it only refreshes when
        // NotifyCommands runs after that field changes.
        EditTaskCommand = new RelayCommand(EditSelectedTask, () => !IsBusy && _editingTaskId.HasValue);
        CloseDetailPanelCommand = new RelayCommand(CloseDetailPanel, () => IsDetailPanelOpen);
        QuickAddTaskCommand = new AsyncRelayCommand(QuickAddTaskAsync, () => !IsBusy && !string.IsNullOrWhiteSpace(QuickAddTitle));
        MarkCompleteFromPanelCommand = new AsyncRelayCommand(MarkCompleteFromPanelAsync, () => !IsBusy && _editingTaskId.HasValue && SelectedTask is not null);
        SaveTaskCommand = new AsyncRelayCommand(SaveTaskFromEditorAsync, () => !IsBusy && IsEditorOpen);
        DeleteTaskCommand = new AsyncRelayCommand(DeleteTaskAsync, () => !IsBusy && IsEditorOpen);
        CancelTaskCommand = new RelayCommand(CloseEditor, () => IsEditorOpen && !IsBusy);
        ToggleCompleteCommand = new AsyncRelayCommand<PlanerTaskRowVm?>(ToggleCompleteAsync, _ => !IsBusy);
        AddListCommand = new AsyncRelayCommand(AddListAsync, () => !IsBusy && !string.IsNullOrWhiteSpace(ListNameDraft));
        AddCategoryCommand = new AsyncRelayCommand(AddCategoryAsync, () => !IsBusy && !string.IsNullOrWhiteSpace(CategoryNameDraft));
        ShowListComposerCommand = new RelayCommand(ShowListComposer, () => !IsBusy);
        ShowCategoryComposerCommand = new RelayCommand(ShowCategoryComposer, () => !IsBusy);
        // Transaction commands work from the editor window or the detail panel, because both show
        // the same task fields and _editingTaskId.
        LinkTransactionCommand = new AsyncRelayCommand<PlannerTransactionCandidate?>(
            LinkTransactionAsync,
            _ => !IsBusy && (IsEditorOpen || IsDetailPanelOpen));
        UnlinkTransactionCommand = new AsyncRelayCommand<PlannerLinkedTransaction?>(
            UnlinkTransactionAsync,
            _ => !IsBusy && (IsEditorOpen || IsDetailPanelOpen));
        SearchTransactionsCommand = new AsyncRelayCommand(
            SearchTransactionsAsync,
            () => !IsBusy && (IsEditorOpen || IsDetailPanelOpen));
        SaveMailCommand = new AsyncRelayCommand(SaveMailAsync, () => !IsBusy && IsMailPanel);
        SendTestMailCommand = new AsyncRelayCommand(SendTestMailAsync, () => !IsBusy && IsMailPanel);
        ShowMailCommand = new AsyncRelayCommand(ShowMailAsync, () => !IsBusy);
    }

    public ObservableCollection<PlanerNavItemVm> NavItems { get; } = [];
    public ObservableCollection<PlanerTaskRowVm> Tasks { get; } = [];
    public ObservableCollection<PlanerTaskSectionVm> TaskSections { get; } = [];
    public ObservableCollection<PlannerListItem> ListOptions { get; } = [];
    public ObservableCollection<PlannerCategoryItem> CategoryOptions { get; } = [];
    public ObservableCollection<PlannerFinancialCategoryOption> FinancialCategoryOptions { get; } = [];
    public ObservableCollection<PlannerLinkOption> ProjectOptions { get; } = [];
    public ObservableCollection<PlannerLinkOption> GoalOptions { get; } = [];
    public ObservableCollection<PlannerLinkOption> AssetOptions { get; } = [];
    public ObservableCollection<UiCodeOption> PriorityOptions { get; } = [];
    public ObservableCollection<UiCodeOption> RecurrenceOptions { get; } = [];
    public ObservableCollection<UiCodeOption> MailSecurityOptions { get; } = [];
    /// <summary>
    /// Hour choices: the unset marker followed by "00" to "23". Minutes likewise run to "59".
    /// TryReadDueTime parses these strings back with invariant culture.
    /// </summary>
    public IReadOnlyList<string> DueHourOptions { get; } =
        ["—", .. Enumerable.Range(0, 24).Select(value => value.ToString("00", CultureInfo.InvariantCulture))];
    public IReadOnlyList<string> DueMinuteOptions { get; } =
        ["—", .. Enumerable.Range(0, 60).Select(value => value.ToString("00", CultureInfo.InvariantCulture))];
    public ObservableCollection<PlannerLinkedTransaction> LinkedTransactions { get; } = [];
    public ObservableCollection<PlannerTransactionCandidate> TransactionCandidates { get; } = [];

    public IAsyncRelayCommand LoadCommand { get; }
    public IAsyncRelayCommand<PlanerNavItemVm?> SelectNavCommand { get; }
    public IAsyncRelayCommand<string?> SelectTabCommand { get; }
    public IRelayCommand<PlanerNavItemVm?> ToggleSectionCommand { get; }
    public IRelayCommand<PlanerTaskSectionVm?> ToggleTaskSectionCommand { get; }
    public IRelayCommand ExpandAllTaskSectionsCommand { get; }
    public IRelayCommand CollapseAllTaskSectionsCommand { get; }
    public IRelayCommand ClearTaskSearchCommand { get; }
    public IAsyncRelayCommand<PlanerNavItemVm?> ToggleFilterCommand { get; }
    public IRelayCommand ToggleFiltersPanelCommand { get; }
    public IRelayCommand ToggleSortCommand { get; }
    public IAsyncRelayCommand<string?> TogglePriorityFilterCommand { get; }
    public IRelayCommand NewTaskCommand { get; }
    public IRelayCommand EditTaskCommand { get; }
    public IRelayCommand CloseDetailPanelCommand { get; }
    public IAsyncRelayCommand QuickAddTaskCommand { get; }
    public IAsyncRelayCommand MarkCompleteFromPanelCommand { get; }
    public IAsyncRelayCommand SaveTaskCommand { get; }
    public IAsyncRelayCommand DeleteTaskCommand { get; }
    public IRelayCommand CancelTaskCommand { get; }
    public IAsyncRelayCommand<PlanerTaskRowVm?> ToggleCompleteCommand { get; }
    public IAsyncRelayCommand AddListCommand { get; }
    public IAsyncRelayCommand AddCategoryCommand { get; }
    public IRelayCommand ShowListComposerCommand { get; }
    public IRelayCommand ShowCategoryComposerCommand { get; }
    public IAsyncRelayCommand<PlannerTransactionCandidate?> LinkTransactionCommand { get; }
    public IAsyncRelayCommand<PlannerLinkedTransaction?> UnlinkTransactionCommand { get; }
    public IAsyncRelayCommand SearchTransactionsCommand { get; }
    public IAsyncRelayCommand SaveMailCommand { get; }
    public IAsyncRelayCommand SendTestMailCommand { get; }
    public IAsyncRelayCommand ShowMailCommand { get; }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string Subtitle
    {
        get => _subtitle;
        private set => SetProperty(ref _subtitle, value);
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
    /// Switching section mode re-evaluates the expand-all and collapse-all commands, whose
    /// predicate is this property.
    /// </summary>
    public bool UseTaskSections
    {
        get => _useTaskSections;
        private set
        {
            if (!SetProperty(ref _useTaskSections, value))
            {
                return;
            }

            ExpandAllTaskSectionsCommand.NotifyCanExecuteChanged();
            CollapseAllTaskSectionsCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Each search setter re-runs the in-memory filter at once through NotifyTaskSearchChanged,
    /// with no service call.
    /// </summary>
    public string TaskSearchText
    {
        get => _taskSearchText;
        set
        {
            if (!SetProperty(ref _taskSearchText, value))
            {
                return;
            }

            NotifyTaskSearchChanged();
        }
    }

    public DateTime? TaskSearchDateFrom
    {
        get => _taskSearchDateFrom;
        set
        {
            if (!SetProperty(ref _taskSearchDateFrom, value))
            {
                return;
            }

            NotifyTaskSearchChanged();
        }
    }

    public DateTime? TaskSearchDateTo
    {
        get => _taskSearchDateTo;
        set
        {
            if (!SetProperty(ref _taskSearchDateTo, value))
            {
                return;
            }

            NotifyTaskSearchChanged();
        }
    }

    public bool HasTaskSearch =>
        !string.IsNullOrWhiteSpace(TaskSearchText) || TaskSearchDateFrom is not null || TaskSearchDateTo is not null;

    /// <summary>
    /// Adds priority facets to the search flags but not list or category facets, which show as
    /// checked nav items instead.
    /// </summary>
    public bool HasActiveFilters => HasTaskSearch || _selectedPriorities.Count > 0;

    /// <summary>
    /// The shared gate for the commands. Every method that sets it to true resets it in a finally
    /// block, so an exception still re-enables the UI.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetProperty(ref _isBusy, value))
            {
                return;
            }

            NotifyCommands();
        }
    }

    public bool IsMailPanel
    {
        get => _isMailPanel;
        private set
        {
            if (!SetProperty(ref _isMailPanel, value))
            {
                return;
            }

            NotifyCommands();
        }
    }

    /// <summary>
    /// Opening or closing the editor changes which commands apply, and raises CanDeleteTask too.
    /// </summary>
    public bool IsEditorOpen
    {
        get => _isEditorOpen;
        private set
        {
            if (!SetProperty(ref _isEditorOpen, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CanDeleteTask));
            NotifyCommands();
        }
    }

    /// <summary>
    /// True only for an existing task: a new task has no id until its first save.
    /// </summary>
    public bool CanDeleteTask => _editingTaskId is not null;

    public bool IsDetailPanelOpen
    {
        get => _isDetailPanelOpen;
        private set
        {
            if (!SetProperty(ref _isDetailPanelOpen, value))
            {
                return;
            }

            CloseDetailPanelCommand.NotifyCanExecuteChanged();
            NotifyCommands();
        }
    }

    public bool IsFiltersPanelVisible
    {
        get => _isFiltersPanelVisible;
        set => SetProperty(ref _isFiltersPanelVisible, value);
    }

    public bool IsFinancialLinksExpanded
    {
        get => _isFinancialLinksExpanded;
        set => SetProperty(ref _isFinancialLinksExpanded, value);
    }

    public bool SortDueAscending
    {
        get => _sortDueAscending;
        private set
        {
            if (!SetProperty(ref _sortDueAscending, value))
            {
                return;
            }

            OnPropertyChanged(nameof(SortLabel));
        }
    }

    /// <summary>
    /// Up arrow for earliest-first, down arrow for latest-first, matching the two orderings in
    /// ApplyTaskSearch.
    /// </summary>
    public string SortLabel => SortDueAscending ? "Termin ↑" : "Termin ↓";

    /// <summary>
    /// The view binds to the derived IsTab* flags, so each change raises all of them.
    /// </summary>
    public string ActiveTab
    {
        get => _activeTab;
        private set
        {
            if (!SetProperty(ref _activeTab, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsTabAll));
            OnPropertyChanged(nameof(IsTabToday));
            OnPropertyChanged(nameof(IsTabOverdue));
            OnPropertyChanged(nameof(IsTabUpcoming));
            OnPropertyChanged(nameof(IsTabCompleted));
        }
    }

    public bool IsTabAll => ActiveTab == TabAll;
    public bool IsTabToday => ActiveTab == TabToday;
    public bool IsTabOverdue => ActiveTab == TabOverdue;
    public bool IsTabUpcoming => ActiveTab == TabUpcoming;
    public bool IsTabCompleted => ActiveTab == TabCompleted;

    public int TabAllCount
    {
        get => _tabAllCount;
        private set => SetProperty(ref _tabAllCount, value);
    }

    public int TabTodayCount
    {
        get => _tabTodayCount;
        private set => SetProperty(ref _tabTodayCount, value);
    }

    public int TabOverdueCount
    {
        get => _tabOverdueCount;
        private set => SetProperty(ref _tabOverdueCount, value);
    }

    public int TabUpcomingCount
    {
        get => _tabUpcomingCount;
        private set => SetProperty(ref _tabUpcomingCount, value);
    }

    public int TabCompletedCount
    {
        get => _tabCompletedCount;
        private set => SetProperty(ref _tabCompletedCount, value);
    }

    public int InboxBadgeCount
    {
        get => _inboxBadgeCount;
        private set => SetProperty(ref _inboxBadgeCount, value);
    }

    public string QuickAddTitle
    {
        get => _quickAddTitle;
        set
        {
            if (!SetProperty(ref _quickAddTitle, value))
            {
                return;
            }

            QuickAddTaskCommand.NotifyCanExecuteChanged();
        }
    }

    public bool HasLinkedTransactions => LinkedTransactions.Count > 0;

    public bool IsPriorityLowChecked => _selectedPriorities.Contains("LOW");
    public bool IsPriorityMediumChecked => _selectedPriorities.Contains("MEDIUM");
    public bool IsPriorityHighChecked => _selectedPriorities.Contains("HIGH");

    public string DetailCompleteLabel =>
        SelectedTask?.IsCompleted == true ? "Cofnij realizację" : "Oznacz jako zrealizowaną";

    /// <summary>
    /// Selecting a nav item starts SelectNavAsync without awaiting it; null is stored but not acted
    /// on. Code inside the class writes _selectedNav directly so that it doesn't trigger this
    /// again.
    /// </summary>
    public PlanerNavItemVm? SelectedNav
    {
        get => _selectedNav;
        set
        {
            if (!SetProperty(ref _selectedNav, value) || value is null)
            {
                return;
            }

            _ = SelectNavAsync(value);
        }
    }

    /// <summary>
    /// Null is ignored unless ClearTaskSelection or ReselectTask has raised _clearingTaskSelection.
    /// A selection reset coming from the view therefore leaves the current detail and SelectedTask
    /// in place.
    /// </summary>
    public PlanerTaskRowVm? SelectedTask
    {
        get => _selectedTask;
        set
        {
            if (value is null && !_clearingTaskSelection)
            {
                return;
            }

            if (SetProperty(ref _selectedTask, value) && value is not null)
            {
                // Selecting a different row loads its detail into the shared fields and opens the
                // panel. Assigning the same row again does nothing, because SetProperty reports no
                // change.
                _ = OpenTaskAsync(value.Id, openEditor: false);
            }

            OnPropertyChanged(nameof(DetailCompleteLabel));
            NotifyCommands();
        }
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    /// <summary>
    /// Note, due date and time, priority, and the list, category, project, goal and asset choices
    /// schedule an autosave. Title, recurrence, reminder and weekday fields don't, so in the panel
    /// they are stored only when a later change to one of these triggers a save, which sends every
    /// field.
    /// </summary>
    public string Note
    {
        get => _note;
        set
        {
            if (!SetProperty(ref _note, value))
            {
                return;
            }

            ScheduleDetailAutosave();
        }
    }

    public DateTime? DueDate
    {
        get => _dueDate;
        set
        {
            if (!SetProperty(ref _dueDate, value))
            {
                return;
            }

            ScheduleDetailAutosave();
        }
    }

    public string DueHour
    {
        get => _dueHour;
        set
        {
            // Blank input becomes the unset marker, so clearing the picker and choosing "—" give
            // the same state.
            var normalized = string.IsNullOrWhiteSpace(value) ? NoClockPart : value;
            if (!SetProperty(ref _dueHour, normalized))
            {
                return;
            }

            ScheduleDetailAutosave();
        }
    }

    public string DueMinute
    {
        get => _dueMinute;
        set
        {
            var normalized = string.IsNullOrWhiteSpace(value) ? NoClockPart : value;
            if (!SetProperty(ref _dueMinute, normalized))
            {
                return;
            }

            ScheduleDetailAutosave();
        }
    }

    public string Priority
    {
        get => _priority;
        set
        {
            if (!SetProperty(ref _priority, value))
            {
                return;
            }

            ScheduleDetailAutosave();
        }
    }

    /// <summary>
    /// Changing the kind shows or hides the weekday and end-date inputs. The weekday flags keep
    /// their values and are only ignored by BuildWeekdaysMask when the kind isn't weekly.
    /// </summary>
    public string RecurrenceKind
    {
        get => _recurrenceKind;
        set
        {
            if (!SetProperty(ref _recurrenceKind, value))
            {
                return;
            }

            OnPropertyChanged(nameof(ShowWeekdays));
            OnPropertyChanged(nameof(ShowRecurrenceEnd));
        }
    }

    public bool ShowWeekdays =>
        string.Equals(RecurrenceKind, "WEEKLY", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The end date is offered for any kind that PlannerRecurrence reports as recurring.
    /// </summary>
    public bool ShowRecurrenceEnd => PlannerRecurrence.IsRecurring(RecurrenceKind);

    public string RecurrenceIntervalText
    {
        get => _recurrenceIntervalText;
        set => SetProperty(ref _recurrenceIntervalText, value);
    }

    public DateTime? RecurrenceEndDate
    {
        get => _recurrenceEndDate;
        set => SetProperty(ref _recurrenceEndDate, value);
    }

    public bool RemindEnabled
    {
        get => _remindEnabled;
        set => SetProperty(ref _remindEnabled, value);
    }

    public string RemindDaysText
    {
        get => _remindDaysText;
        set => SetProperty(ref _remindDaysText, value);
    }

    public bool WeekdayMon
    {
        get => _weekdayMon;
        set => SetProperty(ref _weekdayMon, value);
    }

    public bool WeekdayTue
    {
        get => _weekdayTue;
        set => SetProperty(ref _weekdayTue, value);
    }

    public bool WeekdayWed
    {
        get => _weekdayWed;
        set => SetProperty(ref _weekdayWed, value);
    }

    public bool WeekdayThu
    {
        get => _weekdayThu;
        set => SetProperty(ref _weekdayThu, value);
    }

    public bool WeekdayFri
    {
        get => _weekdayFri;
        set => SetProperty(ref _weekdayFri, value);
    }

    public bool WeekdaySat
    {
        get => _weekdaySat;
        set => SetProperty(ref _weekdaySat, value);
    }

    public bool WeekdaySun
    {
        get => _weekdaySun;
        set => SetProperty(ref _weekdaySun, value);
    }

    public PlannerListItem? SelectedListOption
    {
        get => _selectedListOption;
        set
        {
            if (!SetProperty(ref _selectedListOption, value))
            {
                return;
            }

            ScheduleDetailAutosave();
        }
    }

    public PlannerCategoryItem? SelectedCategoryOption
    {
        get => _selectedCategoryOption;
        set
        {
            if (!SetProperty(ref _selectedCategoryOption, value))
            {
                return;
            }

            ScheduleDetailAutosave();
        }
    }

    public PlannerFinancialCategoryOption? SelectedFinancialCategory
    {
        get => _selectedFinancialCategory;
        set => SetProperty(ref _selectedFinancialCategory, value);
    }

    public PlannerLinkOption? SelectedProjectOption
    {
        get => _selectedProjectOption;
        set
        {
            if (!SetProperty(ref _selectedProjectOption, value))
            {
                return;
            }

            ScheduleDetailAutosave();
        }
    }

    public PlannerLinkOption? SelectedGoalOption
    {
        get => _selectedGoalOption;
        set
        {
            if (!SetProperty(ref _selectedGoalOption, value))
            {
                return;
            }

            ScheduleDetailAutosave();
        }
    }

    public PlannerLinkOption? SelectedAssetOption
    {
        get => _selectedAssetOption;
        set
        {
            if (!SetProperty(ref _selectedAssetOption, value))
            {
                return;
            }

            ScheduleDetailAutosave();
        }
    }

    public string? EditorError
    {
        get => _editorError;
        private set => SetProperty(ref _editorError, value);
    }

    public string BudgetPreview
    {
        get => _budgetPreview;
        private set => SetProperty(ref _budgetPreview, value);
    }

    public string LinkedTotalText
    {
        get => _linkedTotalText;
        private set => SetProperty(ref _linkedTotalText, value);
    }

    public string TxnSearch
    {
        get => _txnSearch;
        set => SetProperty(ref _txnSearch, value);
    }

    public string TxnSearchHint
    {
        get => _txnSearchHint;
        private set => SetProperty(ref _txnSearchHint, value);
    }

    public string ListNameDraft
    {
        get => _listNameDraft;
        set
        {
            if (!SetProperty(ref _listNameDraft, value))
            {
                return;
            }

            AddListCommand.NotifyCanExecuteChanged();
        }
    }

    public string CategoryNameDraft
    {
        get => _categoryNameDraft;
        set
        {
            if (!SetProperty(ref _categoryNameDraft, value))
            {
                return;
            }

            AddCategoryCommand.NotifyCanExecuteChanged();
        }
    }

    public bool IsListComposerVisible
    {
        get => _isListComposerVisible;
        private set => SetProperty(ref _isListComposerVisible, value);
    }

    public bool IsCategoryComposerVisible
    {
        get => _isCategoryComposerVisible;
        private set => SetProperty(ref _isCategoryComposerVisible, value);
    }

    public bool MailEnabled
    {
        get => _mailEnabled;
        set => SetProperty(ref _mailEnabled, value);
    }

    public string MailHost
    {
        get => _mailHost;
        set => SetProperty(ref _mailHost, value);
    }

    /// <summary>
    /// A port that parses may also change the security choice; see SuggestMailSecurityForPort.
    /// </summary>
    public string MailPort
    {
        get => _mailPort;
        set
        {
            if (!SetProperty(ref _mailPort, value))
            {
                return;
            }

            SuggestMailSecurityForPort(value);
        }
    }

    public string MailSecurity
    {
        get => _mailSecurity;
        set => SetProperty(ref _mailSecurity, value);
    }

    public string MailUsername
    {
        get => _mailUsername;
        set => SetProperty(ref _mailUsername, value);
    }

    public string MailPassword
    {
        get => _mailPassword;
        set => SetProperty(ref _mailPassword, value);
    }

    public string MailFrom
    {
        get => _mailFrom;
        set => SetProperty(ref _mailFrom, value);
    }

    public string MailTo
    {
        get => _mailTo;
        set => SetProperty(ref _mailTo, value);
    }

    public string MailDaysBefore
    {
        get => _mailDaysBefore;
        set => SetProperty(ref _mailDaysBefore, value);
    }

    public bool MailOnDue
    {
        get => _mailOnDue;
        set => SetProperty(ref _mailOnDue, value);
    }

    public bool MailOverdue
    {
        get => _mailOverdue;
        set => SetProperty(ref _mailOverdue, value);
    }

    public string MailPasswordHint
    {
        get => _mailPasswordHint;
        private set => SetProperty(ref _mailPasswordHint, value);
    }

    /// <summary>
    /// Screen entry point. With the tables missing it stops after setting Status and loads nothing.
    /// The order matters: static options come first, then RebuildNav, which prunes stale facet ids
    /// and creates the inbox item. ReloadTasksAsync follows, and it reads those facets and updates
    /// the inbox badge.
    /// </summary>
    public async Task LoadAsync()
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        EditorError = null;

        try
        {
            if (!await _plannerService.IsSchemaReadyAsync())
            {
                Status = "Brak tabel Planera w bazie. Uruchom ponownie aplikację, aby zastosować aktualizację schematu.";
                return;
            }

            EnsureStaticOptions();

            var options = await _plannerService.GetFormOptionsAsync();
            RebuildNav(options.Lists, options.Categories);
            FillOptions(options);
            await ReloadTasksAsync();

            Status = "Planer gotowy.";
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
    /// Handles clicks in the navigation tree. Section headers are ignored, and the mail item opens
    /// the mail window without touching the task list.
    /// </summary>
    private async Task SelectNavAsync(PlanerNavItemVm? item)
    {
        if (item is null || IsBusy)
        {
            return;
        }

        if (item.IsSection)
        {
            return;
        }

        if (item.Kind == "mail")
        {
            await ShowMailAsync().ConfigureAwait(true);
            return;
        }

        // Only the inbox item changes the task list here. It clears every facet and reloads; list
        // and category items go through ToggleFilterAsync, and any other kind ends with no effect.
        if (item.Kind == "inbox")
        {
            ClearFacets();
            _activeFilter = "inbox";
        }
        else
        {
            return;
        }

        // The field is assigned directly, because the SelectedNav setter would start this method
        // again.
        _selectedNav = item;
        UpdateListHeader();
        RefreshNavActivation();
        IsBusy = true;

        try
        {
            await ReloadTasksAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Switches the tab. Unknown or mixed-case codes are lowercased and then matched, so " Today "
    /// selects the today tab and "x" selects all.
    /// </summary>
    private async Task SelectTabAsync(string? tab)
    {
        if (string.IsNullOrWhiteSpace(tab) || IsBusy)
        {
            return;
        }

        var normalized = tab.Trim().ToLowerInvariant() switch
        {
            TabToday => TabToday,
            TabOverdue => TabOverdue,
            TabUpcoming => TabUpcoming,
            TabCompleted => TabCompleted,
            _ => TabAll
        };

        var previousTab = ActiveTab;
        ActiveTab = normalized;
        UpdateListHeader();

        // Only the completed tab uses a different row set. Moving between all, today, overdue and
        // upcoming just re-filters the open rows already in _loadedTasks, while moving into or out
        // of completed needs a reload. For example, today to overdue makes no service call; all to
        // completed does.
        if (previousTab == TabCompleted || normalized == TabCompleted)
        {
            IsBusy = true;
            try
            {
                await ReloadTasksAsync();
            }
            finally
            {
                IsBusy = false;
            }

            return;
        }

        ApplyTaskSearch();
    }

    private void ToggleSort()
    {
        SortDueAscending = !SortDueAscending;
        ApplyTaskSearch();
    }

    /// <summary>
    /// Toolbar version of the priority facet. It toggles the same set the nav items use and raises
    /// the three checkbox flags.
    /// </summary>
    private async Task TogglePriorityFilterAsync(string? priority)
    {
        if (string.IsNullOrWhiteSpace(priority) || IsBusy)
        {
            return;
        }

        ToggleSet(_selectedPriorities, priority);
        OnPropertyChanged(nameof(IsPriorityLowChecked));
        OnPropertyChanged(nameof(IsPriorityMediumChecked));
        OnPropertyChanged(nameof(IsPriorityHighChecked));
        OnPropertyChanged(nameof(HasActiveFilters));

        // The first facet switches "inbox" to "open", so the facets are sent to the service.
        // Removing the last facet switches back. A filter already set to something else is left as
        // it is.
        if (HasFacet)
        {
            if (_activeFilter == "inbox")
            {
                _activeFilter = "open";
            }
        }
        else if (_activeFilter == "open")
        {
            _activeFilter = "inbox";
        }

        UpdateListHeader();
        RefreshNavActivation();
        IsBusy = true;
        try
        {
            await ReloadTasksAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Collapsing a nav section is remembered in _collapsedSections, so the state survives the nav
    /// rebuild after every save.
    /// </summary>
    private void ToggleSection(PlanerNavItemVm? item)
    {
        if (item is null || !item.IsSection || string.IsNullOrEmpty(item.SectionKey))
        {
            return;
        }

        item.IsExpanded = !item.IsExpanded;
        if (item.IsExpanded)
        {
            _collapsedSections.Remove(item.SectionKey);
        }
        else
        {
            _collapsedSections.Add(item.SectionKey);
        }
    }

    /// <summary>
    /// Toggles one list, category or priority facet from a nav item and reloads. Items without the
    /// matching id or priority end the method before any reload.
    /// </summary>
    private async Task ToggleFilterAsync(PlanerNavItemVm? item)
    {
        if (item is null || IsBusy)
        {
            return;
        }

        switch (item.Kind)
        {
            case "list" when item.ListId is { } listId:
                // The checkbox takes ToggleSet's result, so it shows whether the id is now in the
                // set.
                item.IsChecked = ToggleSet(_selectedListIds, listId);
                break;
            case "category" when item.CategoryId is { } categoryId:
                item.IsChecked = ToggleSet(_selectedCategoryIds, categoryId);
                break;
            case "priority" when !string.IsNullOrEmpty(item.Priority):
                item.IsChecked = ToggleSet(_selectedPriorities, item.Priority);
                break;
            default:
                return;
        }

        if (HasFacet)
        {
            if (_activeFilter == "inbox")
            {
                _activeFilter = "open";
            }
        }
        else if (_activeFilter == "open")
        {
            _activeFilter = "inbox";
        }

        UpdateListHeader();
        RefreshNavActivation();
        IsBusy = true;

        try
        {
            await ReloadTasksAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Flips membership and returns the new state. For example, a set {3} with value 3 becomes {}
    /// and returns false; with value 5 it becomes {3, 5} and returns true.
    /// </summary>
    private static bool ToggleSet<T>(HashSet<T> values, T value)
    {
        if (values.Remove(value))
        {
            return false;
        }

        values.Add(value);
        return true;
    }

    /// <summary>
    /// Loads the stored mail settings and opens the mail window. The password box is emptied,
    /// because stored passwords are never put back into it; MailPasswordHint tells whether one
    /// exists.
    /// </summary>
    private async Task ShowMailAsync()
    {
        IsBusy = true;
        try
        {
            EnsureStaticOptions();
            var mail = await _plannerService.GetMailSettingsAsync();
            ApplyMailSettingsView(mail);
            MailPassword = string.Empty;
            Status = "Ustawienia poczty Planera.";
            ShowMailWindow();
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

    private void ShowMailWindow()
    {
        // Set before the window opens, so the mail nav item shows as active and the save and test
        // commands turn on.
        IsMailPanel = true;
        RefreshNavActivation();
        _mailSession.Show(
            this,
            () => new PlanerMailSettingsView(),
            "Poczta Planera",
            () =>
            {
                // The close callback clears the mail state, which deactivates the nav item and
                // disables the mail commands again.
                IsMailPanel = false;
                RefreshNavActivation();
                NotifyCommands();
            },
            520,
            720,
            true,
            false,
            "planer.planer");
        NotifyCommands();
    }

    /// <summary>
    /// Starts a new task in the editor window. Autosave is suppressed during the reset, and the
    /// detail panel is closed first, so none of the cleared fields are written to the task that was
    /// open.
    /// </summary>
    private void BeginNewTask()
    {
        _suppressDetailAutosave = true;
        try
        {
            _editingTaskId = null;
            IsDetailPanelOpen = false;
            // SelectedTask ignores a plain null, so the selection is cleared through the guarded
            // helper.
            ClearTaskSelection();
            ResetEditorFieldsForNew();
            OnPropertyChanged(nameof(CanDeleteTask));
            ShowEditorWindow();
        }
        finally
        {
            _suppressDetailAutosave = false;
        }
    }

    private void EditSelectedTask()
    {
        if (_editingTaskId is null)
        {
            return;
        }

        ShowEditorWindow();
    }

    /// <summary>
    /// Stopping the timer drops a pending autosave of the task being closed. Clearing
    /// _editingTaskId also disables the editing commands.
    /// </summary>
    private void CloseDetailPanel()
    {
        _detailAutosaveTimer.Stop();
        IsDetailPanelOpen = false;
        _editingTaskId = null;
        ClearTaskSelection();
        OnPropertyChanged(nameof(CanDeleteTask));
        NotifyCommands();
    }

    /// <summary>
    /// Resets the shared fields for a new task. A single selected list or category is preselected:
    /// with list facet {4} the list with Id 4 is chosen, while with {4, 9} or none the choice is
    /// left empty.
    /// </summary>
    private void ResetEditorFieldsForNew()
    {
        Title = string.Empty;
        Note = string.Empty;
        DueDate = null;
        DueHour = NoClockPart;
        DueMinute = NoClockPart;
        Priority = "NONE";
        RecurrenceKind = "NONE";
        RecurrenceIntervalText = "1";
        RecurrenceEndDate = null;
        RemindEnabled = false;
        RemindDaysText = "1";
        ClearWeekdays();
        SelectedListOption = _selectedListIds.Count == 1
            ? ListOptions.FirstOrDefault(item => item.Id == _selectedListIds.First())
            : null;
        SelectedCategoryOption = _selectedCategoryIds.Count == 1
            ? CategoryOptions.FirstOrDefault(item => item.Id == _selectedCategoryIds.First())
            : null;
        SelectedFinancialCategory = null;
        // Id 0 is the "none" placeholder that FillOptions puts first in each option list.
        SelectedProjectOption = ProjectOptions.FirstOrDefault(item => item.Id == 0);
        SelectedGoalOption = GoalOptions.FirstOrDefault(item => item.Id == 0);
        SelectedAssetOption = AssetOptions.FirstOrDefault(item => item.Id == 0);
        LinkedTransactions.Clear();
        TransactionCandidates.Clear();
        TxnSearch = string.Empty;
        TxnSearchHint = TxnSearchPrompt;
        BudgetPreview = string.Empty;
        LinkedTotalText = string.Empty;
        EditorError = null;
        OnPropertyChanged(nameof(HasLinkedTransactions));
    }

    /// <summary>
    /// Public way to show a task by id in the detail panel without opening the editor.
    /// </summary>
    public Task OpenTaskByIdAsync(long id) => OpenTaskAsync(id, openEditor: false);

    /// <summary>
    /// Loads one task into the shared fields and opens the detail panel, then optionally the
    /// editor. Every assignment happens with autosave suppressed, so loading never triggers a save.
    /// Errors go to Status, and the fields keep whatever was already assigned.
    /// </summary>
    private async Task OpenTaskAsync(long id, bool openEditor)
    {
        // Opening the same task again keeps the transaction search text and candidates. Linking
        // and unlinking reopen the task, and this keeps them from losing the search.
        var sameTask = _editingTaskId == id;
        if (!sameTask)
        {
            TxnSearch = string.Empty;
            TransactionCandidates.Clear();
            TxnSearchHint = TxnSearchPrompt;
        }

        try
        {
            var detail = await _plannerService.GetTaskAsync(id).ConfigureAwait(true);
            // An unknown id leaves everything as it was, including the previously shown task.
            if (detail is null)
            {
                return;
            }

            _suppressDetailAutosave = true;
            try
            {
                _editingTaskId = detail.Id;
                Title = detail.Title;
                Note = detail.Note ?? string.Empty;
                // DateOnly becomes a midnight DateTime for the date picker. PersistTaskAsync turns
                // it back with DateOnly.FromDateTime.
                DueDate = detail.DueDate?.ToDateTime(TimeOnly.MinValue);
                DueHour = detail.DueTime?.Hour.ToString("00", CultureInfo.InvariantCulture) ?? NoClockPart;
                DueMinute = detail.DueTime?.Minute.ToString("00", CultureInfo.InvariantCulture) ?? NoClockPart;
                Priority = detail.Priority;
                RecurrenceKind = detail.RecurrenceKind;
                RecurrenceIntervalText = detail.RecurrenceInterval.ToString(CultureInfo.InvariantCulture);
                RecurrenceEndDate = detail.RecurrenceEndDate?.ToDateTime(TimeOnly.MinValue);
                RemindEnabled = detail.ReminderEnabled;
                // A task with no stored reminder days shows 1, the same default as a new task.
                RemindDaysText = (detail.ReminderDaysBefore ?? 1).ToString(CultureInfo.InvariantCulture);
                ApplyWeekdays(detail.RecurrenceWeekdaysMask);

                // A missing id selects the Id 0 placeholder. The financial category has no
                // placeholder, so it stays null.
                SelectedListOption = detail.ListId is { } lid
                    ? ListOptions.FirstOrDefault(item => item.Id == lid)
                    : ListOptions.FirstOrDefault(item => item.Id == 0);
                SelectedCategoryOption = detail.CategoryId is { } cid
                    ? CategoryOptions.FirstOrDefault(item => item.Id == cid)
                    : CategoryOptions.FirstOrDefault(item => item.Id == 0);
                SelectedFinancialCategory = detail.FinancialCategoryId is { } fid
                    ? FinancialCategoryOptions.FirstOrDefault(item => item.Id == fid)
                    : null;
                SelectedProjectOption = detail.ProjectId is { } projectId
                    ? ProjectOptions.FirstOrDefault(item => item.Id == projectId)
                    : ProjectOptions.FirstOrDefault(item => item.Id == 0);
                SelectedGoalOption = detail.GoalId is { } goalId
                    ? GoalOptions.FirstOrDefault(item => item.Id == goalId)
                    : GoalOptions.FirstOrDefault(item => item.Id == 0);
                SelectedAssetOption = detail.AssetId is { } assetId
                    ? AssetOptions.FirstOrDefault(item => item.Id == assetId)
                    : AssetOptions.FirstOrDefault(item => item.Id == 0);

                LinkedTransactions.Clear();
                foreach (var link in detail.LinkedTransactions)
                {
                    LinkedTransactions.Add(link);
                }

                LinkedTotalText = $"{detail.LinkedTransactionsTotal.ToString("N2", Pl)} {detail.LinkedTransactionsCurrency}";
                // Filled only when a planned budget exists. For example, plan 500 with no actual
                // and no currency reads as plan 500.00, realization 0.00, PLN.
                BudgetPreview = detail.BudgetPlanned is { } planned
                    ? $"Budżet: plan {planned:N2} / realizacja {detail.BudgetActual ?? 0:N2} {detail.BudgetCurrency ?? "PLN"}"
                    : string.Empty;

                EditorError = null;
                IsDetailPanelOpen = true;
                OnPropertyChanged(nameof(CanDeleteTask));
                OnPropertyChanged(nameof(HasLinkedTransactions));
                OnPropertyChanged(nameof(DetailCompleteLabel));
            }
            finally
            {
                _suppressDetailAutosave = false;
            }

            // With the editor staying open, an existing search for the same task is run again, so
            // the candidates reflect the link that was just added or removed.
            if (sameTask && !string.IsNullOrWhiteSpace(TxnSearch) && openEditor)
            {
                await SearchTransactionsAsync().ConfigureAwait(true);
            }

            if (openEditor)
            {
                ShowEditorWindow();
            }
        }
        catch (Exception ex)
        {
            Status = "Błąd: " + ex.Message;
        }
    }

    /// <summary>
    /// Autosave applies only to an existing task shown in the open panel, with the editor closed,
    /// nothing busy and no programmatic load in progress. Edits made in the editor window are saved
    /// by its own command instead.
    /// </summary>
    private void ScheduleDetailAutosave()
    {
        if (_suppressDetailAutosave || IsEditorOpen || !IsDetailPanelOpen || _editingTaskId is null || IsBusy)
        {
            return;
        }

        // Stop and Start restart the interval. Three edits 100 ms apart give one save, 400 ms
        // after the last edit.
        _detailAutosaveTimer.Stop();
        _detailAutosaveTimer.Start();
    }

    /// <summary>
    /// The same conditions are checked again at tick time, because the editor may have opened or a
    /// save may have started since the timer was scheduled.
    /// </summary>
    private Task SaveDetailAsync()
    {
        if (_suppressDetailAutosave || IsEditorOpen || !IsDetailPanelOpen || _editingTaskId is null || IsBusy)
        {
            return Task.CompletedTask;
        }

        return PersistTaskAsync(closeEditor: false);
    }

    private Task SaveTaskFromEditorAsync() => PersistTaskAsync(closeEditor: true);

    /// <summary>
    /// Creates a task from the quick-add box with only a title. A single selected list or category
    /// is used as its list or category, as in ResetEditorFieldsForNew. After saving, the box is
    /// cleared and the nav and list reload.
    /// </summary>
    private async Task QuickAddTaskAsync()
    {
        var title = QuickAddTitle.Trim();
        if (string.IsNullOrWhiteSpace(title) || IsBusy)
        {
            return;
        }

        IsBusy = true;
        EditorError = null;
        try
        {
            var draft = new PlannerTaskDraft(
                Id: null,
                Title: title,
                ListId: _selectedListIds.Count == 1 ? _selectedListIds.First() : null,
                CategoryId: _selectedCategoryIds.Count == 1 ? _selectedCategoryIds.First() : null,
                FinancialCategoryId: null,
                Priority: "NONE",
                DueDate: null,
                Note: null,
                RecurrenceKind: "NONE",
                RecurrenceInterval: 1,
                RecurrenceWeekdaysMask: null,
                ReminderEnabled: false,
                ReminderDaysBefore: null);

            await _plannerService.SaveTaskAsync(draft).ConfigureAwait(true);
            QuickAddTitle = string.Empty;
            Status = "Dodano sprawę.";
            await ReloadNavAndTasksAsync().ConfigureAwait(true);
        }
        catch (PlannerValidationException ex)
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
    /// The panel's complete button reuses the row toggle for the selected task, so a completed task
    /// is un-completed instead.
    /// </summary>
    private async Task MarkCompleteFromPanelAsync()
    {
        if (SelectedTask is null)
        {
            return;
        }

        await ToggleCompleteAsync(SelectedTask).ConfigureAwait(true);
    }

    /// <summary>
    /// Builds a draft from the shared fields and saves it, shared by autosave (closeEditor false)
    /// and the editor's save button (true). Validation problems end the method with EditorError set
    /// and nothing sent. Service validation errors also set EditorError; other exceptions only set
    /// Status.
    /// </summary>
    private async Task PersistTaskAsync(bool closeEditor)
    {
        IsBusy = true;
        EditorError = null;

        try
        {
            DateOnly? due = DueDate is { } cal ? DateOnly.FromDateTime(cal) : null;
            if (!TryReadDueTime(out var dueTime, out var dueTimeError))
            {
                EditorError = dueTimeError;
                return;
            }

            // A time needs a date. A picked 14:30 without a date is rejected, while a date without
            // a time is fine.
            if (due is null && dueTime is not null)
            {
                EditorError = "Ustaw datę terminu, aby zapisać godzinę.";
                return;
            }

            // Bad or non-positive intervals silently become 1: "0", "-2" and "abc" all save as 1,
            // and " 3 " saves as 3.
            if (!int.TryParse(RecurrenceIntervalText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var interval) || interval < 1)
            {
                interval = 1;
            }

            // Reminder days are read only when reminders are on. Then "0" is accepted, while "-1"
            // or "x" stop the save with an error.
            int? remindDays = null;
            if (RemindEnabled)
            {
                if (!int.TryParse(RemindDaysText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedRemind)
                    || parsedRemind < 0)
                {
                    EditorError = "Liczba dni przypomnienia musi być ≥ 0.";
                    return;
                }

                remindDays = parsedRemind;
            }

            // Placeholder selections (Id 0) and empty selections both become null ids, through the
            // { Id: > 0 } patterns.
            var draft = new PlannerTaskDraft(
                Id: _editingTaskId,
                Title: Title,
                ListId: SelectedListOption is { Id: > 0 } list ? list.Id : null,
                CategoryId: SelectedCategoryOption is { Id: > 0 } cat ? cat.Id : null,
                FinancialCategoryId: SelectedFinancialCategory?.Id,
                Priority: Priority,
                DueDate: due,
                Note: Note,
                RecurrenceKind: RecurrenceKind,
                RecurrenceInterval: interval,
                RecurrenceWeekdaysMask: BuildWeekdaysMask(),
                ReminderEnabled: RemindEnabled,
                ReminderDaysBefore: remindDays,
                DueTime: dueTime,
                RecurrenceEndDate: RecurrenceEndDate is { } end ? DateOnly.FromDateTime(end) : null,
                ProjectId: SelectedProjectOption is { Id: > 0 } project ? project.Id : null,
                GoalId: SelectedGoalOption is { Id: > 0 } goal ? (int?)goal.Id : null,
                AssetId: SelectedAssetOption is { Id: > 0 } asset ? asset.Id : null);

            var saved = await _plannerService.SaveTaskAsync(draft).ConfigureAwait(true);
            // A new task takes its saved id here, so later saves from the same panel update it
            // instead of creating another.
            _editingTaskId = saved.Id;
            Status = "Zapisano sprawę.";
            await ReloadNavAndTasksAsync().ConfigureAwait(true);

            // After an editor save the editor closes and, if the panel is open, the panel reloads
            // the stored task, so it shows any values the service normalized.
            if (closeEditor)
            {
                CloseEditor();
                if (IsDetailPanelOpen)
                {
                    await OpenTaskAsync(saved.Id, openEditor: false).ConfigureAwait(true);
                    ReselectTask(saved.Id);
                }
            }
            else
            {
                // Autosave path: the reload has rebuilt the row objects, so the highlight is moved
                // to the new row for the same id without reloading the detail.
                ReselectTask(saved.Id);
            }
        }
        catch (PlannerValidationException ex)
        {
            EditorError = ex.Message;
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
    /// Finds the row with this id in the visible list, then in the sections, then in the unfiltered
    /// rows. It sets the backing field and raises the change itself, so the setter's OpenTaskAsync
    /// call doesn't run. An id not found leaves the selection unchanged.
    /// </summary>
    private void ReselectTask(long id)
    {
        var match = Tasks.FirstOrDefault(t => t.Id == id)
             ?? TaskSections.SelectMany(s => s.Tasks).FirstOrDefault(t => t.Id == id)
             ?? _loadedTasks.FirstOrDefault(t => t.Id == id);
        if (match is null)
        {
            return;
        }

        _clearingTaskSelection = true;
        try
        {
            _selectedTask = match;
            OnPropertyChanged(nameof(SelectedTask));
        }
        finally
        {
            _clearingTaskSelection = false;
        }
    }

    /// <summary>
    /// Deletes the open task, or else the selected row, after a confirmation dialog. Cancelling the
    /// dialog changes nothing.
    /// </summary>
    private async Task DeleteTaskAsync()
    {
        var targetId = _editingTaskId ?? SelectedTask?.Id;
        if (targetId is null)
        {
            return;
        }

        var result = ConfirmDialog.Delete(
            "Powiązania z transakcjami zostaną odłączone.",
            "Usunąć sprawę?",
            null,
            null,
            null,
            null,
            "Tej operacji nie można cofnąć.",
            null,
            "Portfel: ",
            true,
            null,
            false);
        if (!result)
        {
            return;
        }

        IsBusy = true;
        try
        {
            await _plannerService.DeleteTaskAsync(targetId.Value).ConfigureAwait(true);
            _editingTaskId = null;
            IsDetailPanelOpen = false;
            // The field is cleared directly, because the property setter ignores null outside
            // ClearTaskSelection.
            if (_selectedTask is not null)
            {
                _selectedTask = null;
                OnPropertyChanged(nameof(SelectedTask));
            }

            CloseEditor();
            Status = "Usunięto sprawę.";
            await ReloadNavAndTasksAsync().ConfigureAwait(true);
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
    /// Completes an open row or un-completes a completed one, showing the service's message or a
    /// default. It then reloads everything.
    /// </summary>
    private async Task ToggleCompleteAsync(PlanerTaskRowVm? row)
    {
        if (row is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            if (row.IsCompleted)
            {
                var undo = await _plannerService.UncompleteTaskAsync(row.Id).ConfigureAwait(true);
                Status = undo.Message ?? "Cofnięto realizację.";
            }
            else
            {
                var result = await _plannerService.CompleteTaskAsync(row.Id).ConfigureAwait(true);
                Status = result.Message ?? "Oznaczono jako zrealizowane.";
            }

            await ReloadNavAndTasksAsync().ConfigureAwait(true);
            // If the panel shows this task, it is reloaded when the row is still visible and
            // closed otherwise. For example, completing a task on the all tab moves it into the
            // completed set, so the panel closes.
            if (IsDetailPanelOpen && _editingTaskId == row.Id)
            {
                if (Tasks.Any(t => t.Id == row.Id)
                    || TaskSections.SelectMany(s => s.Tasks).Any(t => t.Id == row.Id))
                {
                    await OpenTaskAsync(row.Id, openEditor: false).ConfigureAwait(true);
                    ReselectTask(row.Id);
                }
                else
                {
                    CloseDetailPanel();
                }
            }

            OnPropertyChanged(nameof(DetailCompleteLabel));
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
    /// Only one composer shows at a time. The other one is hidden and its draft cleared, and the
    /// lists section is expanded so the input is visible.
    /// </summary>
    private void ShowListComposer()
    {
        ExpandSection("lists");
        IsCategoryComposerVisible = false;
        CategoryNameDraft = string.Empty;
        IsListComposerVisible = true;
        ListNameDraft = string.Empty;
    }

    private void ShowCategoryComposer()
    {
        ExpandSection("categories");
        IsListComposerVisible = false;
        ListNameDraft = string.Empty;
        IsCategoryComposerVisible = true;
        CategoryNameDraft = string.Empty;
    }

    /// <summary>
    /// The key is removed from _collapsedSections first, so the section also stays expanded after
    /// the next nav rebuild.
    /// </summary>
    private void ExpandSection(string sectionKey)
    {
        _collapsedSections.Remove(sectionKey);
        var section = NavItems.FirstOrDefault(item => item.IsSection && item.SectionKey == sectionKey);
        if (section is not null)
        {
            section.IsExpanded = true;
        }
    }

    /// <summary>
    /// The command predicate blocks empty or whitespace names. The draft is sent as typed, and any
    /// trimming is left to the service.
    /// </summary>
    private async Task AddListAsync()
    {
        IsBusy = true;
        try
        {
            await _plannerService.SaveListAsync(new PlannerListDraft(null, ListNameDraft, null, 0, false)).ConfigureAwait(true);
            ListNameDraft = string.Empty;
            IsListComposerVisible = false;
            Status = "Dodano listę.";
            await ReloadNavAndTasksAsync().ConfigureAwait(true);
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

    private async Task AddCategoryAsync()
    {
        IsBusy = true;
        try
        {
            await _plannerService.SaveCategoryAsync(new PlannerCategoryDraft(null, CategoryNameDraft, null, 0, false)).ConfigureAwait(true);
            CategoryNameDraft = string.Empty;
            IsCategoryComposerVisible = false;
            Status = "Dodano kategorię.";
            await ReloadNavAndTasksAsync().ConfigureAwait(true);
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
    /// Links a found transaction to the open task, then reloads the task so the linked list and
    /// total update. The editor is kept open if it was open.
    /// </summary>
    private async Task LinkTransactionAsync(PlannerTransactionCandidate? candidate)
    {
        if (candidate is null || _editingTaskId is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            await _plannerService.LinkTransactionAsync(_editingTaskId.Value, candidate.Id).ConfigureAwait(true);
            Status = "Powiązano wydatek.";
            await OpenTaskAsync(_editingTaskId.Value, openEditor: IsEditorOpen).ConfigureAwait(true);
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

    private async Task UnlinkTransactionAsync(PlannerLinkedTransaction? link)
    {
        if (link is null || _editingTaskId is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            await _plannerService.UnlinkTransactionAsync(_editingTaskId.Value, link.Id).ConfigureAwait(true);
            Status = "Odłączono wydatek.";
            await OpenTaskAsync(_editingTaskId.Value, openEditor: IsEditorOpen).ConfigureAwait(true);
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
    /// An empty query clears the candidates and restores the prompt without calling the service.
    /// The search doesn't set IsBusy. On error, the previous candidates stay and the message goes
    /// to Status.
    /// </summary>
    private async Task SearchTransactionsAsync()
    {
        if (string.IsNullOrWhiteSpace(TxnSearch))
        {
            TransactionCandidates.Clear();
            TxnSearchHint = TxnSearchPrompt;
            return;
        }

        try
        {
            var candidates = await _plannerService.SearchTransactionsAsync(TxnSearch).ConfigureAwait(true);
            TransactionCandidates.Clear();
            foreach (var candidate in candidates)
            {
                TransactionCandidates.Add(candidate);
            }

            TxnSearchHint = candidates.Count == 0
                ? "Brak wydatków dla podanej nazwy lub kwoty."
                : string.Empty;
        }
        catch (Exception ex)
        {
            Status = "Błąd: " + ex.Message;
        }
    }

    /// <summary>
    /// Saves the mail settings and closes the mail window. A port that doesn't parse stops with a
    /// status message, while bad or negative "days before" silently becomes 1.
    /// </summary>
    private async Task SaveMailAsync()
    {
        IsBusy = true;
        try
        {
            if (!int.TryParse(MailPort.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var port))
            {
                Status = "Błąd: nieprawidłowy port SMTP.";
                return;
            }

            if (!int.TryParse(MailDaysBefore.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var daysBefore) || daysBefore < 0)
            {
                daysBefore = 1;
            }

            // Kept because ApplyMailSettingsView overwrites MailSecurity with the saved value, and
            // the status message compares the two.
            var requestedSecurity = MailSecurity;
            var mail = new PlannerMailSettingsDraft(
                MailEnabled,
                MailHost,
                port,
                MailSecurity,
                MailUsername,
                string.IsNullOrEmpty(MailPassword) ? null : MailPassword,
                MailFrom,
                MailTo,
                daysBefore,
                MailOnDue,
                MailOverdue);

            var saved = await _plannerService.SaveMailSettingsAsync(mail).ConfigureAwait(true);
            ApplyMailSettingsView(saved);
            MailPassword = string.Empty;
            // If the saved security differs from the one chosen, the status names the value
            // actually used and its port. For example, it names SSL for port 465 when STARTTLS was
            // selected.
            Status = string.Equals(saved.Security, requestedSecurity, StringComparison.OrdinalIgnoreCase)
                ? "Zapisano ustawienia poczty."
                : $"Zapisano ustawienia poczty (zabezpieczenie ustawione na {SecurityLabel(saved.Security)} dla portu {saved.Port}).";
            System.Windows.MessageBox.Show(
                "Zapisano konfigurację",
                "Poczta Planera",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            _mailSession.Close();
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
    /// Saves the current form before sending, so the test uses the values on screen. Like a real
    /// save, it also clears the password box.
    /// </summary>
    private async Task SendTestMailAsync()
    {
        IsBusy = true;
        try
        {
            if (!int.TryParse(MailPort.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var port))
            {
                Status = "Błąd: nieprawidłowy port SMTP.";
                return;
            }

            if (!int.TryParse(MailDaysBefore.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var daysBefore) || daysBefore < 0)
            {
                daysBefore = 1;
            }

            var mail = new PlannerMailSettingsDraft(
                MailEnabled,
                MailHost,
                port,
                MailSecurity,
                MailUsername,
                string.IsNullOrEmpty(MailPassword) ? null : MailPassword,
                MailFrom,
                MailTo,
                daysBefore,
                MailOnDue,
                MailOverdue);

            var saved = await _plannerService.SaveMailSettingsAsync(mail).ConfigureAwait(true);
            ApplyMailSettingsView(saved);
            MailPassword = string.Empty;
            var (ok, message) = await _plannerService.SendTestMailAsync().ConfigureAwait(true);
            Status = ok ? message : "Błąd: " + message;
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
    /// Copies stored settings into the form. MailPort is assigned before MailSecurity, so the
    /// stored security replaces anything the port setter suggested.
    /// </summary>
    private void ApplyMailSettingsView(PlannerMailSettingsView mail)
    {
        MailEnabled = mail.IsEnabled;
        MailHost = mail.Host;
        MailPort = mail.Port.ToString(CultureInfo.InvariantCulture);
        MailSecurity = mail.Security;
        MailUsername = mail.Username ?? string.Empty;
        MailFrom = mail.FromAddress ?? string.Empty;
        MailTo = mail.ToAddress ?? string.Empty;
        MailDaysBefore = mail.DefaultDaysBefore.ToString(CultureInfo.InvariantCulture);
        MailOnDue = mail.SendOnDueDate;
        MailOverdue = mail.SendOnceOverdue;
        MailPasswordHint = mail.HasPassword ? "Hasło zapisane (pozostaw puste, aby nie zmieniać)." : string.Empty;
    }

    /// <summary>
    /// Adjusts the security choice to the standard SMTP ports, but only away from weaker choices.
    /// Port 465 with NONE or STARTTLS becomes SSL, and 587 with NONE becomes STARTTLS. SSL on 587,
    /// any other port, and text that doesn't parse stay unchanged.
    /// </summary>
    private void SuggestMailSecurityForPort(string? portText)
    {
        if (!int.TryParse(portText?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var port))
        {
            return;
        }

        if (port == 465 && (string.Equals(MailSecurity, "NONE", StringComparison.OrdinalIgnoreCase)
            || string.Equals(MailSecurity, "STARTTLS", StringComparison.OrdinalIgnoreCase)))
        {
            MailSecurity = "SSL";
        }
        else if (port == 587 && string.Equals(MailSecurity, "NONE", StringComparison.OrdinalIgnoreCase))
        {
            MailSecurity = "STARTTLS";
        }
    }

    /// <summary>
    /// Status label for a security code. Codes other than SSL and STARTTLS, including NONE, read as
    /// "Brak".
    /// </summary>
    private static string SecurityLabel(string code) => code.Trim().ToUpperInvariant() switch
    {
        "SSL" => "SSL",
        "STARTTLS" => "STARTTLS",
        _ => "Brak"
    };

    /// <summary>
    /// Full refresh after any change that can affect counts or options: the nav tree (with pruned
    /// facets), the dropdown options, then the task list.
    /// </summary>
    private async Task ReloadNavAndTasksAsync()
    {
        var options = await _plannerService.GetFormOptionsAsync().ConfigureAwait(true);
        RebuildNav(options.Lists, options.Categories);
        FillOptions(options);
        await ReloadTasksAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Fetches open and completed rows every time, so all five tab counts stay current whichever
    /// tab is shown. The inbox filter sends null facets, so a stale facet set can't narrow the
    /// inbox.
    /// </summary>
    private async Task ReloadTasksAsync()
    {
        var listIds = _activeFilter == "inbox" ? null : _selectedListIds;
        var categoryIds = _activeFilter == "inbox" ? null : _selectedCategoryIds;
        var priorities = _activeFilter == "inbox" ? null : _selectedPriorities;

        // The status passed is "open" when any facet is selected and "inbox" otherwise, based on
        // the sets themselves.
        var openRows = await _plannerService
            .ListTasksAsync(HasFacet ? "open" : "inbox", listIds, categoryIds, priorities)
            .ConfigureAwait(true);

        var completedRows = await _plannerService
            .ListTasksAsync(TabCompleted, listIds, categoryIds, priorities)
            .ConfigureAwait(true);

        UpdateTabCounts(openRows, completedRows.Count);
        // Only the rows of the active set are kept. The other result is used only for its count.
        var rows = ActiveTab == TabCompleted ? completedRows : openRows;

        _loadedTasks.Clear();
        foreach (var row in rows)
        {
            _loadedTasks.Add(new PlanerTaskRowVm(row));
        }

        ApplyTaskSearch();
        RefreshInboxBadge();
    }

    /// <summary>
    /// Counts come from the open rows before search, so typing a search doesn't change the tab
    /// badges. A task without a due date is counted only in All. For example, on the 10th, rows due
    /// the 9th, the 10th, the 12th and none give All 4, Today 1, Overdue 1, Upcoming 1.
    /// </summary>
    private void UpdateTabCounts(IReadOnlyList<PlannerTaskListItem> openRows, int completedCount)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        TabAllCount = openRows.Count;
        TabTodayCount = openRows.Count(row => row.DueDate == today);
        TabOverdueCount = openRows.Count(row => row.DueDate is { } due && due < today);
        TabUpcomingCount = openRows.Count(row => row.DueDate is { } due && due > today);
        TabCompletedCount = completedCount;
        InboxBadgeCount = openRows.Count;
    }

    private void RefreshInboxBadge()
    {
        var inbox = NavItems.FirstOrDefault(item => item.Kind == "inbox");
        if (inbox is not null)
        {
            inbox.BadgeCount = InboxBadgeCount;
        }
    }

    /// <summary>
    /// Shared by the three search setters and ClearTaskSearch: it refreshes the search flag and
    /// clear command, then re-filters.
    /// </summary>
    private void NotifyTaskSearchChanged()
    {
        OnPropertyChanged(nameof(HasTaskSearch));
        ClearTaskSearchCommand.NotifyCanExecuteChanged();
        ApplyTaskSearch();
    }

    /// <summary>
    /// Writes the backing fields directly and notifies once at the end, so the list is filtered
    /// once and not three times.
    /// </summary>
    private void ClearTaskSearch()
    {
        _taskSearchText = string.Empty;
        _taskSearchDateFrom = null;
        _taskSearchDateTo = null;
        OnPropertyChanged(nameof(TaskSearchText));
        OnPropertyChanged(nameof(TaskSearchDateFrom));
        OnPropertyChanged(nameof(TaskSearchDateTo));
        NotifyTaskSearchChanged();
    }

    /// <summary>
    /// Produces the visible list from _loadedTasks: search, then tab, then sort. It also updates
    /// the count text and rebuilds the sections from the result.
    /// </summary>
    private void ApplyTaskSearch()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var filtered = _loadedTasks
            .Where(MatchesTaskSearch)
            .Where(task => MatchesActiveTab(task, today));

        // Ascending: earliest date first, undated tasks last, and tasks without a time after timed
        // ones on the same day. Descending: dated tasks first, latest date first, and untimed
        // tasks last within a day. Ties sort by title, case-insensitive, in Polish order. For
        // example, ascending gives the 3rd at 09:00, the 3rd untimed, the 5th, then undated.
        filtered = SortDueAscending
            ? filtered
                .OrderBy(task => task.DueDate ?? DateOnly.MaxValue)
                .ThenBy(task => task.DueTime ?? TimeOnly.MaxValue)
                .ThenBy(task => task.Title, StringComparer.Create(Pl, ignoreCase: true))
            : filtered
                .OrderByDescending(task => task.DueDate.HasValue)
                .ThenByDescending(task => task.DueDate ?? DateOnly.MinValue)
                .ThenByDescending(task => task.DueTime ?? TimeOnly.MinValue)
                .ThenBy(task => task.Title, StringComparer.Create(Pl, ignoreCase: true));

        var visible = filtered.ToList();
        Tasks.Clear();
        foreach (var row in visible)
        {
            Tasks.Add(row);
        }

        // With a search active the text shows visible out of loaded, such as "3 z 10 spraw".
        // Otherwise it shows the visible count alone.
        CountText = HasTaskSearch
            ? $"{visible.Count} z {_loadedTasks.Count} spraw"
            : FormatActiveCount(visible.Count);

        OnPropertyChanged(nameof(HasActiveFilters));
        RebuildTaskSections();
    }

    /// <summary>
    /// 1 uses the singular form; every other count, 0 included, uses the plural form.
    /// </summary>
    private static string FormatActiveCount(int count)
    {
        return count == 1
            ? "1 aktywna sprawa"
            : $"{count} aktywnych spraw";
    }

    /// <summary>
    /// The completed and all tabs show every loaded row, because the completed set is already
    /// selected by the reload. The other tabs compare the due date with today, and undated tasks
    /// show only under all.
    /// </summary>
    private bool MatchesActiveTab(PlanerTaskRowVm task, DateOnly today)
    {
        if (ActiveTab is TabCompleted or TabAll)
        {
            return true;
        }

        if (ActiveTab == TabToday)
        {
            return task.DueDate == today;
        }

        if (ActiveTab == TabOverdue)
        {
            return task.DueDate is { } due && due < today;
        }

        if (ActiveTab == TabUpcoming)
        {
            return task.DueDate is { } due && due > today;
        }

        return true;
    }

    /// <summary>
    /// Title text must appear anywhere in the title, ignoring case under Polish rules. Once any
    /// date bound is set, undated tasks are excluded. Both bounds form an inclusive range, swapped
    /// if reversed, so the 20th to the 10th works like the 10th to the 20th. A single bound matches
    /// that exact day only: from the 5th alone shows only tasks due the 5th.
    /// </summary>
    private bool MatchesTaskSearch(PlanerTaskRowVm task)
    {
        if (!string.IsNullOrWhiteSpace(_taskSearchText))
        {
            var needle = _taskSearchText.Trim();
            if (Pl.CompareInfo.IndexOf(task.Title, needle, CompareOptions.IgnoreCase) < 0)
            {
                return false;
            }
        }

        if (_taskSearchDateFrom is null && _taskSearchDateTo is null)
        {
            return true;
        }

        if (task.DueDate is not { } due)
        {
            return false;
        }

        var from = _taskSearchDateFrom is { } fromDate
            ? DateOnly.FromDateTime(fromDate)
            : (DateOnly?)null;
        var to = _taskSearchDateTo is { } toDate
            ? DateOnly.FromDateTime(toDate)
            : (DateOnly?)null;

        if (from is { } lower && to is { } upper)
        {
            if (lower > upper)
            {
                (lower, upper) = (upper, lower);
            }

            return due >= lower && due <= upper;
        }

        var single = from ?? to;
        return single is { } day && due == day;
    }

    /// <summary>
    /// Groups the visible rows into due-date sections. This applies only on the all tab without
    /// facets, or whenever the filter is "inbox"; the other tabs and faceted views show a flat
    /// list.
    /// </summary>
    private void RebuildTaskSections()
    {
        TaskSections.Clear();

        var sectioned = ActiveTab == TabAll && (_activeFilter == "inbox" || !HasFacet);
        if (ActiveTab is TabToday or TabOverdue or TabUpcoming or TabCompleted)
        {
            sectioned = false;
        }

        UseTaskSections = sectioned;
        if (!sectioned)
        {
            return;
        }

        var today = DateOnly.FromDateTime(DateTime.Today);
        // Tasks is already sorted, so each section keeps that order.
        var grouped = Tasks
            .GroupBy(task => GetDueBucket(task.DueDate, today))
            .ToDictionary(group => group.Key, group => group.ToList());

        foreach (var key in InboxBucketOrder)
        {
            if (!grouped.TryGetValue(key, out var rows) || rows.Count == 0)
            {
                continue;
            }

            // A search expands every section, so no match is hidden. Without one, a choice the
            // user made is used; failing that, overdue, today and tomorrow open and later buckets
            // start collapsed.
            var expanded = HasTaskSearch
                || (_taskSectionExpanded.TryGetValue(key, out var explicitlyExpanded)
                    ? explicitlyExpanded
                    : key is BucketToday or BucketTomorrow or BucketOverdue);

            var section = new PlanerTaskSectionVm(key, InboxBucketTitle(key, today), expanded, rows.Count);
            foreach (var row in rows)
            {
                section.Tasks.Add(row);
            }

            TaskSections.Add(section);
        }
    }

    /// <summary>
    /// The user's choice is stored by bucket key, so it outlives the section objects rebuilt on
    /// each filter pass.
    /// </summary>
    private void ToggleTaskSection(PlanerTaskSectionVm? section)
    {
        if (section is null)
        {
            return;
        }

        section.IsExpanded = !section.IsExpanded;
        _taskSectionExpanded[section.Key] = section.IsExpanded;
    }

    private void ExpandAllTaskSections()
    {
        foreach (var section in TaskSections)
        {
            section.IsExpanded = true;
            _taskSectionExpanded[section.Key] = true;
        }
    }

    private void CollapseAllTaskSections()
    {
        foreach (var section in TaskSections)
        {
            section.IsExpanded = false;
            _taskSectionExpanded[section.Key] = false;
        }
    }

    /// <summary>
    /// Opens the null guard in SelectedTask for one assignment. Without it, clearing the selection
    /// would be ignored.
    /// </summary>
    private void ClearTaskSelection()
    {
        _clearingTaskSelection = true;
        try
        {
            SelectedTask = null;
        }
        finally
        {
            _clearingTaskSelection = false;
        }
    }

    /// <summary>
    /// Assigns a due date to a section, checked in this order: none, past, today, tomorrow, through
    /// Sunday, through month end, later. On Wednesday the 10th of a 30-day month, the 11th is
    /// tomorrow, the 14th (Sunday) is this week, the 20th is this month and the 2nd of the next
    /// month is later. Because the week is checked first, days of the current week in the next
    /// month still count as this week.
    /// </summary>
    internal static string GetDueBucket(DateOnly? due, DateOnly today)
    {
        if (due is not { } d)
        {
            return BucketNoDue;
        }

        if (d < today)
        {
            return BucketOverdue;
        }

        if (d == today)
        {
            return BucketToday;
        }

        if (d == today.AddDays(1))
        {
            return BucketTomorrow;
        }

        var endOfWeek = EndOfWeekSunday(today);
        if (d <= endOfWeek)
        {
            return BucketThisWeek;
        }

        var endOfMonth = new DateOnly(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month));
        if (d <= endOfMonth)
        {
            return BucketThisMonth;
        }

        return BucketLater;
    }

    /// <summary>
    /// Days until Sunday, where DayOfWeek gives Sunday 0: Monday gives 6, Saturday 1 and Sunday 0.
    /// A Sunday is thus its own week end, and on a Sunday only today and tomorrow are nearer than
    /// this month.
    /// </summary>
    private static DateOnly EndOfWeekSunday(DateOnly day)
    {
        var offset = (7 - (int)day.DayOfWeek) % 7;
        return day.AddDays(offset);
    }

    /// <summary>
    /// Section titles. Only the today title carries the date, in Polish day-and-month form; unknown
    /// keys fall to the no-due-date title.
    /// </summary>
    private static string InboxBucketTitle(string key, DateOnly today) => key switch
    {
        BucketOverdue => "Zaległe",
        BucketToday => "Dzisiaj — " + today.ToString("d MMMM", Pl),
        BucketTomorrow => "Jutro",
        BucketThisWeek => "W tym tygodniu",
        BucketThisMonth => "W tym miesiącu",
        BucketLater => "Dalsze terminy",
        _ => "Bez terminu"
    };

    /// <summary>
    /// Rebuilds the whole navigation tree from fresh lists and categories: inbox, the lists
    /// section, the categories section, then mail settings. Archived entries are left out, and
    /// checked states come from the facet sets.
    /// </summary>
    private void RebuildNav(IReadOnlyList<PlannerListItem> lists, IReadOnlyList<PlannerCategoryItem> categories)
    {
        _navLists = lists;
        _navCategories = categories;

        // Drops selected ids that no longer match a non-archived entry. With list 7 archived or
        // deleted, id 7 is removed from the facet so it can't filter invisibly.
        _selectedListIds.RemoveWhere(id => lists.All(list => list.IsArchived || list.Id != id));
        _selectedCategoryIds.RemoveWhere(id => categories.All(category => category.IsArchived || category.Id != id));

        // If pruning removed the last facet, the view falls back to the inbox.
        if (!HasFacet && _activeFilter == "open")
        {
            _activeFilter = "inbox";
        }

        NavItems.Clear();
        NavItems.Add(new PlanerNavItemVm(
            "inbox",
            "Skrzynka",
            "\uE715",
            null,
            null,
            null,
            null,
            false,
            false,
            false,
            _activeFilter == "inbox" && !HasFacet,
            InboxBadgeCount));

        var listSection = CreateSection("lists", "Listy");
        foreach (var list in lists.Where(item => !item.IsArchived))
        {
            listSection.Children.Add(new PlanerNavItemVm(
                "list",
                list.Name,
                "\uE8FD",
                null,
                list.Id,
                null,
                null,
                false,
                true,
                _selectedListIds.Contains(list.Id),
                false,
                list.OpenTaskCount));
        }

        NavItems.Add(listSection);

        var categorySection = CreateSection("categories", "Kategorie");
        foreach (var category in categories.Where(item => !item.IsArchived))
        {
            categorySection.Children.Add(new PlanerNavItemVm(
                "category",
                category.Name,
                "\uE8EC",
                null,
                null,
                category.Id,
                null,
                false,
                true,
                _selectedCategoryIds.Contains(category.Id),
                false,
                category.OpenTaskCount));
        }

        NavItems.Add(categorySection);

        NavItems.Add(new PlanerNavItemVm(
            "mail",
            "Ustawienia poczty",
            "\uE715",
            null,
            null,
            null,
            null,
            false,
            false,
            false,
            IsMailPanel,
            0));

        UpdateListHeader();
    }

    /// <summary>
    /// Section header item. Its expanded state comes from _collapsedSections, so a collapsed
    /// section stays collapsed after a rebuild.
    /// </summary>
    private PlanerNavItemVm CreateSection(string sectionKey, string label)
    {
        return new PlanerNavItemVm(
            "section",
            label,
            string.Empty,
            sectionKey,
            null,
            null,
            null,
            true,
            !_collapsedSections.Contains(sectionKey),
            false,
            false,
            0);
    }

    /// <summary>
    /// True when any list, category or priority is selected. This, not _activeFilter alone, decides
    /// the status sent on reload.
    /// </summary>
    private bool HasFacet => _selectedListIds.Count > 0 || _selectedCategoryIds.Count > 0 || _selectedPriorities.Count > 0;

    /// <summary>
    /// Clears all three sets and unticks every child item in the nav sections, so the checkboxes
    /// match the now empty sets.
    /// </summary>
    private void ClearFacets()
    {
        _selectedListIds.Clear();
        _selectedCategoryIds.Clear();
        _selectedPriorities.Clear();
        foreach (var section in NavItems.Where(item => item.IsSection))
        {
            foreach (var child in section.Children)
            {
                child.IsChecked = false;
            }
        }

        OnPropertyChanged(nameof(IsPriorityLowChecked));
        OnPropertyChanged(nameof(IsPriorityMediumChecked));
        OnPropertyChanged(nameof(IsPriorityHighChecked));
        OnPropertyChanged(nameof(HasActiveFilters));
    }

    /// <summary>
    /// Only the inbox (when no facet is selected) and the mail item can show as active. List and
    /// category items show selection through their checkboxes instead.
    /// </summary>
    private void RefreshNavActivation()
    {
        foreach (var item in NavItems)
        {
            item.IsActive = item.Kind switch
            {
                "inbox" => _activeFilter == "inbox" && !HasFacet,
                "mail" => IsMailPanel,
                _ => false
            };
        }
    }

    /// <summary>
    /// Tab names take precedence. On the all or completed... on the all tab the header is the inbox
    /// title without facets, otherwise a summary of the facets.
    /// </summary>
    private void UpdateListHeader()
    {
        ListHeader = ActiveTab switch
        {
            TabToday => "Dzisiaj",
            TabOverdue => "Zaległe",
            TabUpcoming => "Nadchodzące",
            TabCompleted => "Zrealizowane",
            _ when _activeFilter == "inbox" && !HasFacet => "Skrzynka",
            _ => BuildFacetHeader()
        };
    }

    /// <summary>
    /// Joins one part per facet type: a single item by name, several by count. For example, one
    /// list named Home and two priorities give "Home · Priorytety (2)". An id missing from
    /// _navLists falls back to the generic word.
    /// </summary>
    private string BuildFacetHeader()
    {
        var parts = new List<string>();
        if (_selectedListIds.Count == 1)
        {
            var id = _selectedListIds.First();
            parts.Add(_navLists.FirstOrDefault(list => list.Id == id)?.Name ?? "Lista");
        }
        else if (_selectedListIds.Count > 1)
        {
            parts.Add($"Listy ({_selectedListIds.Count})");
        }

        if (_selectedCategoryIds.Count == 1)
        {
            var id = _selectedCategoryIds.First();
            parts.Add(_navCategories.FirstOrDefault(category => category.Id == id)?.Name ?? "Kategoria");
        }
        else if (_selectedCategoryIds.Count > 1)
        {
            parts.Add($"Kategorie ({_selectedCategoryIds.Count})");
        }

        if (_selectedPriorities.Count == 1)
        {
            parts.Add(PlannerPriorities.Label(_selectedPriorities.First()));
        }
        else if (_selectedPriorities.Count > 1)
        {
            parts.Add($"Priorytety ({_selectedPriorities.Count})");
        }

        return parts.Count == 0 ? "Wszystkie" : string.Join(" · ", parts);
    }

    /// <summary>
    /// Refills the dropdowns. List, category, project, goal and asset options get an Id 0 "none"
    /// entry first, which PersistTaskAsync maps back to null. Archived lists and categories are
    /// left out, and financial categories get no placeholder.
    /// </summary>
    private void FillOptions(PlannerFormOptions options)
    {
        ListOptions.Clear();
        ListOptions.Add(new PlannerListItem(0, "(bez listy)", null, -1, false, 0));
        foreach (var item in options.Lists.Where(item => !item.IsArchived))
        {
            ListOptions.Add(item);
        }

        CategoryOptions.Clear();
        CategoryOptions.Add(new PlannerCategoryItem(0, "(bez kategorii)", null, -1, false, 0));
        foreach (var item in options.Categories.Where(item => !item.IsArchived))
        {
            CategoryOptions.Add(item);
        }

        FinancialCategoryOptions.Clear();
        foreach (var item in options.FinancialCategories)
        {
            FinancialCategoryOptions.Add(item);
        }

        ProjectOptions.Clear();
        ProjectOptions.Add(new PlannerLinkOption(0, "(bez projektu)"));
        foreach (var item in options.Projects)
        {
            ProjectOptions.Add(item);
        }

        GoalOptions.Clear();
        GoalOptions.Add(new PlannerLinkOption(0, "(bez celu)"));
        foreach (var item in options.Goals)
        {
            GoalOptions.Add(item);
        }

        AssetOptions.Clear();
        AssetOptions.Add(new PlannerLinkOption(0, "(bez składnika)"));
        foreach (var item in options.Assets)
        {
            AssetOptions.Add(item);
        }
    }

    /// <summary>
    /// Fixed option lists are filled only once, on first use; later calls find them non-empty and
    /// skip.
    /// </summary>
    private void EnsureStaticOptions()
    {
        if (PriorityOptions.Count == 0)
        {
            foreach (var code in PlannerPriorities.All)
            {
                PriorityOptions.Add(new UiCodeOption(code, PlannerPriorities.Label(code)));
            }
        }

        if (RecurrenceOptions.Count == 0)
        {
            foreach (var code in PlannerRecurrenceKinds.All)
            {
                RecurrenceOptions.Add(new UiCodeOption(code, PlannerRecurrenceKinds.Label(code)));
            }
        }

        if (MailSecurityOptions.Count == 0)
        {
            MailSecurityOptions.Add(new UiCodeOption("NONE", "Brak"));
            MailSecurityOptions.Add(new UiCodeOption("STARTTLS", "STARTTLS (port 587)"));
            MailSecurityOptions.Add(new UiCodeOption("SSL", "SSL (port 465)"));
        }
    }

    /// <summary>
    /// One bit per weekday, Monday 1 up to Sunday 64. Monday and Wednesday give 1 | 4 = 5. It
    /// returns null when the kind isn't weekly or no day is ticked.
    /// </summary>
    private int? BuildWeekdaysMask()
    {
        if (!ShowWeekdays)
        {
            return null;
        }

        var mask = 0;
        if (WeekdayMon) mask |= 1;
        if (WeekdayTue) mask |= 2;
        if (WeekdayWed) mask |= 4;
        if (WeekdayThu) mask |= 8;
        if (WeekdayFri) mask |= 16;
        if (WeekdaySat) mask |= 32;
        if (WeekdaySun) mask |= 64;

        return mask == 0 ? null : mask;
    }

    /// <summary>
    /// Reverse of BuildWeekdaysMask: 5 ticks Monday and Wednesday. All flags are cleared first, so
    /// a null mask leaves every day unticked.
    /// </summary>
    private void ApplyWeekdays(int? mask)
    {
        ClearWeekdays();
        if (mask is null)
        {
            return;
        }

        WeekdayMon = (mask & 1) != 0;
        WeekdayTue = (mask & 2) != 0;
        WeekdayWed = (mask & 4) != 0;
        WeekdayThu = (mask & 8) != 0;
        WeekdayFri = (mask & 16) != 0;
        WeekdaySat = (mask & 32) != 0;
        WeekdaySun = (mask & 64) != 0;
    }

    /// <summary>
    /// Both parts unset means no time. Exactly one set, or a value outside 0–23 or 0–59, is an
    /// error. For example, "14" and "05" give 14:05, while "14" with the marker fails.
    /// </summary>
    private bool TryReadDueTime(out TimeOnly? dueTime, out string? error)
    {
        var hourBlank = IsBlankClock(DueHour);
        var minuteBlank = IsBlankClock(DueMinute);
        if (hourBlank && minuteBlank)
        {
            dueTime = null;
            error = null;
            return true;
        }

        if (hourBlank || minuteBlank
            || !int.TryParse(DueHour, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hour)
            || !int.TryParse(DueMinute, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minute)
            || hour is < 0 or > 23
            || minute is < 0 or > 59)
        {
            dueTime = null;
            error = "Uzupełnij godzinę i minutę terminu.";
            return false;
        }

        dueTime = new TimeOnly(hour, minute);
        error = null;
        return true;
    }

    private static bool IsBlankClock(string? value) =>
        string.IsNullOrWhiteSpace(value) || value == NoClockPart;

    /// <summary>
    /// Opens the editor window on the shared fields. The close callback clears the editor state.
    /// For an existing task with the panel open, it reloads the task, so the panel drops unsaved
    /// editor changes and shows the stored values. For a new task it clears the selection.
    /// </summary>
    private void ShowEditorWindow()
    {
        IsEditorOpen = true;
        // Captured at open time, because _editingTaskId can change before the window closes, for
        // example after the first save of a new task.
        var keepDetailId = _editingTaskId;

        _editorSession.Show(
            this,
            static () => new PlanerTaskEditorView(),
            _editingTaskId is null ? "Nowa sprawa" : "Edycja sprawy",
            () =>
            {
                IsEditorOpen = false;
                EditorError = null;
                if (keepDetailId is not null)
                {
                    var reopenId = keepDetailId.Value;
                    if (IsDetailPanelOpen)
                    {
                        _ = OpenTaskAsync(reopenId, openEditor: false);
                        ReselectTask(reopenId);
                    }
                }
                else
                {
                    ClearTaskSelection();
                }
                NotifyCommands();
            },
            640,
            780,
            true,
            false,
            "planer.planer");
    }

    /// <summary>
    /// An open window is closed through its session, and the close callback from ShowEditorWindow
    /// is where a shown window resets the editor state. The direct resets cover calls made when no
    /// window is shown.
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

    private void ClearWeekdays()
    {
        WeekdayMon = false;
        WeekdayTue = false;
        WeekdayWed = false;
        WeekdayThu = false;
        WeekdayFri = false;
        WeekdaySat = false;
        WeekdaySun = false;
    }

    /// <summary>
    /// Re-evaluates every command that has a CanExecute predicate. The four toggle commands without
    /// one (section, task section, filters panel, sort) are left out.
    /// </summary>
    private void NotifyCommands()
    {
        LoadCommand.NotifyCanExecuteChanged();
        SelectNavCommand.NotifyCanExecuteChanged();
        SelectTabCommand.NotifyCanExecuteChanged();
        ExpandAllTaskSectionsCommand.NotifyCanExecuteChanged();
        CollapseAllTaskSectionsCommand.NotifyCanExecuteChanged();
        ClearTaskSearchCommand.NotifyCanExecuteChanged();
        ToggleFilterCommand.NotifyCanExecuteChanged();
        TogglePriorityFilterCommand.NotifyCanExecuteChanged();
        NewTaskCommand.NotifyCanExecuteChanged();
        EditTaskCommand.NotifyCanExecuteChanged();
        CloseDetailPanelCommand.NotifyCanExecuteChanged();
        QuickAddTaskCommand.NotifyCanExecuteChanged();
        MarkCompleteFromPanelCommand.NotifyCanExecuteChanged();
        SaveTaskCommand.NotifyCanExecuteChanged();
        DeleteTaskCommand.NotifyCanExecuteChanged();
        CancelTaskCommand.NotifyCanExecuteChanged();
        ToggleCompleteCommand.NotifyCanExecuteChanged();
        AddListCommand.NotifyCanExecuteChanged();
        AddCategoryCommand.NotifyCanExecuteChanged();
        ShowListComposerCommand.NotifyCanExecuteChanged();
        ShowCategoryComposerCommand.NotifyCanExecuteChanged();
        LinkTransactionCommand.NotifyCanExecuteChanged();
        UnlinkTransactionCommand.NotifyCanExecuteChanged();
        SearchTransactionsCommand.NotifyCanExecuteChanged();
        SaveMailCommand.NotifyCanExecuteChanged();
        SendTestMailCommand.NotifyCanExecuteChanged();
        ShowMailCommand.NotifyCanExecuteChanged();
    }
}
