/*
 * Drives the update panel. A package path, typed by the user or downloaded from the feed, is
 * inspected, then dry-run through the executor, then handed to an external launcher, after which
 * ShutdownRequested lets the host close the application. IsPackageValid and IsDryRunSuccessful
 * gate these steps through the commands' can-execute predicates, and changing PackagePath clears
 * both. Each long operation runs inside RunBusyAsync, which sets IsBusy, resets progress and turns
 * an exception into a Status message. Update history is loaded whole into a private list and
 * exposed fifteen entries at a time through HistoryItems.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Abstractions;
using NorlaVia.Application.Configuration;
using NorlaVia.Application.Updates;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorlaVia.Desktop.ViewModels;

public sealed class UpdatePanelViewModel : ObservableObject
{
    /// <summary>
    /// Precompiled log delegate shared by every caught failure in this class; it records the
    /// exception with a fixed message.
    /// </summary>
    private static readonly Action<ILogger, Exception?> LogUpdateUiFailure =
        LoggerMessage.Define(
            LogLevel.Error,
            new EventId(3001, nameof(UpdatePanelViewModel)),
            "Operacja modułu aktualizacji nie powiodła się.");

    /// <summary>
    /// Logged at information level when the feed URL is missing, with the missing option name and
    /// the release channel as arguments.
    /// </summary>
    private static readonly Action<ILogger, string, string, Exception?> LogFeedNotConfigured =
        LoggerMessage.Define<string, string>(
            LogLevel.Information,
            new EventId(3002, nameof(UpdatePanelViewModel)),
            "Sprawdzanie aktualizacji nie zostało uruchomione: brak parametru konfiguracyjnego {MissingParameter} (kanał={ReleaseChannel}).");

    /// <summary>
    /// Entries per history page; HistoryPageCount and ApplyHistoryPage both derive from it.
    /// </summary>
    private const int HistoryPageSize = 15;

    private readonly IUpdatePackageInspector _packageInspector;
    private readonly IUpdateExecutor _updateExecutor;
    private readonly IUpdateHistoryService _historyService;
    private readonly IUpdateLauncher _updateLauncher;
    private readonly IUpdateFeedClient _feedClient;
    private readonly IUpdatePackageDownloader _packageDownloader;
    private readonly IAppPaths _appPaths;
    private readonly UpdateOptions _options;
    private readonly ILogger<UpdatePanelViewModel> _logger;
    /// <summary>
    /// Full loaded history. HistoryItems only holds the slice for the current page.
    /// </summary>
    private readonly List<UpdateHistoryItemVm> _allHistoryItems = [];
    private bool _isBusy;
    private bool _hasHistory;
    private bool _isPackageValid;
    private bool _isDryRunSuccessful;
    private string _packagePath = string.Empty;
    /// <summary>
    /// Result of the last inspection. It is cleared whenever PackagePath changes, so a result for
    /// one file never stands for another.
    /// </summary>
    private UpdatePackageInspection? _inspection;
    private string _status = "Wybierz podpisaną paczkę aktualizacji.";
    private double _progressValue;
    private bool _isProgressIndeterminate;
    /// <summary>
    /// One-based page index, kept within 1 and the page count by the HistoryPage setter and by
    /// ApplyHistoryPage.
    /// </summary>
    private int _historyPage = 1;
    private string _packageTransition = string.Empty;
    private bool _isInstallingUpdate;
    /// <summary>
    /// Starts at 1, the same floor that ResetProgress, ApplyProgress and both launch sequences keep
    /// it at.
    /// </summary>
    private double _progressMaximum = 1;
    private string _progressStatus = string.Empty;

    public UpdatePanelViewModel(
        IUpdatePackageInspector packageInspector,
        IUpdateExecutor updateExecutor,
        IUpdateHistoryService historyService,
        IUpdateLauncher updateLauncher,
        IUpdateFeedClient feedClient,
        IUpdatePackageDownloader packageDownloader,
        IAppPaths appPaths,
        IOptions<UpdateOptions> options,
        ILogger<UpdatePanelViewModel> logger)
    {
        _packageInspector = packageInspector;
        _updateExecutor = updateExecutor;
        _historyService = historyService;
        _updateLauncher = updateLauncher;
        _feedClient = feedClient;
        _packageDownloader = packageDownloader;
        _appPaths = appPaths;
        _options = options.Value;
        _logger = logger;

        // Each predicate reads state that several setters change, so those setters call
        // NotifyUpdateCommands to have the commands re-query it.
        InspectCommand = new AsyncRelayCommand(InspectAsync, CanInspect);
        DryRunCommand = new AsyncRelayCommand(DryRunAsync, CanDryRun);
        InstallCommand = new AsyncRelayCommand(InstallAsync, CanInstall);
        CheckForUpdatesCommand = new AsyncRelayCommand(CheckForUpdatesAsync, CanCheckForUpdates);
        // Paging goes through the HistoryPage setter, which clamps the value and reloads the
        // visible slice. The predicates disable the commands at either end.
        HistoryPreviousCommand = new RelayCommand(() => HistoryPage--, () => CanGoHistoryPrevious);
        HistoryNextCommand = new RelayCommand(() => HistoryPage++, () => CanGoHistoryNext);
    }

    /// <summary>
    /// Raised after the launcher returns and the closing status is set, so the host can shut the
    /// application down.
    /// </summary>
    public event Action? ShutdownRequested;

    /// <summary>
    /// Optional confirmation hook that receives the from and to versions. When it is unset, feed
    /// updates proceed without asking.
    /// </summary>
    public Func<string, string, Task<bool>>? ConfirmAutoUpdateAsync { get; set; }

    /// <summary>
    /// Optional hook used only after a manual check. It receives whatever result the feed pipeline
    /// returned.
    /// </summary>
    public Func<UpdateFeedCheckResult, Task>? PresentManualCheckResultAsync { get; set; }

    public string CurrentVersion => _options.CurrentVersion;

    public string ReleaseChannel => _options.ReleaseChannel;

    /// <summary>
    /// Set while the external updater is being launched. It blocks the feed check independently of
    /// IsBusy.
    /// </summary>
    public bool IsInstallingUpdate
    {
        get => _isInstallingUpdate;
        private set
        {
            if (SetProperty(ref _isInstallingUpdate, value))
            {
                NotifyUpdateCommands();
            }
        }
    }

    public string PackagePath
    {
        get => _packagePath;
        set
        {
            // A new path invalidates everything derived from the old one. The inspection, the
            // dry-run result and the transition label are reset before the commands are
            // re-evaluated.
            if (SetProperty(ref _packagePath, value))
            {
                _inspection = null;
                IsPackageValid = false;
                IsDryRunSuccessful = false;
                PackageTransition = string.Empty;
                NotifyUpdateCommands();
            }
        }
    }

    public string Status
    {
        get => _status;
        private set
        {
            if (SetProperty(ref _status, value))
            {
                OnPropertyChanged(nameof(StatusTone));
                OnPropertyChanged(nameof(HasStatus));
            }
        }
    }

    public bool HasStatus => !string.IsNullOrWhiteSpace(Status);

    /// <summary>
    /// Tone comes from a case-insensitive substring search of the current status. Failure words are
    /// checked first because "niepoprawna" also contains "poprawna". For example, "Pobrana paczka
    /// jest niepoprawna." yields danger, "Paczka poprawna: ..." yields success, and any other text
    /// yields info.
    /// </summary>
    public string StatusTone => Status.Contains("nie powiódł", StringComparison.OrdinalIgnoreCase)
        || Status.Contains("nie powiodł", StringComparison.OrdinalIgnoreCase)
        || Status.Contains("błąd", StringComparison.OrdinalIgnoreCase)
        || Status.Contains("nie poprawna", StringComparison.OrdinalIgnoreCase)
        || Status.Contains("niepoprawna", StringComparison.OrdinalIgnoreCase)
            ? "danger"
            : Status.Contains("poprawna", StringComparison.OrdinalIgnoreCase)
              || Status.Contains("poprawnie", StringComparison.OrdinalIgnoreCase)
              || Status.Contains("Sukces", StringComparison.OrdinalIgnoreCase)
                ? "success"
                : "info";

    public bool HasHistory
    {
        get => _hasHistory;
        private set => SetProperty(ref _hasHistory, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(ShowProgress));
                NotifyUpdateCommands();
            }
        }
    }

    /// <summary>
    /// Progress is visible exactly while an operation runs inside RunBusyAsync.
    /// </summary>
    public bool ShowProgress => IsBusy;

    public double ProgressValue
    {
        get => _progressValue;
        private set => SetProperty(ref _progressValue, value);
    }

    public double ProgressMaximum
    {
        get => _progressMaximum;
        private set => SetProperty(ref _progressMaximum, value);
    }

    public bool IsProgressIndeterminate
    {
        get => _isProgressIndeterminate;
        private set => SetProperty(ref _isProgressIndeterminate, value);
    }

    public string ProgressStatus
    {
        get => _progressStatus;
        private set
        {
            if (SetProperty(ref _progressStatus, value))
            {
                OnPropertyChanged(nameof(HasProgressStatus));
            }
        }
    }

    public bool HasProgressStatus => !string.IsNullOrWhiteSpace(ProgressStatus);

    /// <summary>
    /// Example: value 3 of maximum 4 gives "75%". The label is empty while progress is
    /// indeterminate. It depends on three properties, so ApplyProgress and ResetProgress raise its
    /// change notification explicitly.
    /// </summary>
    public string ProgressPercentLabel =>
        IsProgressIndeterminate || ProgressMaximum <= 0
            ? string.Empty
            : $"{Math.Round(100.0 * ProgressValue / ProgressMaximum):0}%";

    public bool IsPackageValid
    {
        get => _isPackageValid;
        private set
        {
            if (SetProperty(ref _isPackageValid, value))
            {
                NotifyUpdateCommands();
            }
        }
    }

    public bool IsDryRunSuccessful
    {
        get => _isDryRunSuccessful;
        private set
        {
            if (SetProperty(ref _isDryRunSuccessful, value))
            {
                NotifyUpdateCommands();
            }
        }
    }

    public string PackageTransition
    {
        get => _packageTransition;
        private set => SetProperty(ref _packageTransition, value);
    }

    public ObservableCollection<UpdateHistoryItemVm> HistoryItems { get; } = [];

    public int HistoryPage
    {
        get => _historyPage;
        private set
        {
            // With 31 items there are 3 pages, so setting 5 stores 3 and setting 0 stores 1. When
            // the clamped value equals the current page, nothing is reloaded.
            var maxPage = Math.Max(1, HistoryPageCount);
            var clamped = Math.Clamp(value, 1, maxPage);
            if (SetProperty(ref _historyPage, clamped))
            {
                ApplyHistoryPage();
            }
        }
    }

    /// <summary>
    /// Ceiling division: 15 items give 1 page and 16 give 2. No items give 0 pages, which empties
    /// the page label and disables both paging commands.
    /// </summary>
    public int HistoryPageCount =>
        _allHistoryItems.Count == 0
            ? 0
            : (int)Math.Ceiling(_allHistoryItems.Count / (double)HistoryPageSize);

    public bool ShowHistoryPagination => HistoryPageCount > 1;

    public bool CanGoHistoryPrevious => HistoryPage > 1;

    public bool CanGoHistoryNext => HistoryPage < HistoryPageCount;

    public string HistoryPageLabel =>
        HistoryPageCount > 0
            ? $"Strona {HistoryPage} z {HistoryPageCount}"
            : string.Empty;

    public IAsyncRelayCommand InspectCommand { get; }

    public IAsyncRelayCommand DryRunCommand { get; }

    public IAsyncRelayCommand InstallCommand { get; }

    public IAsyncRelayCommand CheckForUpdatesCommand { get; }

    public IRelayCommand HistoryPreviousCommand { get; }

    public IRelayCommand HistoryNextCommand { get; }

    /// <summary>
    /// Loads at most 1000 history reports, rebuilds the row items and returns to page 1. It is also
    /// called after dry runs so the list is re-read.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        var history = await _historyService.GetHistoryAsync(1000, cancellationToken);
        _allHistoryItems.Clear();
        foreach (var item in history)
        {
            _allHistoryItems.Add(ToHistoryItem(item));
        }

        HasHistory = _allHistoryItems.Count > 0;
        // The field is written directly, followed by an explicit ApplyHistoryPage call. This
        // refreshes the slice even when the page was already 1, where the setter would skip the
        // reload.
        _historyPage = 1;
        OnPropertyChanged(nameof(HistoryPage));
        ApplyHistoryPage();
    }

    /// <summary>
    /// Entry point of CheckForUpdatesCommand. It runs the feed pipeline in manual mode, then passes
    /// the result to the presentation hook if one is set.
    /// </summary>
    public async Task CheckForUpdatesAsync()
    {
        var result = await CheckAndApplyFromFeedAsync(isManual: true);
        if (PresentManualCheckResultAsync is not null)
        {
            await PresentManualCheckResultAsync(result);
        }
    }

    /// <summary>
    /// Automatyczne sprawdzenie przy uruchomieniu (lub ręczne z tego samego potoku):
    /// po potwierdzeniu w oknie modalnym pobiera kolejną paczkę z feedu, sprawdza ją,
    /// wykonuje dry-run i uruchamia updater.
    /// </summary>
    public async Task<UpdateFeedCheckResult> CheckAndApplyFromFeedAsync(
        bool isManual = false,
        CancellationToken cancellationToken = default)
    {
        // Automatic checks obey the CheckOnStartup option and manual ones ignore it. Any check is
        // skipped while an operation or an install is under way.
        if ((!isManual && !_options.CheckOnStartup) || IsBusy || IsInstallingUpdate)
        {
            return UpdateFeedCheckResult.Skipped;
        }

        if (string.IsNullOrWhiteSpace(_options.FeedUrl))
        {
            LogFeedNotConfigured(
                _logger,
                "UpdateOptions:FeedUrl",
                _options.ReleaseChannel,
                null);
            // Only a manual check reports a missing feed in the status. At startup, the log entry
            // is the only trace.
            if (isManual)
            {
                Status = "Brak skonfigurowanego źródła aktualizacji.";
            }

            return UpdateFeedCheckResult.FeedNotConfigured;
        }

        UpdateFeedPackageOffer? offer;
        // Feed lookup errors are caught here because the lookup happens before the busy section,
        // outside RunBusyAsync's handler.
        try
        {
            offer = await _feedClient.FindNextPackageAsync(_options.CurrentVersion, cancellationToken);
        }
        catch (Exception ex)
        {
            LogUpdateUiFailure(_logger, ex);
            Status = "Sprawdzenie aktualizacji nie powiodło się: " + ex.Message;
            return UpdateFeedCheckResult.Failed;
        }

        if (offer is null)
        {
            // An automatic check that finds no newer package leaves the current status untouched.
            Status = isManual
                ? "System jest aktualny (wersja " + _options.CurrentVersion + ")."
                : Status;
            return UpdateFeedCheckResult.UpToDate;
        }

        if (ConfirmAutoUpdateAsync is not null
            && !await ConfirmAutoUpdateAsync(offer.Package.FromVersion, offer.Package.ToVersion))
        {
            Status = $"Aktualizacja {offer.Package.FromVersion} → {offer.Package.ToVersion} została pominięta.";
            return UpdateFeedCheckResult.Declined;
        }

        // Set only after the launcher returns. An invalid package, a failed dry run or any
        // exception leaves it false, so all those cases report Failed.
        var launched = false;
        await RunBusyAsync(async () =>
        {
            Status = $"Znaleziono aktualizację {offer.Package.FromVersion} → {offer.Package.ToVersion}. Pobieranie...";
            var downloadProgress = new Progress<UpdateProgress>(ApplyProgress);
            var localPath = await _packageDownloader.DownloadAsync(offer, downloadProgress, cancellationToken);
            // Assigning the downloaded path resets the earlier inspection state through the
            // PackagePath setter.
            PackagePath = localPath;
            IsDryRunSuccessful = false;

            _inspection = await _packageInspector.InspectAsync(
                localPath,
                _options.CurrentVersion,
                cancellationToken);
            if (!_inspection.IsValid || _inspection.Manifest is null)
            {
                IsPackageValid = false;
                PackageTransition = string.Empty;
                // When the inspection reports no errors, the fallback message is used instead of
                // an empty status.
                Status = string.Join(" ", _inspection.Errors.DefaultIfEmpty("Pobrana paczka jest niepoprawna."));
                return;
            }

            IsPackageValid = true;
            PackageTransition = _inspection.Manifest.FromVersion + " → " + _inspection.Manifest.ToVersion;
            Status = "Paczka poprawna: " + PackageTransition + ". Dry-run...";

            var dryRunProgress = new Progress<UpdateProgress>(ApplyProgress);
            var dryRun = await _updateExecutor.ExecuteAsync(CreateRequest(true), dryRunProgress, cancellationToken);
            if (dryRun.Status != UpdateExecutionStatus.DryRunSuccess)
            {
                IsDryRunSuccessful = false;
                Status = "Dry-run nie powiódł się: " + dryRun.FailureMessage;
                // Reloads history so the list is re-read after the failed dry run.
                await InitializeAsync(cancellationToken);
                return;
            }

            IsDryRunSuccessful = true;
            // From here the check command stays disabled until the launch either returns or
            // throws.
            IsInstallingUpdate = true;
            Status = "Trwa aktualizacja systemu. Proszę czekać...";
            ProgressStatus = "Uruchamianie updatera i oczekiwanie na okno postępu...";
            IsProgressIndeterminate = true;
            ProgressValue = 0;
            ProgressMaximum = 1;

            try
            {
                // Unlike the dry run, this request carries the current process id instead of 0.
                await _updateLauncher.LaunchAsync(CreateRequest(false), cancellationToken);
                Status = "Okno aktualizacji jest gotowe. Zamykanie aplikacji...";
                ProgressStatus = "Zamykanie aplikacji — aktualizacja będzie kontynuowana w osobnym oknie.";
                launched = true;
                ShutdownRequested?.Invoke();
            }
            catch
            {
                IsInstallingUpdate = false;
                throw;
            }
        });

        return launched
            ? UpdateFeedCheckResult.Launched
            : UpdateFeedCheckResult.Failed;
    }

    /// <summary>
    /// The predicates encode the required order: a path enables inspection, a valid package enables
    /// the dry run, and a successful dry run enables install.
    /// </summary>
    private bool CanInspect() => !IsBusy && !string.IsNullOrWhiteSpace(PackagePath);

    private bool CanDryRun() => !IsBusy && IsPackageValid;

    private bool CanInstall() => !IsBusy && IsPackageValid && IsDryRunSuccessful;

    private bool CanCheckForUpdates() => !IsBusy && !IsInstallingUpdate;

    private void NotifyUpdateCommands()
    {
        InspectCommand.NotifyCanExecuteChanged();
        DryRunCommand.NotifyCanExecuteChanged();
        InstallCommand.NotifyCanExecuteChanged();
        CheckForUpdatesCommand.NotifyCanExecuteChanged();
    }

    private void ApplyHistoryPage()
    {
        HistoryItems.Clear();
        if (_allHistoryItems.Count == 0)
        {
            NotifyHistoryPagination();
            return;
        }

        // Covers a page index left past the end after the history shrank, for example page 3 when
        // only 2 pages remain.
        var maxPage = Math.Max(1, HistoryPageCount);
        if (_historyPage > maxPage)
        {
            _historyPage = maxPage;
            OnPropertyChanged(nameof(HistoryPage));
        }

        // Page 2 skips 15 items and takes the next 15.
        var skip = (_historyPage - 1) * HistoryPageSize;
        foreach (var item in _allHistoryItems.Skip(skip).Take(HistoryPageSize))
        {
            HistoryItems.Add(item);
        }

        NotifyHistoryPagination();
    }

    private void NotifyHistoryPagination()
    {
        OnPropertyChanged(nameof(HistoryPageCount));
        OnPropertyChanged(nameof(ShowHistoryPagination));
        OnPropertyChanged(nameof(CanGoHistoryPrevious));
        OnPropertyChanged(nameof(CanGoHistoryNext));
        OnPropertyChanged(nameof(HistoryPageLabel));
        HistoryPreviousCommand.NotifyCanExecuteChanged();
        HistoryNextCommand.NotifyCanExecuteChanged();
    }

    private async Task InspectAsync()
    {
        // The command is already disabled in this state. The check covers direct calls and sets a
        // hint instead.
        if (!CanInspect())
        {
            Status = "Najpierw wybierz plik ZIP.";
            return;
        }

        await RunBusyAsync(async () =>
        {
            IsDryRunSuccessful = false;
            _inspection = await _packageInspector.InspectAsync(PackagePath, _options.CurrentVersion);
            if (_inspection.IsValid && _inspection.Manifest is not null)
            {
                IsPackageValid = true;
                PackageTransition = _inspection.Manifest.FromVersion + " → " + _inspection.Manifest.ToVersion;
                Status = "Paczka poprawna: " + PackageTransition + ".";
            }
            else
            {
                IsPackageValid = false;
                PackageTransition = string.Empty;
                Status = string.Join(" ", _inspection.Errors);
            }
        });
    }

    private async Task DryRunAsync()
    {
        if (!CanDryRun())
        {
            Status = "Najpierw sprawdź poprawność paczki.";
            return;
        }

        // Re-inspects when no valid inspection is cached, as after PackagePath was reset.
        if (!await EnsureValidInspectionAsync())
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            Status = "Trwa dry-run na kopii bazy...";
            var progress = new Progress<UpdateProgress>(ApplyProgress);
            var result = await _updateExecutor.ExecuteAsync(CreateRequest(true), progress);
            if (result.Status == UpdateExecutionStatus.DryRunSuccess)
            {
                IsDryRunSuccessful = true;
                Status = "Dry-run zakończony poprawnie. Oryginalna baza i pliki nie zostały zmienione.";
            }
            else
            {
                IsDryRunSuccessful = false;
                Status = "Dry-run nie powiódł się: " + result.FailureMessage;
            }

            await InitializeAsync();
        });
    }

    private async Task InstallAsync()
    {
        if (!CanInstall())
        {
            Status = "Wykonaj sprawdzenie paczki i udany dry-run przed instalacją.";
            return;
        }

        if (!await EnsureValidInspectionAsync())
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            // Same launch sequence as the feed path, but nothing records whether the launch
            // succeeded.
            IsInstallingUpdate = true;
            Status = "Trwa aktualizacja systemu. Proszę czekać...";
            ProgressStatus = "Uruchamianie updatera i oczekiwanie na okno postępu...";
            IsProgressIndeterminate = true;
            ProgressValue = 0;
            ProgressMaximum = 1;
            try
            {
                await _updateLauncher.LaunchAsync(CreateRequest(dryRun: false));
                Status = "Okno aktualizacji jest gotowe. Zamykanie aplikacji...";
                ProgressStatus = "Zamykanie aplikacji — aktualizacja będzie kontynuowana w osobnym oknie.";
                ShutdownRequested?.Invoke();
            }
            catch
            {
                IsInstallingUpdate = false;
                throw;
            }
        });
    }

    /// <summary>
    /// Returns true at once when the cached inspection is valid. Otherwise it runs InspectAsync and
    /// reports that result. If an operation is already running, InspectAsync's busy guard returns
    /// without inspecting, and the stale cached result decides the outcome.
    /// </summary>
    private async Task<bool> EnsureValidInspectionAsync()
    {
        if (_inspection?.IsValid == true)
        {
            return true;
        }

        await InspectAsync();
        return _inspection?.IsValid == true;
    }

    /// <summary>
    /// Dry runs send process id 0 and live runs send this process's id. Automatic rollback is
    /// always requested, and the package path is made absolute.
    /// </summary>
    private UpdateExecutionRequest CreateRequest(bool dryRun) =>
        new(
            Path.GetFullPath(PackagePath),
            AppContext.BaseDirectory,
            _appPaths.DatabasePath,
            _options.CurrentVersion,
            dryRun ? 0 : Environment.ProcessId,
            dryRun,
            AutomaticRollback: true);

    private async Task RunBusyAsync(Func<Task> operation)
    {
        // An overlapping call returns at once without running its operation, so a second request
        // during an operation is dropped.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        ResetProgress(true, "Trwa operacja...");
        try
        {
            await operation();
        }
        catch (Exception ex)
        {
            LogUpdateUiFailure(_logger, ex);
            Status = "Operacja nie powiodła się: " + ex.Message;
            ProgressStatus = Status;
            // Any failure withdraws the dry-run approval, so install stays disabled until a new
            // dry run succeeds.
            IsDryRunSuccessful = false;
        }
        finally
        {
            IsBusy = false;
            // Determinate progress is shown as complete when the operation ends, including after a
            // failure.
            if (!IsProgressIndeterminate && ProgressMaximum > 0)
            {
                ProgressValue = ProgressMaximum;
            }
        }
    }

    private void ApplyProgress(UpdateProgress progress)
    {
        IsProgressIndeterminate = progress.IsIndeterminate;
        // The maximum is at least 1 and the value is clamped into 0 to the maximum. For example,
        // step 7 of 5 shows 5 of 5, and 0 total steps becomes a maximum of 1.
        ProgressMaximum = Math.Max(1, progress.TotalSteps);
        ProgressValue = Math.Clamp(progress.CurrentStep, 0, ProgressMaximum);
        ProgressStatus = progress.StatusText;
        // Failed steps show the raw status text; other steps are prefixed with the step's display
        // name.
        Status = progress.IsFailed
            ? progress.StatusText
            : progress.DisplayName + ": " + progress.StatusText;
        OnPropertyChanged(nameof(ProgressPercentLabel));
    }

    private void ResetProgress(bool indeterminate, string status)
    {
        IsProgressIndeterminate = indeterminate;
        ProgressMaximum = 1;
        ProgressValue = 0;
        ProgressStatus = status;
        OnPropertyChanged(nameof(ProgressPercentLabel));
    }

    private static UpdateHistoryItemVm ToHistoryItem(UpdateExecutionReport report)
    {
        // Reports without a finish time get the label "w toku". Other reports are converted to
        // local time and formatted with the invariant culture.
        var finished = report.FinishedAt?
            .ToLocalTime()
            .ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            ?? "w toku";
        // A blank target version is shown as a dash.
        var to = string.IsNullOrWhiteSpace(report.VersionAfter) ? "—" : report.VersionAfter;
        var (statusLabel, statusTone) = FormatStatus(report.Status);
        return new UpdateHistoryItemVm(
            finished,
            $"{report.VersionBefore} → {to}",
            statusLabel,
            statusTone);
    }

    /// <summary>
    /// Statuses not listed fall back to the enum name with a neutral tone.
    /// </summary>
    private static (string Label, string Tone) FormatStatus(UpdateExecutionStatus status) => status switch
    {
        UpdateExecutionStatus.Success => ("Sukces", "success"),
        UpdateExecutionStatus.SuccessWithWarnings => ("Z ostrzeżeniami", "warning"),
        UpdateExecutionStatus.DryRunSuccess => ("Dry-run OK", "info"),
        UpdateExecutionStatus.FailedRollbackCompleted => ("Rollback", "danger"),
        UpdateExecutionStatus.FailedManualActionRequired => ("Wymaga interwencji", "danger"),
        _ => (status.ToString(), "neutral"),
    };
}
