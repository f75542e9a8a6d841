/*
 * Drives the main window shell: it holds every screen view model passed to the constructor and
 * places one of them in CurrentContent according to a string route. InitializeAsync must run
 * first. It checks terms acceptance, runs a health check, checks the update feed and loads the
 * license, while the login screen stays visible. When LoginSucceeded fires,
 * EnterAuthenticatedShellAsync sets IsAuthenticated, fills the user menu, opens the dashboard and
 * shows any pending reminders; NavigateAsync does nothing until this has happened. Each navigation
 * rebuilds the sidebar items from the navigation service and keeps track of the one expanded
 * group, and the sidebar's collapsed state is stored in a small file in the data directory.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using NorlaVia.Application.Abstractions;
using NorlaVia.Application.Insurance;
using NorlaVia.Application.Invest;
using NorlaVia.Application.Foundation;
using NorlaVia.Application.Navigation;
using NorlaVia.Application.Security;
using NorlaVia.Application.Help;
using NorlaVia.Application.Updates;
using NorlaVia.Desktop.Ui;
using NorlaVia.Desktop.Themes;

namespace NorlaVia.Desktop.ViewModels;

/// <summary>
/// Derives from ObservableObject, so each settable property below raises PropertyChanged through
/// SetProperty, and only when the value actually changes.
/// </summary>
public sealed class MainWindowViewModel : ObservableObject
{
    private readonly IStartupHealthService _startupHealthService;
    private readonly IEulaLicenseService _eulaLicenseService;
    private readonly ILicenseExpiryReminderService _licenseExpiryReminderService;
    private readonly IInsuranceExpiryReminderService _insuranceExpiryReminderService;
    private readonly IPositionLossAlertService _positionLossAlertService;
    private readonly IAppPaths _appPaths;
    private readonly IAppNavigationService _navigationService;
    private readonly IUserSession _userSession;
    private readonly IAccountContext _accountContext;
    private readonly ThemeService _themeService;
    private readonly IHelpContextRegistry _helpContextRegistry;
    private readonly IHelpContextAccessor _helpContextAccessor;
    private readonly ILogger<MainWindowViewModel> _logger;
    /// <summary>
    /// Key of the sidebar group that is currently open, or null. It outlives each rebuild in
    /// RefreshNavigationAsync. ResolveExpandedNavKey keeps it only while a group with this key and
    /// with children still exists.
    /// </summary>
    private string? _expandedNavKey;
    private readonly LoginViewModel _login;
    private readonly DashboardViewModel _dashboard;
    private readonly AccountsViewModel _accounts;
    private readonly CategoriesViewModel _categories;
    private readonly FinanceSummaryViewModel _summary;
    private readonly BudgetsViewModel _budgets;
    private readonly BudgetRulesViewModel _budgetRules;
    private readonly NbpRatesViewModel _nbpRates;
    private readonly FinanceAnalysisViewModel _analysis;
    private readonly MonthlyStatusViewModel _monthlyStatus;
    private readonly TransactionsViewModel _transactions;
    private readonly BankImportViewModel _bankImport;
    private readonly LoansViewModel _loans;
    private readonly AccountsStatusViewModel _accountsStatus;
    private readonly AssetsViewModel _assetsModule;
    private readonly InsurancesViewModel _insurancesModule;
    private readonly ProjectsViewModel _projectsModule;
    private readonly PlanerViewModel _planerModule;
    private readonly GoalsViewModel _goalsModule;
    private readonly RentalsViewModel _rentalsModule;
    private readonly InvestViewModel _investModule;
    private readonly CalculatorsViewModel _calculatorsModule;
    private readonly AlphaActivationViewModel _alphaActivation;
    private readonly AlphaDashboardViewModel _alphaDashboard;
    private readonly AlphaScreenerViewModel _alphaScreener;
    private readonly AlphaPaperViewModel _alphaPaper;
    private readonly AlphaJournalViewModel _alphaJournal;
    private readonly AlphaBacktestViewModel _alphaBacktest;
    private readonly AlphaCompanyViewModel _alphaCompany;
    private readonly AdminHubViewModel _adminHub;
    private readonly HelpCenterViewModel _help;
    private object? _currentContent;
    private bool _isTwoFactorEnabled;
    private bool _isAuthenticated;
    private bool _isBusy;
    private bool _isReady;
    private bool _isDarkTheme;
    private bool _isSidebarCollapsed;
    private bool _canOpenNotifications;
    /// <summary>
    /// Hook for the terms dialog, assigned from outside before InitializeAsync.
    /// EnsureRegulaminAcceptedAsync treats a true result as a reason to check the status again and
    /// false as a refusal. If the hook stays null, start-up only reports that acceptance is
    /// required and then stops.
    /// </summary>
    public Func<Task<bool>>? ShowRegulaminAcceptanceAsync { get; set; }
    /// <summary>
    /// Status text shown while the start-up checks run; InitializeAsync replaces it.
    /// </summary>
    private string _status = "Sprawdzanie środowiska...";
    private string _breadcrumb = "NorlaVia";
    private string _userLabel = string.Empty;
    private string _userInitials = "?";
    private string _accountLabel = string.Empty;
    private string _userEmailLabel = string.Empty;
    private string _accountKindLabel = string.Empty;
    private bool _showUserMenuDetails = true;
    /// <summary>
    /// Route the navigation service marks as active. It starts at the dashboard and is assigned
    /// before each RefreshNavigationAsync so the rebuilt menu highlights the new choice.
    /// </summary>
    private string _activeRoute = "dashboard";

    public MainWindowViewModel(
        IStartupHealthService startupHealthService,
        IEulaLicenseService eulaLicenseService,
        ILicenseExpiryReminderService licenseExpiryReminderService,
        IInsuranceExpiryReminderService insuranceExpiryReminderService,
        IPositionLossAlertService positionLossAlertService,
        IAppPaths appPaths,
        IAppNavigationService navigationService,
        IUserSession userSession,
        IAccountContext accountContext,
        ThemeService themeService,
        IHelpContextRegistry helpContextRegistry,
        IHelpContextAccessor helpContextAccessor,
        LoginViewModel login,
        DashboardViewModel dashboard,
        AccountsViewModel accounts,
        CategoriesViewModel categories,
        FinanceSummaryViewModel summary,
        BudgetsViewModel budgets,
        BudgetRulesViewModel budgetRules,
        NbpRatesViewModel nbpRates,
        FinanceAnalysisViewModel analysis,
        MonthlyStatusViewModel monthlyStatus,
        TransactionsViewModel transactions,
        BankImportViewModel bankImport,
        LoansViewModel loans,
        AccountsStatusViewModel accountsStatus,
        AssetsViewModel assetsModule,
        InsurancesViewModel insurancesModule,
        ProjectsViewModel projectsModule,
        PlanerViewModel planerModule,
        GoalsViewModel goalsModule,
        RentalsViewModel rentalsModule,
        InvestViewModel investModule,
        CalculatorsViewModel calculatorsModule,
        AlphaActivationViewModel alphaActivation,
        AlphaDashboardViewModel alphaDashboard,
        AlphaScreenerViewModel alphaScreener,
        AlphaPaperViewModel alphaPaper,
        AlphaJournalViewModel alphaJournal,
        AlphaBacktestViewModel alphaBacktest,
        AlphaCompanyViewModel alphaCompany,
        AdminHubViewModel adminHub,
        HelpCenterViewModel help,
        UpdatePanelViewModel updatePanel,
        LicensePanelViewModel licensePanel,
        ILogger<MainWindowViewModel> logger)
    {
        _startupHealthService = startupHealthService;
        _eulaLicenseService = eulaLicenseService;
        _licenseExpiryReminderService = licenseExpiryReminderService;
        _insuranceExpiryReminderService = insuranceExpiryReminderService;
        _positionLossAlertService = positionLossAlertService;
        _appPaths = appPaths;
        _navigationService = navigationService;
        _userSession = userSession;
        _accountContext = accountContext;
        _themeService = themeService;
        _helpContextRegistry = helpContextRegistry;
        _helpContextAccessor = helpContextAccessor;
        _login = login;
        _dashboard = dashboard;
        _accounts = accounts;
        _categories = categories;
        _summary = summary;
        _budgets = budgets;
        _budgetRules = budgetRules;
        _nbpRates = nbpRates;
        _analysis = analysis;
        _monthlyStatus = monthlyStatus;
        _transactions = transactions;
        _bankImport = bankImport;
        _loans = loans;
        _accountsStatus = accountsStatus;
        _assetsModule = assetsModule;
        _insurancesModule = insurancesModule;
        _projectsModule = projectsModule;
        _planerModule = planerModule;
        _goalsModule = goalsModule;
        _rentalsModule = rentalsModule;
        _investModule = investModule;
        _calculatorsModule = calculatorsModule;
        _alphaActivation = alphaActivation;
        _alphaDashboard = alphaDashboard;
        _alphaScreener = alphaScreener;
        _alphaPaper = alphaPaper;
        _alphaJournal = alphaJournal;
        _alphaBacktest = alphaBacktest;
        _alphaCompany = alphaCompany;
        _adminHub = adminHub;
        _help = help;
        Updates = updatePanel;
        License = licensePanel;
        _logger = logger;
        // Lets the update panel pass manual check outcomes back to this class, which shows the
        // matching dialogs in PresentManualUpdateCheckResultAsync.
        Updates.PresentManualCheckResultAsync = PresentManualUpdateCheckResultAsync;
        // Keeps CheckForUpdatesCommand's can-execute state in step with the panel's own busy and
        // installing flags.
        Updates.PropertyChanged += OnUpdatesPropertyChanged;
        // The login screen raises this after a successful login; the handler awaits the whole
        // entry sequence, reminders included.
        _login.LoginSucceeded += async () => await EnterAuthenticatedShellAsync();
        // Cross-module jump. Navigation comes first, so the loans module's LoadAsync has finished
        // before the specific loan is opened.
        _accountsStatus.NavigateToLoanAsync = async loanId =>
        {
            await NavigateAsync("finance.loans");
            await _loans.OpenLoanAsync(loanId);
        };
        // One delegate shared by the projects, goals and assets modules, so the navigate-then-open
        // order for planner tasks is defined in one place.
        Func<long, Task> openPlannerTask = async taskId =>
        {
            await NavigateAsync("planer.planer");
            await _planerModule.OpenTaskByIdAsync(taskId);
        };
        _projectsModule.NavigateToPlannerTaskAsync = openPlannerTask;
        _goalsModule.NavigateToPlannerTaskAsync = openPlannerTask;
        _assetsModule.NavigateToPlannerTaskAsync = openPlannerTask;
        // The account filter is set before navigating, so it is already in place when
        // NavigateAsync calls _transactions.LoadAsync.
        _accountsStatus.NavigateToCardTransactionsAsync = async (accountId, accountName) =>
        {
            _transactions.PrepareAccountFilter(accountId, accountName);
            await NavigateAsync("finance.transactions");
        };
        _bankImport.NavigateToTransactionsAsync = () => NavigateAsync("finance.transactions");
        // Builds a category filter for the budget's selected year and month. The row's IsExpense
        // flag chooses the EXPENSE or INCOME type string.
        _budgets.NavigateToItemTransactionsAsync = async row =>
        {
            _transactions.PrepareCategoryPeriodFilter(row.Source.CategoryId, row.Category, _budgets.Year, _budgets.Month, row.IsExpense ? "EXPENSE" : "INCOME");
            await NavigateAsync("finance.transactions");
        };
        _alphaActivation.NavigateToLicenseAsync = () => NavigateAsync("license");

        // Commands bound by the window. OpenNotifications and CheckForUpdates have can-execute
        // predicates, which are re-evaluated only through the explicit NotifyCanExecuteChanged
        // calls in CanOpenNotifications, IsBusy, CheckForUpdatesAsync and
        // OnUpdatesPropertyChanged.
        NavigateCommand = new AsyncRelayCommand<string>(NavigateAsync);
        SelectNavCommand = new AsyncRelayCommand<NavMenuItem>(SelectNavAsync);
        LogoutCommand = new RelayCommand(Logout);
        OpenSecurityCommand = new AsyncRelayCommand(() => NavigateAsync("admin.security"));
        ToggleThemeCommand = new RelayCommand(ToggleTheme);
        ToggleSidebarCommand = new RelayCommand(ToggleSidebar);
        OpenNotificationsCommand = new AsyncRelayCommand(
            () => NavigateAsync("admin.notifications"),
            () => CanOpenNotifications);
        OpenNewTransactionCommand = new AsyncRelayCommand(OpenNewTransactionAsync);
        OpenHelpCommand = new AsyncRelayCommand(() => OpenHelpAsync());
        // Disabled while this shell or the update panel is busy, or while an update is being
        // installed.
        CheckForUpdatesCommand = new AsyncRelayCommand(
            CheckForUpdatesAsync,
            () => !IsBusy && !Updates.IsBusy && !Updates.IsInstallingUpdate);

        // The window shows the login view until login. NavigateAsync cannot replace it before
        // then, because IsAuthenticated is still false.
        CurrentContent = _login;
        // Assigned to the field directly, so no change events fire during construction.
        // ReadSidebarCollapsed reads _appPaths, which is already assigned above.
        _isSidebarCollapsed = ReadSidebarCollapsed();
    }

    public LoginViewModel Login => _login;

    public UpdatePanelViewModel Updates { get; }

    public LicensePanelViewModel License { get; }

    public IAsyncRelayCommand<string?> NavigateCommand { get; }

    public IAsyncRelayCommand<NavMenuItem?> SelectNavCommand { get; }

    public IRelayCommand LogoutCommand { get; }

    public IAsyncRelayCommand OpenSecurityCommand { get; }

    public IRelayCommand ToggleThemeCommand { get; }

    public IRelayCommand ToggleSidebarCommand { get; }

    public IAsyncRelayCommand OpenNotificationsCommand { get; }

    public IAsyncRelayCommand OpenNewTransactionCommand { get; }

    public IAsyncRelayCommand OpenHelpCommand { get; }

    public IAsyncRelayCommand CheckForUpdatesCommand { get; }

    public ObservableCollection<NavMenuItem> MainNavItems { get; } = new();

    public ObservableCollection<NavMenuItem> FooterNavItems { get; } = new();

    /// <summary>
    /// Paths passed through from IAppPaths for display. They raise no change notification.
    /// </summary>
    public string DataDirectory => _appPaths.DataDirectory;

    public string DatabasePath => _appPaths.DatabasePath;

    public string LicensePath => _appPaths.LicensePath;

    public string LogDirectory => _appPaths.LogDirectory;

    /// <summary>
    /// The screen view model currently shown. Only this class assigns it: in the constructor,
    /// NavigateAsync, OpenHelpAsync and Logout.
    /// </summary>
    public object? CurrentContent
    {
        get => _currentContent;
        private set => SetProperty(ref _currentContent, value);
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string Breadcrumb
    {
        get => _breadcrumb;
        private set => SetProperty(ref _breadcrumb, value);
    }

    /// <summary>
    /// Also raises UserMenuAutomationName, which is computed from this label.
    /// </summary>
    public string UserLabel
    {
        get => _userLabel;
        private set
        {
            if (SetProperty(ref _userLabel, value))
            {
                OnPropertyChanged(nameof(UserMenuAutomationName));
            }
        }
    }

    public string UserInitials
    {
        get => _userInitials;
        private set => SetProperty(ref _userInitials, value);
    }

    public string AccountLabel
    {
        get => _accountLabel;
        private set => SetProperty(ref _accountLabel, value);
    }

    public string UserEmailLabel
    {
        get => _userEmailLabel;
        private set => SetProperty(ref _userEmailLabel, value);
    }

    /// <summary>
    /// A change here also raises ShowAccountKindLabel, which hides the kind label while it is
    /// blank.
    /// </summary>
    public string AccountKindLabel
    {
        get => _accountKindLabel;
        private set
        {
            if (SetProperty(ref _accountKindLabel, value))
            {
                OnPropertyChanged(nameof(ShowAccountKindLabel));
            }
        }
    }

    public bool ShowAccountKindLabel => !string.IsNullOrWhiteSpace(AccountKindLabel);

    /// <summary>
    /// A change here also raises TwoFactorStatusLabel, which is derived from this flag.
    /// </summary>
    public bool IsTwoFactorEnabled
    {
        get => _isTwoFactorEnabled;
        private set
        {
            if (SetProperty(ref _isTwoFactorEnabled, value))
            {
                OnPropertyChanged(nameof(TwoFactorStatusLabel));
            }
        }
    }

    public string TwoFactorStatusLabel => IsTwoFactorEnabled ? "Włączone" : "Wyłączone";

    public bool ShowUserMenuDetails
    {
        get => _showUserMenuDetails;
        private set => SetProperty(ref _showUserMenuDetails, value);
    }

    /// <summary>
    /// Accessible name for the user menu. While no user label is set, for example after logout, it
    /// falls back to the plain menu name.
    /// </summary>
    public string UserMenuAutomationName =>
        string.IsNullOrWhiteSpace(UserLabel) ? "Menu użytkownika" : $"Menu użytkownika: {UserLabel}";

    /// <summary>
    /// Shows a dash placeholder when the update panel has no current version.
    /// </summary>
    public string AppVersionLabel =>
        string.IsNullOrWhiteSpace(Updates.CurrentVersion) ? "Wersja: —" : $"Wersja: {Updates.CurrentVersion}";

    public bool IsAuthenticated
    {
        get => _isAuthenticated;
        private set => SetProperty(ref _isAuthenticated, value);
    }

    /// <summary>
    /// Each change re-evaluates CheckForUpdatesCommand, whose predicate reads this flag.
    /// InitializeAsync, CheckForUpdatesAsync and NavigateAsync set it and clear it in finally, so
    /// it is false again even after a failed load.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                CheckForUpdatesCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsReady
    {
        get => _isReady;
        private set => SetProperty(ref _isReady, value);
    }

    public bool IsDarkTheme
    {
        get => _isDarkTheme;
        private set => SetProperty(ref _isDarkTheme, value);
    }

    /// <summary>
    /// Only this setter raises the three dependent layout properties. Saving the state to disk is
    /// left to the callers, ToggleSidebar and SelectNavAsync.
    /// </summary>
    public bool IsSidebarCollapsed
    {
        get => _isSidebarCollapsed;
        private set
        {
            if (SetProperty(ref _isSidebarCollapsed, value))
            {
                OnPropertyChanged(nameof(SidebarColumnWidth));
                OnPropertyChanged(nameof(SidebarToggleGlyph));
                OnPropertyChanged(nameof(SidebarToggleTooltip));
            }
        }
    }

    /// <summary>
    /// The sidebar column is 72 units wide when collapsed and 220 when expanded.
    /// </summary>
    public System.Windows.GridLength SidebarColumnWidth =>
        IsSidebarCollapsed ? new System.Windows.GridLength(72d) : new System.Windows.GridLength(220d);

    public string SidebarToggleGlyph => IsSidebarCollapsed ? "\uE76C" : "\uE76B";

    public string SidebarToggleTooltip => IsSidebarCollapsed
        ? "Rozwiń nawigację"
        : "Zwiń nawigację";

    /// <summary>
    /// The IsDarkTheme setter does not raise these two theme properties, so ToggleTheme raises them
    /// itself.
    /// </summary>
    public string ThemeToggleGlyph => IsDarkTheme ? "\uE706" : "\uE708";

    public string ThemeToggleTooltip => IsDarkTheme ? "Motyw jasny" : "Motyw ciemny";

    /// <summary>
    /// Starts false and is recomputed by RefreshNavigationAsync. A change re-evaluates
    /// OpenNotificationsCommand, which uses this flag as its can-execute predicate.
    /// </summary>
    public bool CanOpenNotifications
    {
        get => _canOpenNotifications;
        private set
        {
            if (SetProperty(ref _canOpenNotifications, value))
            {
                OpenNotificationsCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Start-up sequence, called once while the login screen is shown. The theme is applied before
    /// IsBusy is raised, so the window has its colors even if later steps fail. If the terms are
    /// refused, the application exits with code 1. Any exception from the other steps is logged and
    /// becomes a not-ready status instead of propagating.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        _themeService.Initialize();
        IsDarkTheme = _themeService.IsDark;
        IsBusy = true;
        try
        {
            // Terms acceptance comes first. Nothing else runs without it, not even the pending
            // notification retry.
            if (!await EnsureRegulaminAcceptedAsync(cancellationToken))
            {
                IsReady = false;
                Status = "Brak akceptacji Regulaminu — aplikacja nie może kontynuować.";
                // Application.Current may be null, hence the null-conditional call. The return
                // below still passes through finally, which clears IsBusy.
                System.Windows.Application.Current?.Shutdown(1);
                return;
            }

            // Asks the EULA service to retry its pending notification, now that acceptance is
            // confirmed.
            await _eulaLicenseService.RetryPendingNotificationAsync(cancellationToken);

            var result = await _startupHealthService.CheckAsync(cancellationToken);
            IsReady = result.IsReady;
            // When the environment is not ready, the health service's own status text replaces the
            // login prompt.
            Status = result.IsReady ? "Środowisko gotowe — zaloguj się, aby kontynuować." : result.Status;
            await Updates.InitializeAsync(cancellationToken);
            var feedResult = await Updates.CheckAndApplyFromFeedAsync(false, cancellationToken);
            // A Launched result from the feed check ends start-up here, so License.InitializeAsync
            // is skipped.
            if (feedResult == UpdateFeedCheckResult.Launched)
            {
                return;
            }

            await License.InitializeAsync(cancellationToken);
        }
        catch (Exception exception)
        {
            // Logs through the cached delegate defined at the end of the class, then marks the
            // shell as not ready.
            LogStartupHealthFailure(_logger, exception);
            IsReady = false;
            Status = "Nie udało się sprawdzić środowiska. Szczegóły w logu.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Manual update check behind CheckForUpdatesCommand. The panel's status replaces the shell
    /// status only when it is not blank; otherwise the checking message stays. There is no catch,
    /// so an exception from the panel passes to the command after finally has cleared IsBusy.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        Status = "Sprawdzanie aktualizacji...";
        IsBusy = true;
        try
        {
            await Updates.CheckForUpdatesAsync();
            Status = string.IsNullOrWhiteSpace(Updates.Status) ? Status : Updates.Status;
        }
        finally
        {
            IsBusy = false;
            // The IsBusy setter notifies only when the value really changes. This extra call makes
            // the command re-read the panel's flags as well.
            CheckForUpdatesCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Maps a manual check result to a modal dialog and returns a completed task after the dialog
    /// closes. Results not listed here, such as Launched, show nothing. For Failed, the panel's
    /// status text is the message when it has one; otherwise a generic failure text is shown.
    /// </summary>
    private Task PresentManualUpdateCheckResultAsync(UpdateFeedCheckResult result)
    {
        switch (result)
        {
            case UpdateFeedCheckResult.UpToDate:
                SystemUpToDateDialog.Show(Updates.CurrentVersion);
                break;
            case UpdateFeedCheckResult.FeedNotConfigured:
                UpdateNoticeDialog.Show(UpdateNoticeDialog.CreateFeedNotConfiguredModel());
                break;
            case UpdateFeedCheckResult.Failed:
                System.Windows.MessageBox.Show(
                    string.IsNullOrWhiteSpace(Updates.Status)
                        ? "Sprawdzenie aktualizacji nie powiodło się."
                        : Updates.Status,
                    "Aktualizacje",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                break;
            case UpdateFeedCheckResult.Skipped:
                System.Windows.MessageBox.Show(
                    "Sprawdzenie aktualizacji jest chwilowo niedostępne.",
                    "Aktualizacje",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                break;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Only the two panel flags read by the command's predicate trigger a re-evaluation; other
    /// panel property changes are ignored.
    /// </summary>
    private void OnUpdatesPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(UpdatePanelViewModel.IsBusy)
            or nameof(UpdatePanelViewModel.IsInstallingUpdate))
        {
            CheckForUpdatesCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Returns true once the EULA service reports that no acceptance is required. When the dialog
    /// returns true, the method calls itself, re-reads the status and may show the dialog again,
    /// until the service is satisfied or the user declines. A false result makes InitializeAsync
    /// shut the application down.
    /// </summary>
    private async Task<bool> EnsureRegulaminAcceptedAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var status = await _eulaLicenseService.GetStatusAsync(cancellationToken);
        if (!status.AcceptanceRequired)
        {
            return true;
        }

        if (ShowRegulaminAcceptanceAsync is null)
        {
            // Without a dialog hook the method can only report. A user with no accepted version
            // gets the registration message; otherwise the message names the bundled version that
            // needs acceptance.
            Status = status.AcceptedVersion is null
                ? "Wymagana Rejestracja (akceptacja Regulaminu)."
                : $"Wymagana akceptacja Regulaminu {status.Bundled.Version}.";
            return false;
        }

        return await ShowRegulaminAcceptanceAsync()
            ? await EnsureRegulaminAcceptedAsync(cancellationToken)
            : false;
    }

    /// <summary>
    /// IsAuthenticated must be true before NavigateAsync, which would otherwise return at once. The
    /// three reminders run one after another after the dashboard loads. Each catches its own
    /// errors, so a failing license reminder still lets the insurance and loss alerts run.
    /// </summary>
    private async Task EnterAuthenticatedShellAsync()
    {
        IsAuthenticated = true;
        RefreshUserSummary();
        await NavigateAsync("dashboard");
        await ShowLicenseExpiryReminderIfNeededAsync();
        await ShowInsuranceExpiryReminderIfNeededAsync();
        await ShowPositionLossAlertsIfNeededAsync();
    }

    /// <summary>
    /// A null reminder from the service means nothing is due. Otherwise the reminder is marked as
    /// shown after the dialog closes, whichever button was chosen and before any navigation. Only
    /// the confirm button opens the license panel.
    /// </summary>
    private async Task ShowLicenseExpiryReminderIfNeededAsync()
    {
        try
        {
            var reminder = await _licenseExpiryReminderService.GetPendingReminderAsync();
            if (reminder is null)
            {
                return;
            }

            bool openLicense = ConfirmDialog.Show(
                "Licencja wygasa wkrótce",
                reminder.Message,
                "Odnowienie: wgraj nowy podpisany plik JSON w panelu Licencja.",
                "Otwórz Licencję",
                "Później",
                $"Próg przypomnienia: {reminder.DaysBefore} dni przed końcem ważności.");

            await _licenseExpiryReminderService.MarkReminderShownAsync(reminder);

            if (openLicense)
            {
                await NavigateAsync("license");
            }
        }
        catch (Exception exception)
        {
            LogLicenseExpiryReminderFailure(_logger, exception);
        }
    }

    /// <summary>
    /// Same pattern as the license reminder: null means nothing is due, the reminder is marked as
    /// shown whatever the answer, and confirming opens the insurance register route.
    /// </summary>
    private async Task ShowInsuranceExpiryReminderIfNeededAsync()
    {
        try
        {
            var reminder = await _insuranceExpiryReminderService.GetPendingReminderAsync();
            if (reminder is null)
            {
                return;
            }

            bool openInsurances = ConfirmDialog.Show(
                "Ubezpieczenie wygasa wkrótce",
                reminder.Message,
                "Sprawdź polisę w rejestrze Ubezpieczenia i przedłuż ochronę, jeśli to potrzebne.",
                "Otwórz Ubezpieczenia",
                "Później",
                $"Próg przypomnienia: {reminder.DaysBefore} dni przed końcem ważności.");

            await _insuranceExpiryReminderService.MarkReminderShownAsync(reminder);

            if (openInsurances)
            {
                await NavigateAsync("assets.insurances");
            }
        }
        catch (Exception exception)
        {
            LogInsuranceExpiryReminderFailure(_logger, exception);
        }
    }

    /// <summary>
    /// Unlike the other two reminders, the marking call takes no argument. Confirming navigates
    /// first, so the invest module has loaded before its loss-alert tab is selected.
    /// </summary>
    private async Task ShowPositionLossAlertsIfNeededAsync()
    {
        try
        {
            var reminder = await _positionLossAlertService.GetPendingDialogReminderAsync();
            if (reminder is null)
            {
                return;
            }

            bool openInvest = ConfirmDialog.Show(
                "Alert strat pozycji",
                reminder.Message,
                "Sprawdź pozycje w module Inwestycje. Próg możesz zmienić globalnie lub dla pojedynczej pozycji.",
                "Otwórz Inwestycje",
                "Później",
                "Spadek względem średniej ceny zakupu.");

            await _positionLossAlertService.MarkDialogShownAsync();

            if (openInvest)
            {
                await NavigateAsync("invest.invest");
                _investModule.SelectLossAlertsTab();
            }
        }
        catch (Exception exception)
        {
            LogPositionLossAlertFailure(_logger, exception);
        }
    }

    /// <summary>
    /// Rebuilds the user menu labels from the session, or clears them when there is no current
    /// user. Example: DisplayName null, Username " demo ", no account name. This gives UserLabel "
    /// demo ", initials "DE", email label "demo", AccountLabel "Konto: demo", and the kind label
    /// "Konto osobiste".
    /// </summary>
    public void RefreshUserSummary()
    {
        var user = _userSession.CurrentUser;
        if (user is null)
        {
            ClearUserSummary();
            return;
        }

        UserLabel = user.DisplayName ?? user.Username ?? "Użytkownik";
        UserInitials = BuildInitials(UserLabel);
        UserEmailLabel = string.IsNullOrWhiteSpace(user.Username) ? string.Empty : user.Username.Trim();
        AccountLabel = FormatAccountLabel(_accountContext.Current?.AccountName, user.Username);
        AccountKindLabel = ResolveAccountKindLabel(AccountLabel, UserEmailLabel);
        IsTwoFactorEnabled = user.TwoFactorEnabled;
        // The UserLabel setter raises this only when the label changes; raising it here covers the
        // case where the label stayed the same.
        OnPropertyChanged(nameof(UserMenuAutomationName));
    }

    /// <summary>
    /// Compact mode hides the user menu details: passing true sets ShowUserMenuDetails to false.
    /// </summary>
    public void SetUserMenuCompactMode(bool compact)
    {
        ShowUserMenuDetails = !compact;
    }

    /// <summary>
    /// Restores the signed-out defaults, including "?" initials and two-factor shown as off.
    /// </summary>
    private void ClearUserSummary()
    {
        UserLabel = string.Empty;
        UserInitials = "?";
        AccountLabel = string.Empty;
        UserEmailLabel = string.Empty;
        AccountKindLabel = string.Empty;
        IsTwoFactorEnabled = false;
        OnPropertyChanged(nameof(UserMenuAutomationName));
    }

    /// <summary>
    /// Navigates first, so the transactions screen is loaded and shown, and then starts a new entry
    /// on it.
    /// </summary>
    private async Task OpenNewTransactionAsync()
    {
        await NavigateAsync("finance.transactions");
        await _transactions.BeginCreateAsync();
    }

    /// <summary>
    /// Works only after login. The context comes first from contextId, then from the help
    /// accessor's current context, then from the active route; the registry maps it to a topic, and
    /// sectionId is passed on unchanged. The active route becomes "help" before the menu rebuild,
    /// so the help item is highlighted. Unlike NavigateAsync, this method does not touch IsBusy.
    /// </summary>
    public async Task OpenHelpAsync(string? contextId = null, string? sectionId = null)
    {
        if (!IsAuthenticated)
        {
            return;
        }

        var requestedContext = contextId ?? _helpContextAccessor.CurrentContextId ?? (_isAuthenticated ? _activeRoute : "login");
        var topicId = _helpContextRegistry.ResolveTopicId(requestedContext);
        _activeRoute = "help";
        await RefreshNavigationAsync();
        Breadcrumb = "Pomoc";
        CurrentContent = _help;
        await _help.LoadAsync(topicId, sectionId);
        Status = _help.Status;
    }

    /// <summary>
    /// Central route switch. Blank routes and any call before login are ignored. The active route
    /// and the sidebar are updated before the target loads, so the menu shows the new choice while
    /// the load runs. Each case sets the breadcrumb, shows the screen, awaits its LoadAsync and
    /// copies its status.
    /// </summary>
    private async Task NavigateAsync(string? route)
    {
        if (string.IsNullOrWhiteSpace(route) || !IsAuthenticated)
        {
            return;
        }

        IsBusy = true;
        try
        {
            _activeRoute = route;
            await RefreshNavigationAsync();

            switch (route)
            {
                case "dashboard":
                    Breadcrumb = "Pulpit";
                    CurrentContent = _dashboard;
                    await _dashboard.LoadAsync();
                    Status = _dashboard.Status;
                    break;
                case "finance.summary":
                    Breadcrumb = "Finanse / Budżet / Wydatki";
                    CurrentContent = _summary;
                    await _summary.LoadAsync();
                    Status = _summary.Status;
                    break;
                case "finance.accounts":
                    Breadcrumb = "Konfiguracja / Konta";
                    CurrentContent = _accounts;
                    await _accounts.LoadAsync();
                    Status = _accounts.Status;
                    break;
                case "finance.categories":
                    Breadcrumb = "Konfiguracja / Kategorie";
                    CurrentContent = _categories;
                    await _categories.LoadAsync();
                    Status = _categories.Status;
                    break;
                case "finance.transactions":
                    Breadcrumb = "Finanse / Transakcje";
                    CurrentContent = _transactions;
                    await _transactions.LoadAsync();
                    Status = _transactions.Status;
                    break;
                case "finance.bank-import":
                    Breadcrumb = "Konfiguracja / Import transakcji";
                    CurrentContent = _bankImport;
                    await _bankImport.LoadAsync();
                    Status = _bankImport.Status;
                    break;
                case "finance.loans":
                    Breadcrumb = "Kredyty";
                    CurrentContent = _loans;
                    await _loans.LoadAsync();
                    Status = _loans.Status;
                    break;
                case "accounts.status":
                    Breadcrumb = "Finanse / Stan kont";
                    CurrentContent = _accountsStatus;
                    await _accountsStatus.LoadAsync();
                    Status = _accountsStatus.Status;
                    break;
                case "finance.monthly-status":
                    Breadcrumb = "Finanse / Stan miesięczny";
                    CurrentContent = _monthlyStatus;
                    await _monthlyStatus.LoadAsync();
                    Status = _monthlyStatus.Status;
                    break;
                case "assets.assets":
                    Breadcrumb = "Majątek";
                    CurrentContent = _assetsModule;
                    await _assetsModule.LoadAsync();
                    Status = _assetsModule.Status;
                    break;
                case "assets.insurances":
                    Breadcrumb = "Ubezpieczenia";
                    CurrentContent = _insurancesModule;
                    await _insurancesModule.LoadAsync();
                    Status = _insurancesModule.Status;
                    break;
                case "projects.projects":
                    Breadcrumb = "Projekty";
                    CurrentContent = _projectsModule;
                    await _projectsModule.LoadAsync();
                    Status = _projectsModule.Status;
                    break;
                case "planer.planer":
                    Breadcrumb = "Planer";
                    CurrentContent = _planerModule;
                    await _planerModule.LoadAsync();
                    Status = _planerModule.Status;
                    break;
                case "goals.goals":
                    Breadcrumb = "Cele";
                    CurrentContent = _goalsModule;
                    await _goalsModule.LoadAsync();
                    Status = _goalsModule.Status;
                    break;
                case "rentals.rentals":
                    Breadcrumb = "Wynajem";
                    CurrentContent = _rentalsModule;
                    await _rentalsModule.LoadAsync();
                    Status = _rentalsModule.Status;
                    break;
                case "invest.invest":
                    Breadcrumb = "Inwestycje / Portfele";
                    CurrentContent = _investModule;
                    await _investModule.LoadAsync();
                    Status = _investModule.Status;
                    break;
                case "invest.calculators":
                    Breadcrumb = "Inwestycje / Kalkulatory";
                    CurrentContent = _calculatorsModule;
                    await _calculatorsModule.LoadAsync();
                    Status = _calculatorsModule.Status;
                    break;
                case "alpha.activation":
                    Breadcrumb = "GPW Alpha / Aktywacja";
                    CurrentContent = _alphaActivation;
                    await _alphaActivation.LoadAsync();
                    Status = _alphaActivation.Status;
                    break;
                // For the GPW Alpha screens, a false result from LoadAsync makes the shell fall
                // back to the activation screen. It marks that route active again, rebuilds the
                // menu and replaces the breadcrumb set just above. The screener, paper, journal,
                // backtest and company cases repeat the same fallback.
                case "alpha.dashboard":
                    Breadcrumb = "GPW Alpha / Dashboard";
                    if (!await _alphaDashboard.LoadAsync())
                    {
                        CurrentContent = _alphaActivation;
                        await _alphaActivation.LoadAsync();
                        _activeRoute = "alpha.activation";
                        await RefreshNavigationAsync();
                        Breadcrumb = "GPW Alpha / Aktywacja";
                        Status = _alphaActivation.Status;
                    }
                    else
                    {
                        CurrentContent = _alphaDashboard;
                        Status = _alphaDashboard.Status;
                    }
                    break;
                case "alpha.screener":
                    Breadcrumb = "GPW Alpha / Screener";
                    if (!await _alphaScreener.LoadAsync())
                    {
                        CurrentContent = _alphaActivation;
                        await _alphaActivation.LoadAsync();
                        _activeRoute = "alpha.activation";
                        await RefreshNavigationAsync();
                        Breadcrumb = "GPW Alpha / Aktywacja";
                        Status = _alphaActivation.Status;
                    }
                    else
                    {
                        CurrentContent = _alphaScreener;
                        Status = _alphaScreener.Status;
                    }
                    break;
                case "alpha.paper":
                    Breadcrumb = "GPW Alpha / Portfel paper";
                    if (!await _alphaPaper.LoadAsync())
                    {
                        CurrentContent = _alphaActivation;
                        await _alphaActivation.LoadAsync();
                        _activeRoute = "alpha.activation";
                        await RefreshNavigationAsync();
                        Breadcrumb = "GPW Alpha / Aktywacja";
                        Status = _alphaActivation.Status;
                    }
                    else
                    {
                        CurrentContent = _alphaPaper;
                        Status = _alphaPaper.Status;
                    }
                    break;
                case "alpha.journal":
                    Breadcrumb = "GPW Alpha / Dziennik";
                    if (!await _alphaJournal.LoadAsync())
                    {
                        CurrentContent = _alphaActivation;
                        await _alphaActivation.LoadAsync();
                        _activeRoute = "alpha.activation";
                        await RefreshNavigationAsync();
                        Breadcrumb = "GPW Alpha / Aktywacja";
                        Status = _alphaActivation.Status;
                    }
                    else
                    {
                        CurrentContent = _alphaJournal;
                        Status = _alphaJournal.Status;
                    }
                    break;
                case "alpha.backtest":
                    Breadcrumb = "GPW Alpha / Backtest";
                    if (!await _alphaBacktest.LoadAsync())
                    {
                        CurrentContent = _alphaActivation;
                        await _alphaActivation.LoadAsync();
                        _activeRoute = "alpha.activation";
                        await RefreshNavigationAsync();
                        Breadcrumb = "GPW Alpha / Aktywacja";
                        Status = _alphaActivation.Status;
                    }
                    else
                    {
                        CurrentContent = _alphaBacktest;
                        Status = _alphaBacktest.Status;
                    }
                    break;
                case "alpha.company":
                    Breadcrumb = "GPW Alpha / Company";
                    if (!await _alphaCompany.LoadAsync())
                    {
                        CurrentContent = _alphaActivation;
                        await _alphaActivation.LoadAsync();
                        _activeRoute = "alpha.activation";
                        await RefreshNavigationAsync();
                        Breadcrumb = "GPW Alpha / Aktywacja";
                        Status = _alphaActivation.Status;
                    }
                    else
                    {
                        CurrentContent = _alphaCompany;
                        Status = _alphaCompany.Status;
                    }
                    break;
                case "finance.budgets":
                    Breadcrumb = "Finanse / Budżet miesięczny";
                    CurrentContent = _budgets;
                    await _budgets.LoadAsync();
                    Status = _budgets.Status;
                    break;
                case "finance.budget-rules":
                    Breadcrumb = "Konfiguracja / Reguły budżetowe";
                    CurrentContent = _budgetRules;
                    await _budgetRules.LoadAsync();
                    Status = _budgetRules.Status;
                    break;
                case "finance.analysis":
                    Breadcrumb = "Finanse / Analiza finansów";
                    CurrentContent = _analysis;
                    await _analysis.LoadAsync();
                    Status = _analysis.Status;
                    break;
                case "finance.nbp-rates":
                    Breadcrumb = "Konfiguracja / Kursy walut NBP";
                    CurrentContent = _nbpRates;
                    await _nbpRates.LoadAsync();
                    Status = _nbpRates.Status;
                    break;
                // Several routes share the admin hub view model and differ only in the section key
                // passed to LoadAsync, such as "limits" here or "security" for admin.security.
                case "config.contribution-limits":
                    Breadcrumb = "Konfiguracja / Limity IKE/IKZE";
                    CurrentContent = _adminHub;
                    await _adminHub.LoadAsync("limits");
                    Status = _adminHub.Status;
                    break;
                // The update panel is not reloaded here; it shows whatever state it already holds.
                case "updates":
                    Breadcrumb = "Administracja / Aktualizacje";
                    CurrentContent = Updates;
                    Status = Updates.Status;
                    break;
                // The license panel is initialized again on every visit, and its Message, not a
                // Status property, feeds the status bar.
                case "license":
                    Breadcrumb = "Administracja / Licencja";
                    CurrentContent = License;
                    await License.InitializeAsync();
                    Status = License.Message;
                    break;
                case "admin.hub":
                    Breadcrumb = "Administracja / Organizacja";
                    CurrentContent = _adminHub;
                    await _adminHub.LoadAsync("hub");
                    Status = _adminHub.Status;
                    break;
                case "admin.security":
                    Breadcrumb = "Administracja / Bezpieczeństwo";
                    CurrentContent = _adminHub;
                    await _adminHub.LoadAsync("security");
                    Status = _adminHub.Status;
                    break;
                case "admin.backup":
                    Breadcrumb = "Administracja / Backup";
                    CurrentContent = _adminHub;
                    await _adminHub.LoadAsync("backup");
                    Status = _adminHub.Status;
                    break;
                case "admin.audit":
                    Breadcrumb = "Administracja / Audyt";
                    CurrentContent = _adminHub;
                    await _adminHub.LoadAsync("audit");
                    Status = _adminHub.Status;
                    break;
                case "admin.notifications":
                    Breadcrumb = "Administracja / Powiadomienia";
                    CurrentContent = _adminHub;
                    await _adminHub.LoadAsync("notifications");
                    Status = _adminHub.Status;
                    break;
                case "admin.tools":
                    Breadcrumb = "Administracja / Diagnostyka";
                    CurrentContent = _adminHub;
                    await _adminHub.LoadAsync("tools");
                    Status = _adminHub.Status;
                    break;
                case "admin.onboarding":
                    Breadcrumb = "Administracja / Konfiguracja początkowa";
                    CurrentContent = _adminHub;
                    await _adminHub.LoadAsync("onboarding");
                    Status = _adminHub.Status;
                    break;
                // Loads help with no topic. OpenHelpAsync, by contrast, works out a topic from the
                // current context.
                case "help":
                    Breadcrumb = "Pomoc";
                    CurrentContent = _help;
                    await _help.LoadAsync();
                    Status = _help.Status;
                    break;
                // An unknown route keeps the current screen but has already been marked active in
                // the menu; only the status text changes.
                default:
                    Status = "Ten ekran będzie dostępny w kolejnym etapie.";
                    break;
            }
        }
        finally
        {
            // Runs even when a load throws. The exception then reaches the caller, usually an
            // async command.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Rebuilds both menu collections from scratch for the active route. The expanded group is
    /// chosen before the items are created, because each NavMenuItem receives its expanded state in
    /// its constructor. Items whose Placement is "footer", in any letter case, go to the footer
    /// list; all others go to the main list.
    /// </summary>
    private async Task RefreshNavigationAsync()
    {
        var navigationItems = await _navigationService.GetItemsAsync(_activeRoute);
        var expandedKey = ResolveExpandedNavKey(navigationItems);
        _expandedNavKey = expandedKey;

        MainNavItems.Clear();
        FooterNavItems.Clear();

        foreach (var item in navigationItems)
        {
            var itemViewModel = new NavMenuItem(item, item.Key == expandedKey);

            if (string.Equals(item.Placement, "footer", StringComparison.OrdinalIgnoreCase))
                FooterNavItems.Add(itemViewModel);
            else
                MainNavItems.Add(itemViewModel);
        }

        // Notifications can be opened only if an available item with that route exists at the top
        // level or one level below it. Deeper levels are not searched.
        CanOpenNotifications = navigationItems.Any(item =>
            (string.Equals(item.Route, "admin.notifications", StringComparison.OrdinalIgnoreCase) && item.IsAvailable) ||
            item.Children.Any(child =>
                string.Equals(child.Route, "admin.notifications", StringComparison.OrdinalIgnoreCase) &&
                child.IsAvailable));
    }

    /// <summary>
    /// Order of choice: first, the first group that is active or has an active child; second, the
    /// previously expanded group if a group with that key still exists; otherwise none. So
    /// navigating to a child route opens its parent group even if the user had opened another one,
    /// while a route outside any group keeps the user's open group.
    /// </summary>
    private string? ResolveExpandedNavKey(IReadOnlyList<NavigationItem> items)
    {
        var activeParent = items.FirstOrDefault(item =>
            item.HasChildren &&
            (item.IsActive || item.Children.Any(child => child.IsActive)));

        if (activeParent is not null)
        {
            return activeParent.Key;
        }

        if (_expandedNavKey is not null &&
            items.Any(item => item.HasChildren && item.Key == _expandedNavKey))
        {
            return _expandedNavKey;
        }

        return null;
    }

    /// <summary>
    /// Ignores null and unavailable items, and a plain item navigates to its route. A group clicked
    /// while the sidebar is expanded only opens or closes. While the sidebar is collapsed, the
    /// click expands and saves the sidebar, toggles the group and navigates to its first available
    /// child, if there is one.
    /// </summary>
    private async Task SelectNavAsync(NavMenuItem? item)
    {
        if (item is null || !item.IsAvailable)
        {
            return;
        }

        if (item.HasChildren)
        {
            if (IsSidebarCollapsed)
            {
                IsSidebarCollapsed = false;
                PersistSidebarCollapsed(false);
                ToggleNavGroup(item);
                var firstChild = item.Children.FirstOrDefault(child => child.IsAvailable);
                if (firstChild is not null)
                {
                    await NavigateAsync(firstChild.Route);
                }

                return;
            }

            ToggleNavGroup(item);
            return;
        }

        await NavigateAsync(item.Route);
    }

    /// <summary>
    /// Works like an accordion. Opening a group closes every other group in both lists, so at most
    /// one stays open. Closing clears _expandedNavKey, so the next rebuild leaves every group
    /// closed unless the active route lies inside one.
    /// </summary>
    private void ToggleNavGroup(NavMenuItem item)
    {
        if (item.IsExpanded)
        {
            item.IsExpanded = false;
            _expandedNavKey = null;
            return;
        }

        foreach (var other in MainNavItems.Concat(FooterNavItems))
        {
            if (other.HasChildren)
            {
                other.IsExpanded = false;
            }
        }

        item.IsExpanded = true;
        _expandedNavKey = item.Key;
    }

    /// <summary>
    /// Clears the account context before signing the session out, then drops all signed-in UI
    /// state. Emptying the menus and _expandedNavKey gives the next login a fresh sidebar. Saved
    /// credentials are restored before the login view is shown again.
    /// </summary>
    private void Logout()
    {
        _accountContext.Clear();
        _userSession.SignOut();
        IsAuthenticated = false;
        ClearUserSummary();
        MainNavItems.Clear();
        FooterNavItems.Clear();
        _expandedNavKey = null;
        Breadcrumb = "Logowanie";
        _login.RestoreSavedCredentials();
        CurrentContent = _login;
        Status = "Wylogowano.";
    }

    /// <summary>
    /// Blank labels, labels equal to "Konto: " followed by the email (ignoring case and outer
    /// spaces), and any label starting with "Konto:" all count as a personal account. Any other
    /// label is returned trimmed; for example, the plain fallback "Konto" from FormatAccountLabel
    /// has no colon and comes back as "Konto".
    /// </summary>
    private static string ResolveAccountKindLabel(string accountLabel, string? email)
    {
        if (string.IsNullOrWhiteSpace(accountLabel))
        {
            return "Konto osobiste";
        }

        if (!string.IsNullOrWhiteSpace(email) &&
            string.Equals(accountLabel.Trim(), $"Konto: {email.Trim()}", StringComparison.OrdinalIgnoreCase))
        {
            return "Konto osobiste";
        }

        if (accountLabel.StartsWith("Konto:", StringComparison.OrdinalIgnoreCase))
        {
            return "Konto osobiste";
        }

        return accountLabel.Trim();
    }

    /// <summary>
    /// Prefers the trimmed account name, then "Konto: " followed by the trimmed username, then
    /// plain "Konto", so the result is never blank.
    /// </summary>
    private static string FormatAccountLabel(string? accountName, string? username)
    {
        if (!string.IsNullOrWhiteSpace(accountName))
        {
            return accountName.Trim();
        }

        if (!string.IsNullOrWhiteSpace(username))
        {
            return $"Konto: {username.Trim()}";
        }

        return "Konto";
    }

    /// <summary>
    /// Splits on spaces, dropping empty and padded entries. "ala ma kota" gives "AK" from the first
    /// and last parts, " demo " gives "DE", "x" gives "X", and an empty or all-space name gives
    /// "?".
    /// </summary>
    private static string BuildInitials(string displayName)
    {
        var parts = displayName.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length >= 2)
        {
            return $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[^1][0])}";
        }

        var value = parts.Length == 1 ? parts[0] : displayName.Trim();
        if (value.Length >= 2)
        {
            return value[..2].ToUpperInvariant();
        }

        return string.IsNullOrWhiteSpace(value) ? "?" : value[..1].ToUpperInvariant();
    }

    /// <summary>
    /// Reads IsDark back from the service after toggling, so this view model always mirrors the
    /// service instead of flipping its own flag.
    /// </summary>
    private void ToggleTheme()
    {
        _themeService.Toggle();
        IsDarkTheme = _themeService.IsDark;
        OnPropertyChanged(nameof(ThemeToggleGlyph));
        OnPropertyChanged(nameof(ThemeToggleTooltip));
    }

    /// <summary>
    /// Saves the new state after every toggle, so it is restored by ReadSidebarCollapsed on the
    /// next start.
    /// </summary>
    private void ToggleSidebar()
    {
        IsSidebarCollapsed = !IsSidebarCollapsed;
        PersistSidebarCollapsed(IsSidebarCollapsed);
    }

    /// <summary>
    /// Reads the "ui-sidebar" file in the data directory; only the trimmed text "collapsed", in any
    /// letter case, means collapsed. A missing file, any other text or any I/O exception gives the
    /// expanded default.
    /// </summary>
    private bool ReadSidebarCollapsed()
    {
        try
        {
            var path = Path.Combine(_appPaths.DataDirectory, "ui-sidebar");
            if (!File.Exists(path))
            {
                return false;
            }

            return string.Equals(File.ReadAllText(path).Trim(), "collapsed", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Writes the values read back by ReadSidebarCollapsed, creating the data directory first.
    /// Failures are swallowed: the sidebar still changes in memory, but the change is not kept for
    /// the next start.
    /// </summary>
    private void PersistSidebarCollapsed(bool collapsed)
    {
        try
        {
            Directory.CreateDirectory(_appPaths.DataDirectory);
            File.WriteAllText(Path.Combine(_appPaths.DataDirectory, "ui-sidebar"), collapsed ? "collapsed" : "expanded");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Log delegates built once with LoggerMessage.Define. Start-up failures are logged as errors
    /// and the three reminder failures as warnings, each with its own event id.
    /// </summary>
    private static readonly Action<ILogger, Exception?> LogStartupHealthFailure =
        LoggerMessage.Define(LogLevel.Error, new EventId(2001, nameof(MainWindowViewModel)), "Nieoczekiwany błąd podczas kontroli startowej.");

    private static readonly Action<ILogger, Exception?> LogLicenseExpiryReminderFailure =
        LoggerMessage.Define(LogLevel.Warning, new EventId(2002, nameof(MainWindowViewModel)), "Nie udało się sprawdzić przypomnienia o wygaśnięciu licencji.");

    private static readonly Action<ILogger, Exception?> LogInsuranceExpiryReminderFailure =
        LoggerMessage.Define(LogLevel.Warning, new EventId(2003, nameof(MainWindowViewModel)), "Nie udało się sprawdzić przypomnienia o wygaśnięciu ubezpieczenia.");

    private static readonly Action<ILogger, Exception?> LogPositionLossAlertFailure =
        LoggerMessage.Define(LogLevel.Warning, new EventId(2004, nameof(MainWindowViewModel)), "Nie udało się sprawdzić alertów strat pozycji inwestycyjnych.");
}
