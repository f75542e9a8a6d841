/*
 * Drives the goals screen. LoadAsync pulls the KPI summary, the goal list and the suggestions for
 * the current Scope, and ApplyFilters narrows the cached list into Items in memory. A single
 * editor window, opened through _editorSession, serves both new and existing goals; _editingId
 * tells them apart, and the movement and budget-plan commands act only when it is set. IsBusy,
 * SelectedItem and the editor-open flag decide which commands are enabled, so changes to them are
 * followed by NotifyCommands. Life-goal templates open in a separate picker window and prefill a
 * new-goal editor.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Goals;
using NorlaVia.Desktop.Ui;
using NorlaVia.Desktop.Views;

namespace NorlaVia.Desktop.ViewModels;

/// <summary>
/// Finanse → Cele: cele krótkoterminowe i strategiczne (kafelki z postępem), wskazówki,
/// edycja celu ze źródłami, wpłaty/wypłaty, plan budżetu celu i szablony celów życiowych.
/// </summary>
public sealed partial class GoalsViewModel : ObservableObject
{
    /// <summary>
    /// Pl formats values that are only displayed. Inv writes amounts into editable text so that
    /// TryParseAmount can read them back the same way.
    /// </summary>
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly IGoalService _goalService;
    private readonly IGoalSuggestionService _suggestionService;
    private readonly ILifeGoalsTemplateService _templateService;
    private readonly IGoalBudgetPlanService _budgetPlanService;
    /// <summary>
    /// There are two independent sessions, so closing the template picker never closes the goal
    /// editor, and the reverse is also true.
    /// </summary>
    private readonly EditorWindowSession _editorSession = new();
    private readonly EditorWindowSession _templateSession = new();
    /// <summary>
    /// Holds every goal of the current scope from the last LoadAsync. Items is rebuilt from it by
    /// ApplyFilters, so filtering never needs another service call.
    /// </summary>
    private readonly List<GoalRowVm> _allItems = [];
    private GoalFormOptions? _formOptions;
    /// <summary>
    /// A null value means the editor holds a new goal. The value is sent as the id in GoalDraft and
    /// is required by the movement and budget-plan commands.
    /// </summary>
    private int? _editingId;

    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _scope = GoalScopes.ShortTerm;
    /// <summary>
    /// Holds one of the codes in StatusFilterOptions. ApplyFilters treats any other value as "ALL".
    /// </summary>
    [ObservableProperty] private string _statusFilter = "ALL";
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _goalsCountKpi = "0";
    [ObservableProperty] private string _activeCountKpi = "0";
    [ObservableProperty] private string _remainingKpi = "—";
    [ObservableProperty] private string _avgProgressKpi = "—";
    [ObservableProperty] private GoalRowVm? _selectedItem;

    [ObservableProperty] private bool _isEditorOpen;
    [ObservableProperty] private string _editorTitle = "Nowy cel";
    [ObservableProperty] private string? _editorError;
    [ObservableProperty] private string? _focusField;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _goalType = GoalTypes.Savings;
    [ObservableProperty] private string _targetAmountText = string.Empty;
    [ObservableProperty] private DateTime? _dueDate;
    [ObservableProperty] private string _priority = GoalPriorities.Medium;
    [ObservableProperty] private string _goalStatus = GoalStatuses.Active;
    [ObservableProperty] private bool _isDedicated;
    [ObservableProperty] private string _note = string.Empty;
    [ObservableProperty] private string _sourceKind = GoalSourceKinds.Account;
    [ObservableProperty] private GoalAccountOption? _selectedAccountSource;
    [ObservableProperty] private GoalPortfolioOption? _selectedPortfolioSource;

    /// <summary>
    /// Holds a movement code taken from MovementTypeOptions. PayAsync forces it to "IN".
    /// </summary>
    [ObservableProperty] private string _movementType = "IN";
    [ObservableProperty] private DateTime? _movementDate = DateTime.Today;
    [ObservableProperty] private string _movementAmountText = string.Empty;
    [ObservableProperty] private string _movementNote = string.Empty;

    [ObservableProperty] private GoalBudgetPlanCategoryOption? _selectedBudgetCategory;
    [ObservableProperty] private string _budgetMonthlyAmountText = string.Empty;
    /// <summary>
    /// Free text parsed in CreateBudgetPlanAsync. A value that is not an integer is sent as null.
    /// </summary>
    [ObservableProperty] private string _budgetPaymentDayText = "10";
    [ObservableProperty] private string _budgetPlanInfo = string.Empty;

    [ObservableProperty] private GoalFilterOption? _selectedAgeGroup;
    [ObservableProperty] private GoalFilterOption? _selectedTemplateCategory;
    [ObservableProperty] private LifeGoalTemplateRowVm? _selectedTemplate;

    public GoalsViewModel(
        IGoalService goalService,
        IGoalSuggestionService suggestionService,
        ILifeGoalsTemplateService templateService,
        IGoalBudgetPlanService budgetPlanService)
    {
        _goalService = goalService;
        _suggestionService = suggestionService;
        _templateService = templateService;
        _budgetPlanService = budgetPlanService;
    }

    /// <summary>
    /// Set by the host to jump to a planner task. While it is null, OpenCompletedTaskAsync does
    /// nothing.
    /// </summary>
    public Func<long, Task>? NavigateToPlannerTaskAsync { get; set; }

    public ObservableCollection<GoalRowVm> Items { get; } = [];
    public ObservableCollection<GoalSuggestionRowVm> Suggestions { get; } = [];
    public ObservableCollection<GoalEditorSourceVm> Sources { get; } = [];
    public ObservableCollection<GoalMovementRowVm> Movements { get; } = [];
    public ObservableCollection<CompletedTaskRowVm> CompletedTasks { get; } = [];
    public ObservableCollection<GoalBudgetPlanRowVm> BudgetPlanRows { get; } = [];
    public ObservableCollection<GoalBudgetPlanCategoryOption> BudgetCategories { get; } = [];
    public ObservableCollection<LifeGoalTemplateRowVm> Templates { get; } = [];
    public ObservableCollection<GoalFilterOption> AgeGroupOptions { get; } = [];
    public ObservableCollection<GoalFilterOption> TemplateCategoryOptions { get; } = [];
    public ObservableCollection<UiCodeOption> TypeOptions { get; } = [];
    public ObservableCollection<UiCodeOption> PriorityOptions { get; } = [];
    public ObservableCollection<UiCodeOption> StatusOptions { get; } = [];
    public ObservableCollection<GoalAccountOption> AccountOptions { get; } = [];
    public ObservableCollection<GoalPortfolioOption> PortfolioOptions { get; } = [];

    public IReadOnlyList<GoalFilterOption> ScopeOptions { get; } =
    [
        new(GoalScopes.ShortTerm, "Cele krótkoterminowe"),
        new(GoalScopes.Strategic, "Cele strategiczne")
    ];

    public IReadOnlyList<GoalFilterOption> StatusFilterOptions { get; } =
    [
        new("ALL", "Wszystkie"),
        new("OPEN", "W trakcie"),
        new("FINISHED", "Zakończone")
    ];

    public IReadOnlyList<UiCodeOption> SourceKindOptions => GoalLabels.SourceKinds;
    public IReadOnlyList<UiCodeOption> AllocationModeOptions => GoalLabels.AllocationModes;
    public IReadOnlyList<UiCodeOption> MovementTypeOptions => GoalLabels.MovementTypes;

    /// <summary>
    /// Selects which picker AddSource reads. OnSourceKindChanged raises it because it is computed.
    /// </summary>
    public bool IsPortfolioSource => SourceKind == GoalSourceKinds.Portfolio;
    /// <summary>
    /// These computed flags are not raised automatically. NotifyEditorCollections,
    /// ReloadMovementsAsync and LoadBudgetPlanAsync raise them after the collections change.
    /// </summary>
    public bool IsExistingGoal => _editingId is not null;
    public bool HasMovements => Movements.Count > 0;
    public bool HasCompletedTasks => CompletedTasks.Count > 0;
    public bool HasBudgetPlan => BudgetPlanRows.Count > 0;

    /// <summary>
    /// If the schema check fails, the method returns early with a status message and leaves the
    /// previous list and KPIs as they were. The finally block still clears IsBusy. The suggestions
    /// are built from the same goal list that fills the tiles.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        Status = "Ładowanie celów...";
        try
        {
            if (!await _goalService.IsSchemaReadyAsync())
            {
                Status = "Brak tabel celów w bazie danych.";
                return;
            }

            var overview = await _goalService.GetOverviewAsync(Scope);
            var goals = (await _goalService.ListAsync(Scope)).ToList();
            var currency = overview.Summary.Currency;
            GoalsCountKpi = overview.Summary.GoalsCount.ToString(Pl);
            ActiveCountKpi = overview.Summary.ActiveCount.ToString(Pl);
            // For example, a RemainingTotal of 12345.6 in PLN is shown as "12 345,60 PLN", because
            // pl-PL groups thousands and uses a decimal comma.
            RemainingKpi = $"{overview.Summary.RemainingTotal.ToString("N2", Pl)} {currency}";
            AvgProgressKpi = overview.Summary.AvgProgressPct.ToString("N0", Pl) + "%";

            _allItems.Clear();
            // Each row is formatted in its own goal currency, not in the summary currency used by
            // the KPIs.
            _allItems.AddRange(goals.Select(goal => GoalRowVm.From(goal, goal.Currency)));
            ApplyFilters();

            Suggestions.Clear();
            foreach (var suggestion in _suggestionService.Build(Scope, goals))
            {
                Suggestions.Add(GoalSuggestionRowVm.From(suggestion));
            }

            Status = $"Załadowano cele: {_allItems.Count}.";
        }
        catch (Exception ex)
        {
            Status = "Nie udało się wczytać celów: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// A scope change starts a reload without awaiting it. LoadAsync catches its own errors and
    /// reports them in Status.
    /// </summary>
    partial void OnScopeChanged(string value) => _ = LoadAsync();

    partial void OnStatusFilterChanged(string value) => ApplyFilters();

    partial void OnSearchTextChanged(string value) => ApplyFilters();

    partial void OnSourceKindChanged(string value) => OnPropertyChanged(nameof(IsPortfolioSource));

    /// <summary>
    /// Busy state feeds every CanExecute, so the commands are re-evaluated whenever it flips.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => NotifyCommands();

    partial void OnSelectedItemChanged(GoalRowVm? value) => NotifyCommands();

    /// <summary>
    /// LoadTemplatesAsync skips loading while either template filter is still null, so the first of
    /// the two assignments in OpenTemplatesAsync may not load anything.
    /// </summary>
    partial void OnSelectedAgeGroupChanged(GoalFilterOption? value) => _ = LoadTemplatesAsync();

    partial void OnSelectedTemplateCategoryChanged(GoalFilterOption? value) => _ = LoadTemplatesAsync();

    partial void OnSelectedTemplateChanged(LifeGoalTemplateRowVm? value) => ApplyTemplateCommand.NotifyCanExecuteChanged();

    /// <summary>
    /// Keeps rows that pass the status filter, then matches the trimmed search as a
    /// case-insensitive substring of DisplayName. For example, "auto" matches "Nowe Auto". The
    /// selection is restored by Id, and if the selected row is filtered out, SelectedItem becomes
    /// null, which disables the selection commands.
    /// </summary>
    private void ApplyFilters()
    {
        var search = SearchText.Trim();
        var visible = _allItems.Where(row => StatusFilter switch
            {
                "OPEN" => !GoalStatuses.IsFinished(row.Status),
                "FINISHED" => GoalStatuses.IsFinished(row.Status),
                _ => true
            })
            .Where(row => search.Length == 0 || row.DisplayName.Contains(search, StringComparison.CurrentCultureIgnoreCase));

        var selectedId = SelectedItem?.Id;
        Items.Clear();
        foreach (var row in visible)
        {
            Items.Add(row);
        }

        SelectedItem = Items.FirstOrDefault(row => row.Id == selectedId);
    }

    /// <summary>
    /// This is the CanExecute for Edit, Pay, Delete, MarkAchieved and MarkRealized.
    /// </summary>
    private bool HasSelection() => !IsBusy && SelectedItem is not null;

    /// <summary>
    /// IsEditorOpen has no change hook, so ShowEditor and the editor's onClosed callback call this
    /// method directly to refresh SaveCommand as well.
    /// </summary>
    private void NotifyCommands()
    {
        EditCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        MarkAchievedCommand.NotifyCanExecuteChanged();
        MarkRealizedCommand.NotifyCanExecuteChanged();
        PayCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    /// <summary>
    /// Form options are loaded first. If that fails, only Status is set and the editor stays
    /// closed. _editingId is cleared before ResetEditor so that its notifications report a new
    /// goal.
    /// </summary>
    [RelayCommand]
    private async Task NewAsync()
    {
        try
        {
            await EnsureFormOptionsAsync();
        }
        catch (Exception ex)
        {
            Status = "Nie udało się otworzyć celu: " + ex.Message;
            return;
        }

        _editingId = null;
        ResetEditor();
        EditorTitle = "Nowy cel";
        ShowEditor();
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task EditAsync()
    {
        if (SelectedItem is null)
        {
            return;
        }

        await OpenExistingAsync(SelectedItem.Id);
    }

    /// <summary>
    /// Opens the normal editor and then switches it to a deposit, with focus on the amount. The
    /// focus key "AllocationAmount" is shared by the movement amount and the fixed allocation
    /// amount.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task PayAsync()
    {
        if (SelectedItem is null)
        {
            return;
        }

        await OpenExistingAsync(SelectedItem.Id);
        MovementType = "IN";
        FocusField = "AllocationAmount";
    }

    /// <summary>
    /// The order matters here. Options are loaded first so that ResolveSourceCurrency can find the
    /// currencies. _editingId is set before ResetEditor so that IsExistingGoal is raised as true.
    /// The collections are cleared by ResetEditor before they are refilled. The window is shown
    /// only if every load succeeds, and any failure goes to Status.
    /// </summary>
    private async Task OpenExistingAsync(int goalId)
    {
        IsBusy = true;
        try
        {
            await EnsureFormOptionsAsync();
            var detail = await _goalService.GetAsync(Scope, goalId);
            _editingId = detail.Id;
            ResetEditor();
            Name = detail.Name;
            GoalType = detail.GoalType;
            // "0.##" with the invariant culture drops trailing zeros. For example, 1500.00 becomes
            // "1500" and 1234.567 becomes "1234.57".
            TargetAmountText = detail.TargetAmount.ToString("0.##", Inv);
            // The date picker needs a DateTime, so the DateOnly is placed at midnight.
            DueDate = detail.DueDate?.ToDateTime(TimeOnly.MinValue);
            Priority = detail.Priority;
            GoalStatus = detail.Status;
            IsDedicated = detail.IsDedicated;
            Note = detail.Note ?? string.Empty;
            foreach (var source in detail.Sources)
            {
                // The currency is not part of the stored source. It is looked up from the options
                // loaded just before.
                Sources.Add(new GoalEditorSourceVm(
                    source.SourceKind,
                    source.SourceId,
                    source.Label,
                    ResolveSourceCurrency(source.SourceKind, source.SourceId),
                    source.IsPrimary,
                    source.AllocationMode,
                    source.AllocationFixedAmount));
            }

            foreach (var movement in detail.Movements)
            {
                Movements.Add(GoalMovementRowVm.From(movement));
            }

            foreach (var task in detail.CompletedTasks)
            {
                CompletedTasks.Add(CompletedTaskRowVm.From(task));
            }

            // LoadBudgetPlanAsync raises HasBudgetPlan itself. NotifyEditorCollections then covers
            // the other flags.
            await LoadBudgetPlanAsync(detail.Id);
            EditorTitle = "Edycja celu: " + detail.Name;
            NotifyEditorCollections();
            ShowEditor();
        }
        catch (Exception ex)
        {
            Status = "Nie udało się otworzyć celu: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The onClosed callback runs however the window closes, whether by Cancel, after a save or by
    /// the user. It resets the open flag, the error and the focus, and re-enables the commands.
    /// </summary>
    private void ShowEditor()
    {
        IsEditorOpen = true;
        _editorSession.Show(
            this,
            () => new GoalEditorView(),
            EditorTitle,
            onClosed: () =>
            {
                IsEditorOpen = false;
                EditorError = null;
                FocusField = null;
                NotifyCommands();
            },
            width: 640,
            height: 760,
            helpContextId: "goals.editor");
        _editorSession.SetTitle(EditorTitle);
        FocusField = "Name";
        NotifyCommands();
    }

    /// <summary>
    /// The first account and the first portfolio become the default source picks, or null when
    /// those lists are empty. This needs EnsureFormOptionsAsync to have run first.
    /// </summary>
    private void ResetEditor()
    {
        Name = string.Empty;
        GoalType = GoalTypes.Savings;
        TargetAmountText = string.Empty;
        DueDate = null;
        Priority = GoalPriorities.Medium;
        GoalStatus = GoalStatuses.Active;
        IsDedicated = false;
        Note = string.Empty;
        SourceKind = GoalSourceKinds.Account;
        SelectedAccountSource = AccountOptions.FirstOrDefault();
        SelectedPortfolioSource = PortfolioOptions.FirstOrDefault();
        Sources.Clear();
        Movements.Clear();
        CompletedTasks.Clear();
        BudgetPlanRows.Clear();
        BudgetCategories.Clear();
        BudgetPlanInfo = string.Empty;
        MovementAmountText = string.Empty;
        MovementNote = string.Empty;
        MovementDate = DateTime.Today;
        EditorError = null;
        NotifyEditorCollections();
    }

    private void NotifyEditorCollections()
    {
        OnPropertyChanged(nameof(HasMovements));
        OnPropertyChanged(nameof(HasCompletedTasks));
        OnPropertyChanged(nameof(HasBudgetPlan));
        OnPropertyChanged(nameof(IsExistingGoal));
    }

    /// <summary>
    /// Accounts and portfolios are replaced on every call. The type, priority and status option
    /// lists are filled only once, guarded by TypeOptions, so later calls keep the first labels.
    /// </summary>
    private async Task EnsureFormOptionsAsync()
    {
        _formOptions = await _goalService.GetFormOptionsAsync();
        AccountOptions.Clear();
        PortfolioOptions.Clear();
        foreach (var account in _formOptions.Accounts) AccountOptions.Add(account);
        foreach (var portfolio in _formOptions.Portfolios) PortfolioOptions.Add(portfolio);
        if (TypeOptions.Count > 0)
        {
            return;
        }

        foreach (var option in GoalLabels.TypesFrom(_formOptions.Types)) TypeOptions.Add(option);
        foreach (var option in GoalLabels.PrioritiesFrom(_formOptions.Priorities)) PriorityOptions.Add(option);
        foreach (var option in GoalLabels.StatusesFrom(_formOptions.Statuses)) StatusOptions.Add(option);
    }

    /// <summary>
    /// Falls back to "PLN" when the source id is not among the currently loaded options.
    /// </summary>
    private string ResolveSourceCurrency(string sourceKind, int sourceId) =>
        sourceKind == GoalSourceKinds.Portfolio
            ? PortfolioOptions.FirstOrDefault(p => p.Id == sourceId)?.Currency ?? "PLN"
            : AccountOptions.FirstOrDefault(a => a.Id == sourceId)?.Currency ?? "PLN";

    /// <summary>
    /// Reads the portfolio or account picker according to SourceKind. A source with the same kind
    /// and id as an existing one is ignored without a message. The first source added becomes the
    /// primary one.
    /// </summary>
    [RelayCommand]
    private void AddSource()
    {
        var (id, name, currency) = IsPortfolioSource
            ? (SelectedPortfolioSource?.Id, SelectedPortfolioSource?.Name, SelectedPortfolioSource?.Currency)
            : (SelectedAccountSource?.Id, SelectedAccountSource?.Name, SelectedAccountSource?.Currency);
        if (id is null)
        {
            EditorError = "Wybierz źródło.";
            FocusField = "Source";
            return;
        }

        if (Sources.Any(s => s.SourceKind == SourceKind && s.SourceId == id.Value))
        {
            return;
        }

        Sources.Add(new GoalEditorSourceVm(SourceKind, id.Value, name ?? string.Empty, currency ?? "PLN", isPrimary: Sources.Count == 0));
        EditorError = null;
    }

    /// <summary>
    /// When the removed source was primary, the first remaining source is promoted so that a
    /// non-empty list keeps a primary.
    /// </summary>
    [RelayCommand]
    private void RemoveSource(GoalEditorSourceVm? source)
    {
        if (source is null || !Sources.Remove(source))
        {
            return;
        }

        if (source.IsPrimary && Sources.FirstOrDefault() is { } first)
        {
            first.IsPrimary = true;
        }
    }

    /// <summary>
    /// Marks only the given instance as primary, compared by reference, and clears the flag on all
    /// others.
    /// </summary>
    [RelayCommand]
    private void SetPrimarySource(GoalEditorSourceVm? source)
    {
        if (source is null)
        {
            return;
        }

        foreach (var item in Sources)
        {
            item.IsPrimary = ReferenceEquals(item, source);
        }
    }

    private bool CanSave() => !IsBusy && IsEditorOpen;

    /// <summary>
    /// The target amount and each fixed allocation are checked locally before the call becomes
    /// busy. Other rules are left to the service, whose GoalValidationException field is mapped to
    /// a focus key, with "Name" as the fallback. On success the editor closes and the list reloads.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        if (!TryParseAmount(TargetAmountText, out var target))
        {
            EditorError = "Podaj kwotę docelową.";
            FocusField = "TargetAmount";
            return;
        }

        var sources = new List<GoalSourceDraft>();
        foreach (var source in Sources)
        {
            decimal? fixedAmount = null;
            if (source.IsFixedAllocation)
            {
                if (!TryParseAmount(source.AllocationFixedAmountText, out var amount))
                {
                    EditorError = $"Podaj stałą kwotę przydziału dla źródła {source.Name}.";
                    FocusField = "AllocationAmount";
                    return;
                }

                fixedAmount = amount;
            }

            sources.Add(new GoalSourceDraft(source.SourceKind, source.SourceId, source.IsPrimary, source.AllocationMode, fixedAmount));
        }

        IsBusy = true;
        EditorError = null;
        try
        {
            await _goalService.SaveAsync(new GoalDraft(
                _editingId,
                Scope,
                Name.Trim(),
                GoalType,
                target,
                DueDate is { } due ? DateOnly.FromDateTime(due) : null,
                Priority,
                GoalStatus,
                IsDedicated,
                string.IsNullOrWhiteSpace(Note) ? null : Note.Trim(),
                sources));
            // _editingId is still set at this point, so it chooses between the "added" and "saved"
            // messages.
            Status = _editingId is null ? "Dodano cel." : "Zapisano cel.";
            _editorSession.Close();
            await LoadAsync();
        }
        catch (GoalValidationException ex)
        {
            EditorError = ex.Message;
            FocusField = ex.Field switch
            {
                "target_amount" => "TargetAmount",
                "due_date" => "DueDate",
                "sources" => "Source",
                "amount" => "AllocationAmount",
                _ => "Name"
            };
        }
        catch (Exception ex)
        {
            EditorError = "Zapis nie powiódł się: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => _editorSession.Close();

    /// <summary>
    /// The row is captured before the dialog opens, so the delete uses the id that was confirmed
    /// even if the selection changes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task DeleteAsync()
    {
        var row = SelectedItem;
        if (row is null || !ConfirmDialog.Delete($"Usunąć cel „{row.DisplayName}”?", "Usuwanie celu"))
        {
            return;
        }

        await RunAsync(() => _goalService.DeleteAsync(Scope, row.Id), "Usunięto cel.");
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task MarkAchievedAsync()
    {
        if (SelectedItem is { } row)
        {
            await RunAsync(() => _goalService.MarkAchievedAsync(Scope, row.Id), "Oznaczono cel jako osiągnięty.");
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task MarkRealizedAsync()
    {
        if (SelectedItem is { } row)
        {
            await RunAsync(() => _goalService.MarkRealizedAsync(Scope, row.Id), "Oznaczono cel jako zrealizowany.");
        }
    }

    /// <summary>
    /// Acts only on a call to action that carries a goal id. The row is looked up in _allItems, so
    /// it may be hidden by the filters. If the goal is not found, SelectedItem becomes null and the
    /// mark action does nothing. A pay action opens the editor and then prefills the suggested
    /// amount. Any other action just opens the goal.
    /// </summary>
    [RelayCommand]
    private async Task RunSuggestionAsync(GoalSuggestionRowVm? suggestion)
    {
        if (suggestion?.Cta is not { GoalId: { } goalId } cta)
        {
            return;
        }

        SelectedItem = _allItems.FirstOrDefault(row => row.Id == goalId);
        switch (cta.Action)
        {
            case "mark_achieved":
                await MarkAchievedAsync();
                break;
            case "pay":
                await PayAsync();
                MovementAmountText = cta.Amount?.ToString("0.##", Inv) ?? string.Empty;
                break;
            default:
                await OpenExistingAsync(goalId);
                break;
        }
    }

    /// <summary>
    /// LoadAsync overwrites Status with its own load message, so the result message is saved and
    /// restored afterwards. For example, "Usunięto cel." stays visible. The list is reloaded after
    /// both success and failure.
    /// </summary>
    private async Task RunAsync(Func<Task> action, string successStatus)
    {
        IsBusy = true;
        try
        {
            await action();
            Status = successStatus;
        }
        catch (Exception ex)
        {
            Status = "Operacja nie powiodła się: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }

        var resultStatus = Status;
        await LoadAsync();
        Status = resultStatus;
    }

    /// <summary>
    /// Works only for a saved goal. Both the amount and the date must be valid. After saving, the
    /// movements and the whole list are reloaded, because the goal's progress has changed.
    /// </summary>
    [RelayCommand]
    private async Task AddMovementAsync()
    {
        if (_editingId is not { } goalId)
        {
            return;
        }

        if (!TryParseAmount(MovementAmountText, out var amount) || MovementDate is not { } date)
        {
            EditorError = "Podaj datę i kwotę wpłaty lub wypłaty.";
            FocusField = "AllocationAmount";
            return;
        }

        try
        {
            await _goalService.AddMovementAsync(Scope, goalId, new GoalMovementDraft(
                MovementType, DateOnly.FromDateTime(date), amount, MovementNote.Trim()));
            await ReloadMovementsAsync(goalId);
            MovementAmountText = string.Empty;
            MovementNote = string.Empty;
            EditorError = null;
            Status = GoalLabels.MovementType(MovementType) + " zapisana.";
        }
        catch (Exception ex)
        {
            EditorError = ex.Message;
        }
    }

    [RelayCommand]
    private async Task DeleteMovementAsync(GoalMovementRowVm? movement)
    {
        if (_editingId is not { } goalId || movement is null)
        {
            return;
        }

        try
        {
            await _goalService.DeleteMovementAsync(Scope, goalId, movement.Id);
            await ReloadMovementsAsync(goalId);
        }
        catch (Exception ex)
        {
            EditorError = ex.Message;
        }
    }

    /// <summary>
    /// Fetches the full detail again but replaces only the movements. LoadAsync then refreshes the
    /// tiles and KPIs in the main list.
    /// </summary>
    private async Task ReloadMovementsAsync(int goalId)
    {
        var detail = await _goalService.GetAsync(Scope, goalId);
        Movements.Clear();
        foreach (var movement in detail.Movements)
        {
            Movements.Add(GoalMovementRowVm.From(movement));
        }

        OnPropertyChanged(nameof(HasMovements));
        await LoadAsync();
    }

    /// <summary>
    /// The editor is closed before navigating, so it does not stay open over the planner.
    /// </summary>
    [RelayCommand]
    private async Task OpenCompletedTaskAsync(CompletedTaskRowVm? task)
    {
        if (task is not null && NavigateToPlannerTaskAsync is not null)
        {
            _editorSession.Close();
            await NavigateToPlannerTaskAsync(task.Id);
        }
    }

    /// <summary>
    /// Both collections are cleared first so that a previous goal's plan never shows, even when the
    /// schema is missing. The category of the first plan item is preselected, or else the first
    /// category. The info text shows the remaining contribution limit for contribution goals.
    /// Otherwise it shows "no plan yet" for zero rows, or a month count such as "Plan: 12 mies.".
    /// </summary>
    private async Task LoadBudgetPlanAsync(int goalId)
    {
        BudgetPlanRows.Clear();
        BudgetCategories.Clear();
        if (!await _budgetPlanService.IsSchemaReadyAsync())
        {
            BudgetPlanInfo = "Brak tabel planów budżetowych celów.";
            return;
        }

        var view = await _budgetPlanService.ListForGoalAsync(Scope, goalId);
        foreach (var item in view.Items)
        {
            BudgetPlanRows.Add(GoalBudgetPlanRowVm.From(item));
        }

        foreach (var category in view.Categories)
        {
            BudgetCategories.Add(category);
        }

        SelectedBudgetCategory = BudgetCategories.FirstOrDefault(c => c.Id == view.Items.FirstOrDefault()?.CategoryId)
            ?? BudgetCategories.FirstOrDefault();
        BudgetPlanInfo = view.Meta.IsContributionGoal && view.Meta.Remaining is { } remaining
            ? $"Limit wpłat {view.Meta.TaxYear}: pozostało {remaining.ToString("N2", Pl)} PLN."
            : BudgetPlanRows.Count == 0 ? "Cel nie ma jeszcze planu w budżecie." : $"Plan: {BudgetPlanRows.Count} mies.";
        OnPropertyChanged(nameof(HasBudgetPlan));
    }

    /// <summary>
    /// The monthly amount and payment day are optional, and unparsable text is sent as null. The
    /// first attempt has an empty Resolve. On a conflict, the user sees the names of the other
    /// goals and either cancels, which returns quietly, or retries the same draft with Resolve set
    /// to "replace". The outer catch also covers a failed retry.
    /// </summary>
    [RelayCommand]
    private async Task CreateBudgetPlanAsync()
    {
        if (_editingId is not { } goalId || SelectedBudgetCategory is null)
        {
            EditorError = "Wybierz kategorię budżetu.";
            return;
        }

        decimal? monthly = TryParseAmount(BudgetMonthlyAmountText, out var amount) ? amount : null;
        int? paymentDay = int.TryParse(BudgetPaymentDayText, NumberStyles.Integer, Inv, out var day) ? day : null;
        // The currency comes from the goal selected in the list, falling back to "PLN".
        var currency = SelectedItem?.Currency ?? "PLN";
        var draft = new GoalBudgetPlanCreateDraft(SelectedBudgetCategory.Id, monthly, paymentDay, currency, Overwrite: true, Resolve: string.Empty);
        try
        {
            try
            {
                await _budgetPlanService.CreatePlanAsync(Scope, goalId, draft);
            }
            catch (GoalBudgetPlanConflictException ex)
            {
                var others = string.Join(", ", ex.Conflicts.Select(c => c.GoalName));
                if (!ConfirmDialog.Show("Plan budżetu celu", ex.Message, $"Kategoria jest już planowana dla: {others}. Zastąpić tamten plan?", "Zastąp", "Anuluj"))
                {
                    return;
                }

                await _budgetPlanService.CreatePlanAsync(Scope, goalId, draft with { Resolve = "replace" });
            }

            await LoadBudgetPlanAsync(goalId);
            EditorError = null;
            Status = "Utworzono plan budżetu celu.";
        }
        catch (Exception ex)
        {
            EditorError = ex.Message;
        }
    }

    /// <summary>
    /// Each item is saved separately, and the whole plan is reloaded afterwards so that the totals
    /// and info text stay current.
    /// </summary>
    [RelayCommand]
    private async Task SaveBudgetPlanItemAsync(GoalBudgetPlanRowVm? row)
    {
        if (_editingId is not { } goalId || row is null)
        {
            return;
        }

        if (!TryParseAmount(row.PlannedAmountText, out var planned))
        {
            EditorError = "Niepoprawna kwota planu.";
            return;
        }

        try
        {
            await _budgetPlanService.UpdateItemAsync(Scope, goalId, row.Id, planned);
            await LoadBudgetPlanAsync(goalId);
            EditorError = null;
        }
        catch (Exception ex)
        {
            EditorError = ex.Message;
        }
    }

    /// <summary>
    /// Requires a selected category. The plan is reloaded to show the redistributed amounts.
    /// </summary>
    [RelayCommand]
    private async Task RebalanceBudgetPlanAsync()
    {
        if (_editingId is not { } goalId || SelectedBudgetCategory is null)
        {
            return;
        }

        try
        {
            await _budgetPlanService.RebalanceAsync(Scope, goalId, SelectedBudgetCategory.Id);
            await LoadBudgetPlanAsync(goalId);
        }
        catch (Exception ex)
        {
            EditorError = ex.Message;
        }
    }

    /// <summary>
    /// Each filter list starts with an empty-value entry that LoadTemplatesAsync turns into null,
    /// meaning no filter. The explicit await after selecting both defaults makes sure the list is
    /// filled before the picker window appears.
    /// </summary>
    [RelayCommand]
    private async Task OpenTemplatesAsync()
    {
        if (!await _templateService.IsSchemaReadyAsync())
        {
            Status = "Brak szablonów celów w bazie danych.";
            return;
        }

        var meta = _templateService.GetMeta();
        AgeGroupOptions.Clear();
        AgeGroupOptions.Add(new GoalFilterOption(string.Empty, "Każdy wiek"));
        foreach (var (value, label) in meta.AgeGroups) AgeGroupOptions.Add(new GoalFilterOption(value, label));
        TemplateCategoryOptions.Clear();
        TemplateCategoryOptions.Add(new GoalFilterOption(string.Empty, "Wszystkie kategorie"));
        foreach (var (value, label) in meta.Categories) TemplateCategoryOptions.Add(new GoalFilterOption(value, label));
        SelectedAgeGroup = AgeGroupOptions[0];
        SelectedTemplateCategory = TemplateCategoryOptions[0];
        await LoadTemplatesAsync();
        _templateSession.Show(
            this,
            () => new GoalTemplatePickerView(),
            "Szablony celów",
            width: 620,
            height: 680,
            helpContextId: "goals.template-picker");
    }

    /// <summary>
    /// Selecting the first template enables ApplyTemplateCommand through OnSelectedTemplateChanged.
    /// An empty result leaves it disabled.
    /// </summary>
    private async Task LoadTemplatesAsync()
    {
        if (SelectedAgeGroup is null || SelectedTemplateCategory is null)
        {
            return;
        }

        var meta = _templateService.GetMeta();
        var items = await _templateService.ListAsync(
            string.IsNullOrEmpty(SelectedAgeGroup.Value) ? null : SelectedAgeGroup.Value,
            string.IsNullOrEmpty(SelectedTemplateCategory.Value) ? null : SelectedTemplateCategory.Value);
        Templates.Clear();
        foreach (var item in items)
        {
            Templates.Add(LifeGoalTemplateRowVm.From(item, meta));
        }

        SelectedTemplate = Templates.FirstOrDefault();
    }

    private bool CanApplyTemplate() => SelectedTemplate is not null;

    /// <summary>
    /// Closes the picker, then runs NewAsync to reset and open the editor before overwriting its
    /// fields with the template values. A due date that cannot be parsed with the invariant culture
    /// is left empty.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanApplyTemplate))]
    private async Task ApplyTemplateAsync()
    {
        var template = SelectedTemplate;
        if (template is null)
        {
            return;
        }

        _templateSession.Close();
        await NewAsync();
        Name = template.Name;
        GoalType = template.SuggestedGoalType;
        TargetAmountText = template.SuggestedTargetText;
        DueDate = DateTime.TryParse(template.SuggestedDueDateText, Inv, DateTimeStyles.None, out var due) ? due : null;
        Priority = template.Priority;
        Note = template.Description ?? string.Empty;
    }

    [RelayCommand]
    private void CloseTemplates() => _templateSession.Close();

    /// <summary>
    /// Removes spaces and turns a decimal comma into a dot before parsing with the invariant
    /// culture. For example, "1 234,50" becomes "1234.50", which parses as 1234.50. Null or blank
    /// text returns false.
    /// </summary>
    private static bool TryParseAmount(string? text, out decimal amount) =>
        decimal.TryParse((text ?? string.Empty).Trim().Replace(" ", string.Empty).Replace(',', '.'),
            NumberStyles.Number, Inv, out amount);
}
