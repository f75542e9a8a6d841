/*
 * A WPF help center view model that loads help categories and start-page lists filtered by the
 * modules the permission service allows, opens topics as a FlowDocument, keeps a back stack of
 * topic ids and runs a debounced search. LoadAsync is the only place that sets _allowedModules, so
 * any call before it passes null to the help service. Every navigation path ends in
 * OpenTopicAsync(topicId, sectionId, pushHistory) or ShowHomeAsync. These two share the selection
 * state, the Topics list and NavigationTrail. Computed flags such as IsArticleVisible, HasTopics
 * and CanGoBack raise no change notification on their own, so each state change raises them by
 * hand.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Configuration;
using NorlaVia.Application.Help;
using NorlaVia.Application.Security;
using Microsoft.Extensions.Options;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Documents;

namespace NorlaVia.Desktop.ViewModels;

public sealed class HelpCenterViewModel : ObservableObject, IDisposable
{
    private readonly IHelpService _helpService;
    private readonly IHelpContextRegistry _contextRegistry;
    private readonly IPermissionService _permissionService;
    private readonly UpdateOptions _updatesOptions;

    /// <summary>
    /// Holds the source for the pending debounced search only; each new query cancels it and
    /// replaces it.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    private string _searchQuery = string.Empty;
    private string _status = string.Empty;
    private string _pageTitle = "Pomoc";
    private string _pageSubtitle = "Znajdź instrukcję lub poznaj możliwości aplikacji";
    private HelpCategoryItem? _selectedCategory;
    private HelpTopicItem? _selectedTopic;
    private HelpSearchResultItem? _selectedSearchResult;
    private FlowDocument? _document;
    private bool _isHome;
    private bool _isSearchMode;
    private bool _hasNoSearchResults;
    /// <summary>
    /// Kept across LoadAsync calls, so reloading the view without a topic id reopens the last shown
    /// topic instead of the home page.
    /// </summary>
    private string? _lastTopicId;
    private string? _pendingSectionId;
    /// <summary>
    /// Null until LoadAsync has fetched the permissions; every help-service query below passes this
    /// set through as it is.
    /// </summary>
    private IReadOnlySet<string>? _allowedModules;

    public HelpCenterViewModel(
        IHelpService helpService,
        IHelpContextRegistry contextRegistry,
        IPermissionService permissionService,
        IOptions<UpdateOptions> updatesOptions)
    {
        _helpService = helpService;
        _contextRegistry = contextRegistry;
        _permissionService = permissionService;
        _updatesOptions = updatesOptions.Value;

        OpenTopicCommand = new AsyncRelayCommand<string?>(OpenTopicAsync);
        SelectCategoryCommand = new AsyncRelayCommand<HelpCategoryItem?>(SelectCategoryAsync);
        SelectTopicCommand = new AsyncRelayCommand<HelpTopicItem?>(SelectTopicAsync);
        SelectSearchResultCommand = new AsyncRelayCommand<HelpSearchResultItem?>(SelectSearchResultAsync);
        GoHomeCommand = new AsyncRelayCommand(ShowHomeAsync);
        // Enabled only while NavigationTrail has entries; code that changes the trail must call
        // NotifyCanExecuteChanged on this command.
        GoBackCommand = new AsyncRelayCommand(GoBackAsync, () => CanGoBack);
        // Enabled only when CopyableInstructions is not blank; the SelectedTopic setter re-raises
        // its state when the topic changes.
        CopyInstructionsCommand = new RelayCommand(CopyInstructions, () => !string.IsNullOrWhiteSpace(CopyableInstructions));
    }

    public ObservableCollection<HelpCategoryItem> Categories { get; } = new();
    public ObservableCollection<HelpTopicItem> Topics { get; } = new();
    public ObservableCollection<HelpTopicItem> GettingStartedTopics { get; } = new();
    public ObservableCollection<HelpTopicItem> PopularTopics { get; } = new();
    public ObservableCollection<HelpTopicItem> TroubleshootingTopics { get; } = new();
    public ObservableCollection<HelpSearchResultItem> SearchResults { get; } = new();
    public ObservableCollection<string> NavigationTrail { get; } = new();

    public IAsyncRelayCommand<string?> OpenTopicCommand { get; }
    public IAsyncRelayCommand<HelpCategoryItem?> SelectCategoryCommand { get; }
    public IAsyncRelayCommand<HelpTopicItem?> SelectTopicCommand { get; }
    public IAsyncRelayCommand<HelpSearchResultItem?> SelectSearchResultCommand { get; }
    public IAsyncRelayCommand GoHomeCommand { get; }
    public IAsyncRelayCommand GoBackCommand { get; }
    public IRelayCommand CopyInstructionsCommand { get; }

    public string AppVersionLabel => string.IsNullOrWhiteSpace(_updatesOptions.CurrentVersion)
        ? string.Empty
        : $"Wersja {_updatesOptions.CurrentVersion}";

    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            // Only a real change starts a search, and the task is discarded, so typing returns at
            // once and DebouncedSearchAsync decides which query is applied.
            if (SetProperty(ref _searchQuery, value))
            {
                _ = DebouncedSearchAsync(value);
            }
        }
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string PageTitle
    {
        get => _pageTitle;
        private set => SetProperty(ref _pageTitle, value);
    }

    public string PageSubtitle
    {
        get => _pageSubtitle;
        private set => SetProperty(ref _pageSubtitle, value);
    }

    public HelpCategoryItem? SelectedCategory
    {
        get => _selectedCategory;
        private set => SetProperty(ref _selectedCategory, value);
    }

    public HelpTopicItem? SelectedTopic
    {
        get => _selectedTopic;
        private set
        {
            if (SetProperty(ref _selectedTopic, value))
            {
                // CopyableInstructions is computed from SelectedTopic, so the binding and the copy
                // command must be refreshed here.
                OnPropertyChanged(nameof(CopyableInstructions));
                CopyInstructionsCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public HelpSearchResultItem? SelectedSearchResult
    {
        get => _selectedSearchResult;
        set => SetProperty(ref _selectedSearchResult, value);
    }

    public FlowDocument? Document
    {
        get => _document;
        private set => SetProperty(ref _document, value);
    }

    public bool IsHome
    {
        get => _isHome;
        private set => SetProperty(ref _isHome, value);
    }

    public bool IsSearchMode
    {
        get => _isSearchMode;
        private set => SetProperty(ref _isSearchMode, value);
    }

    public bool HasNoSearchResults
    {
        get => _hasNoSearchResults;
        private set => SetProperty(ref _hasNoSearchResults, value);
    }

    public bool HasTopics => Topics.Count > 0;

    public bool IsArticleVisible => !IsHome && !IsSearchMode;

    public bool CanGoBack => NavigationTrail.Count > 0;

    /// <summary>
    /// Builds a numbered list from up to six headings of the selected topic that contain "krok",
    /// "Jak " (with the space) or "instruk", ignoring case. For example, headings "Jak dodać
    /// konto", "Uwagi" and "Krok 2: zapisz" give "1. Jak dodać konto" and "2. Krok 2: zapisz" on
    /// separate lines. With no match it returns the title followed by the whole plain text, and
    /// with no topic it returns an empty string.
    /// </summary>
    public string CopyableInstructions
    {
        get
        {
            if (SelectedTopic?.Source is null)
            {
                return string.Empty;
            }

            var steps = SelectedTopic.Source.Headings
                .Where(heading => heading.Contains("krok", StringComparison.OrdinalIgnoreCase)
                    || heading.Contains("Jak ", StringComparison.OrdinalIgnoreCase)
                    || heading.Contains("instruk", StringComparison.OrdinalIgnoreCase))
                .Take(6)
                .ToList();

            if (steps.Count == 0)
            {
                return SelectedTopic.Source.Title + Environment.NewLine + SelectedTopic.Source.PlainText;
            }

            return string.Join(Environment.NewLine, steps.Select((step, index) => $"{index + 1}. {step}"));
        }
    }

    /// <summary>
    /// Permissions are fetched first because the category, home and topic lists all filter on them.
    /// After that, an explicit topic id wins over the remembered last topic, which wins over the
    /// home page. Neither reload path adds to the back stack.
    /// </summary>
    public async Task LoadAsync(string? topicId = null, string? sectionId = null)
    {
        var allowedModules = await _permissionService.GetAllowedModulesAsync();
        _allowedModules = allowedModules;

        RebuildCategories();
        RebuildHomeCollections();

        var topicCount = _helpService.GetAllTopics().Count;
        if (topicCount == 0)
        {
            Status = "Nie znaleziono artykułów pomocy. Sprawdź katalog HelpContent w instalacji aplikacji.";
        }

        if (!string.IsNullOrWhiteSpace(topicId))
        {
            await OpenTopicAsync(topicId, sectionId, pushHistory: false);
            return;
        }

        if (!string.IsNullOrWhiteSpace(_lastTopicId))
        {
            await OpenTopicAsync(_lastTopicId, null, pushHistory: false);
            return;
        }

        await ShowHomeAsync();
        if (topicCount > 0 && string.IsNullOrWhiteSpace(Status))
        {
            Status = $"Centrum pomocy · {topicCount} tematów";
        }
    }

    /// <summary>
    /// Maps a screen context id to a topic id through the registry, then opens that topic and
    /// records the current one in the back stack.
    /// </summary>
    public Task OpenContextualAsync(string contextId, string? sectionId = null)
    {
        var topicId = _contextRegistry.ResolveTopicId(contextId);
        return OpenTopicAsync(topicId, sectionId, pushHistory: true);
    }

    public async Task OpenTopicAsync(string topicId)
    {
        await OpenTopicAsync(topicId, null, pushHistory: true);
    }

    /// <summary>
    /// Task.Yield makes the caller resume before any state changes; the remaining work then runs as
    /// a continuation. A topic hidden by the module filter is replaced with "help.home", never
    /// shown.
    /// </summary>
    private async Task OpenTopicAsync(string? topicId, string? sectionId, bool pushHistory)
    {
        await Task.Yield();

        var topic = _helpService.ResolveTopicOrFallback(topicId);
        if (!_helpService.IsTopicVisible(topic, _allowedModules))
        {
            topic = _helpService.ResolveTopicOrFallback("help.home");
        }

        // A history entry is added only when a topic is already shown and the target differs from
        // it, ignoring case. For example, on A, opening B gives a trail of [A], but opening A
        // again adds nothing.
        if (pushHistory && SelectedTopic is not null && !string.Equals(SelectedTopic.Id, topic.Id, StringComparison.OrdinalIgnoreCase))
        {
            NavigationTrail.Add(SelectedTopic.Id);
            GoBackCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(CanGoBack));
        }

        _pendingSectionId = sectionId;
        _lastTopicId = topic.Id;

        IsHome = false;
        IsSearchMode = false;
        HasNoSearchResults = false;
        OnPropertyChanged(nameof(IsArticleVisible));

        // The category and its topic list are rebuilt before the topic is selected, so
        // SelectedTopic is the same instance the list shows. A topic outside the visible list is
        // wrapped in a new item instead.
        SelectedCategory = Categories.FirstOrDefault(category => category.Id.Equals(topic.Category, StringComparison.OrdinalIgnoreCase));
        RebuildTopicsForSelectedCategory();
        OnPropertyChanged(nameof(HasTopics));

        SelectedTopic = Topics.FirstOrDefault(item => item.Id.Equals(topic.Id, StringComparison.OrdinalIgnoreCase))
            ?? new HelpTopicItem(topic);

        PageTitle = topic.Title;
        PageSubtitle = ResolveCategoryTitle(topic.Category);
        // A related-topic link goes through the public overload, so following it adds to the back
        // stack. A link title falls back to the raw id when no topic exists for it.
        Document = Help.HelpFlowDocumentBuilder.Build(topic, relatedId =>
        {
            _ = OpenTopicAsync(relatedId);
        }, relatedId => _helpService.GetTopic(relatedId)?.Title ?? relatedId);
        Status = "Otwarto temat: " + topic.Title;
    }

    /// <summary>
    /// Choosing a category opens its first visible topic, which adds to the back stack; a category
    /// with no visible topics falls back to the home page.
    /// </summary>
    private async Task SelectCategoryAsync(HelpCategoryItem? category)
    {
        if (category is null)
        {
            return;
        }

        SelectedCategory = category;
        RebuildTopicsForSelectedCategory();

        var fallbackTopic = Topics.FirstOrDefault();
        if (fallbackTopic is not null)
        {
            await OpenTopicAsync(fallbackTopic.Id);
            return;
        }

        await ShowHomeAsync();
    }

    private Task SelectTopicAsync(HelpTopicItem? topic)
    {
        return topic is null ? Task.CompletedTask : OpenTopicAsync(topic.Id, null, pushHistory: true);
    }

    private Task SelectSearchResultAsync(HelpSearchResultItem? result)
    {
        return result is null ? Task.CompletedTask : OpenTopicAsync(result.TopicId, null, pushHistory: true);
    }

    /// <summary>
    /// Resets article state and refreshes the start-page lists, but leaves NavigationTrail and
    /// SearchQuery as they are.
    /// </summary>
    private async Task ShowHomeAsync()
    {
        await Task.Yield();

        IsHome = true;
        IsSearchMode = false;
        HasNoSearchResults = false;
        OnPropertyChanged(nameof(IsArticleVisible));
        SelectedTopic = null;
        Document = null;
        SelectedCategory = null;
        Topics.Clear();
        OnPropertyChanged(nameof(HasTopics));
        PageTitle = "Pomoc";
        PageSubtitle = "Znajdź instrukcję lub poznaj możliwości aplikacji";
        Status = "Centrum pomocy";

        RebuildHomeCollections();
    }

    /// <summary>
    /// Pops the newest id and opens it without pushing, so stepping back does not grow the trail.
    /// For example, with a trail of [A, B] while viewing C, Back opens B and leaves [A]. An empty
    /// trail, reachable only by executing the command directly, goes home.
    /// </summary>
    private async Task GoBackAsync()
    {
        if (NavigationTrail.Count == 0)
        {
            await ShowHomeAsync();
            return;
        }

        var target = NavigationTrail[^1];
        NavigationTrail.RemoveAt(NavigationTrail.Count - 1);
        GoBackCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanGoBack));
        await OpenTopicAsync(target, null, pushHistory: false);
    }

    /// <summary>
    /// WPF's Clipboard.SetText can throw when the clipboard is held by another process; a failure
    /// only changes the status text.
    /// </summary>
    private void CopyInstructions()
    {
        var instructions = CopyableInstructions;
        if (string.IsNullOrWhiteSpace(instructions))
        {
            return;
        }

        try
        {
            Clipboard.SetText(instructions);
            Status = "Skopiowano krótką instrukcję do schowka.";
        }
        catch
        {
            Status = "Nie udało się skopiować instrukcji.";
        }
    }

    /// <summary>
    /// Each call cancels the previous delay, so only a query left unchanged for 220 ms is applied.
    /// Typing "k", "ko" and "kon" quickly searches once, for "kon". The cancelled Task.Delay throws
    /// TaskCanceledException, which is swallowed.
    /// </summary>
    private async Task DebouncedSearchAsync(string? query)
    {
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        var token = _searchCts.Token;

        try
        {
            await Task.Delay(220, token);
            if (token.IsCancellationRequested)
            {
                return;
            }

            ApplySearch(query);
        }
        catch (TaskCanceledException)
        {
        }
    }

    /// <summary>
    /// A blank query leaves search mode but turns on the home page only when no topic is selected,
    /// so clearing the box returns to an open article.
    /// </summary>
    private void ApplySearch(string? query)
    {
        SearchResults.Clear();

        if (string.IsNullOrWhiteSpace(query))
        {
            IsSearchMode = false;
            HasNoSearchResults = false;
            if (SelectedTopic is null)
            {
                IsHome = true;
            }

            OnPropertyChanged(nameof(IsArticleVisible));
            return;
        }

        IsSearchMode = true;
        IsHome = false;
        OnPropertyChanged(nameof(IsArticleVisible));

        // Results are capped at 12, and the first one is preselected so the list never starts
        // without a selection.
        var results = _helpService.Search(query, _allowedModules, maxResults: 12);
        foreach (var result in results)
        {
            SearchResults.Add(new HelpSearchResultItem(result));
        }

        HasNoSearchResults = SearchResults.Count == 0;
        SelectedSearchResult = SearchResults.FirstOrDefault();
        Status = HasNoSearchResults
            ? "Brak wyników. Spróbuj innego słowa lub otwórz kategorię z lewego panelu."
            : $"Znaleziono {SearchResults.Count} tematów.";
    }

    /// <summary>
    /// Rebuilt from the permission-filtered categories; OpenTopicAsync and ResolveCategoryTitle
    /// look categories up in this list.
    /// </summary>
    private void RebuildCategories()
    {
        Categories.Clear();
        foreach (var category in _helpService.GetCategories(_allowedModules))
        {
            Categories.Add(new HelpCategoryItem(category));
        }
    }

    private void RebuildTopicsForSelectedCategory()
    {
        Topics.Clear();
        if (SelectedCategory is null)
        {
            return;
        }

        foreach (var topic in _helpService.GetTopicsForCategory(SelectedCategory.Id, _allowedModules))
        {
            Topics.Add(new HelpTopicItem(topic));
        }
    }

    /// <summary>
    /// Fills three start-page lists. The first holds up to six getting-started topics. The second
    /// holds the fixed popular ids in their listed order, skipping ids that do not exist or are
    /// hidden. The third holds up to eight troubleshooting topics.
    /// </summary>
    private void RebuildHomeCollections()
    {
        GettingStartedTopics.Clear();
        PopularTopics.Clear();
        TroubleshootingTopics.Clear();

        foreach (var topic in _helpService.GetTopicsForCategory("getting-started", _allowedModules).Take(6))
        {
            GettingStartedTopics.Add(new HelpTopicItem(topic));
        }

        string[] popularIds =
        {
            "transactions.editor",
            "transactions.import",
            "accounts.editor",
            "budget.monthly",
            "loans.payment",
            "administration.backup",
            "updates.overview",
            "shortcuts.overview"
        };

        foreach (var id in popularIds)
        {
            var topic = _helpService.GetTopic(id);
            if (topic is null || !_helpService.IsTopicVisible(topic, _allowedModules))
            {
                continue;
            }

            PopularTopics.Add(new HelpTopicItem(topic));
        }

        foreach (var topic in _helpService.GetTopicsForCategory("troubleshooting", _allowedModules).Take(8))
        {
            TroubleshootingTopics.Add(new HelpTopicItem(topic));
        }
    }

    /// <summary>
    /// Matches the category id ignoring case and falls back to the id itself when no visible
    /// category has it.
    /// </summary>
    private string ResolveCategoryTitle(string? categoryId)
    {
        return Categories.FirstOrDefault(item => item.Id.Equals(categoryId, StringComparison.OrdinalIgnoreCase))?.Title
            ?? categoryId!;
    }

    /// <summary>
    /// Cancelling the pending search keeps a delay that is still running from applying results
    /// after disposal.
    /// </summary>
    public void Dispose()
    {
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        _searchCts = null;
    }
}

/// <summary>
/// Copies the category's id, title and order at construction, so later changes to the source are
/// not reflected.
/// </summary>
public sealed class HelpCategoryItem
{
    public HelpCategoryItem(Application.Help.HelpCategory source)
    {
        Id = source.Id;
        Title = source.Title;
        Order = source.Order;
    }

    public string Id { get; }
    public string Title { get; }
    public int Order { get; }
}

/// <summary>
/// Wraps a topic and reads its id, title and category through from Source; CopyableInstructions
/// relies on Source for headings and text.
/// </summary>
public sealed class HelpTopicItem
{
    public HelpTopicItem(Application.Help.HelpTopic source)
    {
        Source = source;
    }

    public Application.Help.HelpTopic Source { get; }
    public string Id => Source.Id;
    public string Title => Source.Title;
    public string? Category => Source.Category;
}

/// <summary>
/// Copies the search result's fields at construction for binding in the results list; selection
/// opens the topic by TopicId.
/// </summary>
public sealed class HelpSearchResultItem
{
    public HelpSearchResultItem(Application.Help.HelpSearchResult source)
    {
        TopicId = source.TopicId;
        Title = source.Title;
        CategoryTitle = source.CategoryTitle;
        Snippet = source.Snippet;
    }

    public string TopicId { get; }
    public string Title { get; }
    public string CategoryTitle { get; }
    public string Snippet { get; }
}
