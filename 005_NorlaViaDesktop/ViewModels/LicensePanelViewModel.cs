/*
 * Backs a license panel by reading license, Regulamin and renewal-request status from three
 * injected services and turning the results into display strings, flags and an acceptance history
 * list. InitializeAsync fills every section and must be awaited before the panel shows real data.
 * The activation, Regulamin-acceptance and renewal commands share the IsBusy flag and return early
 * while it is set. A successful activation or acceptance raises LicenseChanged with the fresh
 * status. Failures inside these commands are logged through one shared log delegate and shown in
 * Message.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Abstractions;
using NorlaVia.Application.Security;
using NorlaVia.Desktop.Ui;
using Microsoft.Extensions.Logging;

namespace NorlaVia.Desktop.ViewModels;

public sealed class LicensePanelViewModel : ObservableObject
{
    /// <summary>
    /// Precompiled log delegate with a fixed event id and constant text, so the failure detail
    /// travels only in the exception passed to it.
    /// </summary>
    private static readonly Action<ILogger, Exception?> LogLicenseUiFailure =
        LoggerMessage.Define(LogLevel.Error, new EventId(3002, nameof(LicensePanelViewModel)), "Operacja modułu licencji nie powiodła się.");

    private readonly ILicenseService _licenseService;
    private readonly IEulaLicenseService _eulaLicenseService;
    private readonly ILicenseRenewalRequestService _renewalRequestService;
    private readonly IAppPaths _appPaths;
    private readonly ILogger<LicensePanelViewModel> _logger;
    /// <summary>
    /// Set for the duration of each async command and read by the commands themselves as a
    /// reentrancy guard.
    /// </summary>
    private bool _isBusy;
    private bool _isValid;
    private bool _canRequestRenewal;
    private bool _regulaminUpdateRequired;
    private EulaAcceptanceHistoryItem? _selectedHistoryItem;

    public LicensePanelViewModel(
        ILicenseService licenseService,
        IEulaLicenseService eulaLicenseService,
        ILicenseRenewalRequestService renewalRequestService,
        IAppPaths appPaths,
        ILogger<LicensePanelViewModel> logger)
    {
        _licenseService = licenseService;
        _eulaLicenseService = eulaLicenseService;
        _renewalRequestService = renewalRequestService;
        _appPaths = appPaths;
        _logger = logger;
        // Activate and AcceptRegulamin have no canExecute predicate, so their own IsBusy checks
        // are what stop overlapping runs.
        ActivateCommand = new AsyncRelayCommand(ActivateAsync);
        AcceptRegulaminCommand = new AsyncRelayCommand(AcceptRegulaminAsync);
        // The predicate reads two properties, which is why both the IsBusy and CanRequestRenewal
        // setters call NotifyCanExecuteChanged on this command.
        RequestRenewalCommand = new AsyncRelayCommand(
            RequestRenewalAsync,
            () => CanRequestRenewal && !IsBusy);
        ShowBundledContentCommand = new RelayCommand(ShowBundledContent);
        HistoryItems = new ObservableCollection<EulaAcceptanceHistoryItem>();
    }

    public event Action<LicenseStatus>? LicenseChanged;

    /// <summary>
    /// Supplied by the host, and expected to show the acceptance dialog and return true when the
    /// user accepts. This view model calls no accept method itself; after true it only re-reads
    /// status.
    /// </summary>
    public Func<Task<bool>>? ShowRegulaminAcceptanceAsync { get; set; }

    public string LicensePath => _appPaths.LicensePath;

    public ObservableCollection<EulaAcceptanceHistoryItem> HistoryItems { get; }

    private string _filePath = string.Empty;

    public string FilePath
    {
        get => _filePath;
        set => SetProperty(ref _filePath, value);
    }

    private string _statusSummary = "Sprawdzanie licencji...";

    public string StatusSummary
    {
        get => _statusSummary;
        private set => SetProperty(ref _statusSummary, value);
    }

    private string _detail = string.Empty;

    public string Detail
    {
        get => _detail;
        private set => SetProperty(ref _detail, value);
    }

    private string _message = "Wybierz podpisany plik licencji (.json).";

    public string Message
    {
        get => _message;
        private set => SetProperty(ref _message, value);
    }

    private string _regulaminSummary = string.Empty;

    public string RegulaminSummary
    {
        get => _regulaminSummary;
        private set => SetProperty(ref _regulaminSummary, value);
    }

    private string _regulaminContent = string.Empty;

    public string RegulaminContent
    {
        get => _regulaminContent;
        private set => SetProperty(ref _regulaminContent, value);
    }

    private string _selectedHistoryContent = string.Empty;

    public string SelectedHistoryContent
    {
        get => _selectedHistoryContent;
        private set => SetProperty(ref _selectedHistoryContent, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // SetProperty returns true only on an actual change, so the button state is re-queried
            // just when busy toggles.
            if (SetProperty(ref _isBusy, value))
            {
                RequestRenewalCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsValid
    {
        get => _isValid;
        private set => SetProperty(ref _isValid, value);
    }

    public bool RegulaminUpdateRequired
    {
        get => _regulaminUpdateRequired;
        private set => SetProperty(ref _regulaminUpdateRequired, value);
    }

    private string _renewalStatus = string.Empty;

    public string RenewalStatus
    {
        get => _renewalStatus;
        private set => SetProperty(ref _renewalStatus, value);
    }

    public bool CanRequestRenewal
    {
        get => _canRequestRenewal;
        private set
        {
            if (SetProperty(ref _canRequestRenewal, value))
            {
                RequestRenewalCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public EulaAcceptanceHistoryItem? SelectedHistoryItem
    {
        get => _selectedHistoryItem;
        set
        {
            if (SetProperty(ref _selectedHistoryItem, value))
            {
                // Clearing the selection (null) also clears the shown snapshot text.
                SelectedHistoryContent = value?.ContentSnapshot ?? string.Empty;
            }
        }
    }

    public IAsyncRelayCommand ActivateCommand { get; }

    public IAsyncRelayCommand AcceptRegulaminCommand { get; }

    public IAsyncRelayCommand RequestRenewalCommand { get; }

    public IRelayCommand ShowBundledContentCommand { get; }

    /// <summary>
    /// Exceptions from the three services are not caught here and reach the caller. The steps run
    /// in order: license status, then Regulamin, then renewal status.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        var status = await _licenseService.GetStatusAsync(cancellationToken);
        ApplyStatus(status);

        await LoadRegulaminAsync(cancellationToken);

        await RefreshRenewalStatusAsync(cancellationToken);

        // Uses the status object's own IsValid flag together with LicenseId and Reason. A valid,
        // identified license with no reason gets the replacement hint; every other case gets the
        // registration hint.
        if (status.IsValid && status.Reason is null && status.LicenseId is not null)
        {
            Message = "Możesz wgrać nowy plik, aby odnowić lub wymienić Plik licencyjny.";
        }
        else
        {
            Message = "Wybierz podpisany plik licencji (.json) albo zakończ Rejestrację (akceptacja Regulaminu).";
        }
    }

    /// <summary>
    /// Rebuilds the Regulamin summary, content and history from one status read, replacing whatever
    /// was shown before.
    /// </summary>
    private async Task LoadRegulaminAsync(CancellationToken cancellationToken = default)
    {
        var regulaminStatus = await _eulaLicenseService.GetStatusAsync(cancellationToken);
        RegulaminUpdateRequired = regulaminStatus.AcceptanceRequired;

        // Example: accepted version 2.0 with no AcceptedAt, AcceptanceRequired true and bundled
        // version 3.0 gives "Zaakceptowano wersję 2.0. Wymagana akceptacja nowej wersji 3.0."; a
        // null AcceptedVersion short-circuits to the "Brak zaakceptowanego" text.
        static string FormatSummary(EulaStatus status)
        {
            if (status.AcceptedVersion is null)
            {
                return $"Brak zaakceptowanego Regulaminu. Dostępna wersja: {status.Bundled.Version}.";
            }

            var acceptedAt = status.AcceptedAt is null
                ? string.Empty
                : $" ({status.AcceptedAt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)})";

            var pending = status.AcceptanceRequired
                ? $" Wymagana akceptacja nowej wersji {status.Bundled.Version}."
                : string.Empty;

            return $"Zaakceptowano wersję {status.AcceptedVersion}{acceptedAt}.{pending}";
        }

        RegulaminSummary = FormatSummary(regulaminStatus);
        // Prefers the latest stored snapshot and falls back to the bundled text when it is null,
        // empty or whitespace.
        var storedContent = regulaminStatus.State.Latest?.ContentSnapshot;
        RegulaminContent = string.IsNullOrWhiteSpace(storedContent)
            ? regulaminStatus.Bundled.Content
            : storedContent;
        // Cleared first so repeated loads don't duplicate entries, then refilled newest first by
        // AcceptedAt.
        HistoryItems.Clear();
        foreach (var record in regulaminStatus.State.Acceptances.OrderByDescending(static record => record.AcceptedAt))
        {
            HistoryItems.Add(new EulaAcceptanceHistoryItem(record.Version, record.AcceptedAt, record.LicenseId, record.ContentSnapshot));
        }

        // Selects the newest record so its snapshot appears at once; with no records this yields
        // null and empties the snapshot text.
        SelectedHistoryItem = HistoryItems.FirstOrDefault();
    }

    private void ShowBundledContent()
    {
        // RelayCommand is synchronous, so the reload is started and not awaited.
        // ReloadBundledContentAsync catches its own exceptions for that reason, and it does not
        // set IsBusy.
        _ = ReloadBundledContentAsync();
    }

    /// <summary>
    /// Fetches status again just to show the bundled Regulamin text, replacing any stored snapshot
    /// currently displayed.
    /// </summary>
    private async Task ReloadBundledContentAsync()
    {
        try
        {
            var regulaminStatus = await _eulaLicenseService.GetStatusAsync();
            RegulaminContent = regulaminStatus.Bundled.Content;
        }
        catch (Exception ex)
        {
            LogLicenseUiFailure(_logger, ex);
            Message = $"Nie udało się wczytać Regulaminu: {ex.Message}";
        }
    }

    private async Task AcceptRegulaminAsync()
    {
        if (ShowRegulaminAcceptanceAsync is null)
        {
            Message = "Nie można otworzyć okna akceptacji Regulaminu.";
            return;
        }

        // Checked after the delegate check, so a missing dialog is reported even while another
        // operation runs.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var accepted = await ShowRegulaminAcceptanceAsync();
            if (!accepted)
            {
                Message = "Akceptacja Regulaminu została anulowana.";
                return;
            }

            // After acceptance the license status is re-read and LicenseChanged is raised, then
            // the Regulamin section is reloaded so its summary and history match the services'
            // current state.
            var status = await _licenseService.GetStatusAsync();
            ApplyStatus(status);
            LicenseChanged?.Invoke(status);
            await LoadRegulaminAsync();
            Message = "Regulamin został zaakceptowany.";
        }
        catch (Exception ex)
        {
            LogLicenseUiFailure(_logger, ex);
            Message = $"Operacja nie powiodła się: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Requires a non-blank FilePath before anything else and is ignored while busy.
    /// </summary>
    private async Task ActivateAsync()
    {
        if (string.IsNullOrWhiteSpace(FilePath))
        {
            Message = "Najpierw wybierz plik licencji.";
            return;
        }

        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _licenseService.ActivateFromFileAsync(FilePath);
            // The returned status is applied even when activation fails, so the panel shows the
            // failure reason; only success raises LicenseChanged.
            ApplyStatus(result.Status);
            Message = result.Message;

            if (result.Success)
            {
                LicenseChanged?.Invoke(result.Status);
            }
        }
        catch (Exception ex)
        {
            LogLicenseUiFailure(_logger, ex);
            Message = $"Operacja nie powiodła się: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RequestRenewalAsync()
    {
        // Repeats the command predicate because ExecuteAsync can be called directly without
        // consulting CanExecute.
        if (IsBusy || !CanRequestRenewal)
        {
            return;
        }

        // The modal confirmation runs before IsBusy is set; cancelling leaves every property
        // unchanged.
        var confirmed = ConfirmDialog.Show(
            "Wniosek o odnowienie",
            "Wysłać wniosek o odnowienie licencji do Licencjodawcy?",
            "Wniosek zawiera Twój e-mail, dane bieżącej licencji oraz identyfikator tej instalacji.",
            confirmText: "Wyślij wniosek",
            cancelText: "Anuluj",
            contextLabel: "Portfel: ");

        if (!confirmed)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _renewalRequestService.SubmitAsync();
            Message = result.Message;
            // The submit message is shown in RenewalStatus for now but is replaced by the refresh
            // in the finally block.
            RenewalStatus = result.Message;
        }
        catch (Exception ex)
        {
            LogLicenseUiFailure(_logger, ex);
            Message = $"Nie udało się wysłać wniosku: {ex.Message}";
        }
        finally
        {
            // Busy is cleared before the refresh. The refresh sits outside the try, so its
            // exceptions leave the command unlogged.
            IsBusy = false;
            await RefreshRenewalStatusAsync();
        }
    }

    private async Task RefreshRenewalStatusAsync(CancellationToken cancellationToken = default)
    {
        var result = await _renewalRequestService.GetStatusAsync(cancellationToken);
        RenewalStatus = result.Message;
        // A successful status query doubles as permission to submit, enabling or disabling the
        // renewal command.
        CanRequestRenewal = result.Success;
    }

    private void ApplyStatus(LicenseStatus status)
    {
        // Derived from LicenseId and Reason alone, not from status.IsValid, so it can differ from
        // the flag that FormatSummary checks.
        IsValid = status.LicenseId is not null && status.Reason is null;
        StatusSummary = FormatSummary(status);
        Detail = FormatDetail(status);
    }

    /// <summary>
    /// When enforcement is off and the license is missing or flagged, a developer-configuration
    /// message is returned. Otherwise it falls through to the normal checks, so an unenforced but
    /// clean license still reads as active or invalid.
    /// </summary>
    private static string FormatSummary(LicenseStatus status)
    {
        if (!status.IsEnforced)
        {
            if (status.LicenseId is null || status.Reason is not null)
            {
                return status.LicenseId is null
                    ? "Brak pliku licencji (weryfikacja wyłączona w konfiguracji deweloperskiej)."
                    : $"Licencja wymaga uwagi: {status.Reason} (weryfikacja wyłączona).";
            }
        }

        if (!status.IsValid)
        {
            // Known reason codes map to fixed texts. An unknown code is shown verbatim, e.g. "abc"
            // gives "Licencja wymaga uwagi: abc.", and a null reason gives the generic invalid
            // text.
            return status.Reason switch
            {
                "missing" => "Brak wgranego pliku licencji.",
                "signature" => "Nieprawidłowy podpis licencji.",
                "expired" => "Licencja wygasła.",
                "expires_at" => "Licencja wygasła lub ma niepoprawną datę.",
                "missing_secret" => "Brak sekretu podpisu licencji w konfiguracji.",
                "invalid_json" => "Plik licencji jest uszkodzony.",
                "invalid_structure" => "Licencja ma nieprawidłową strukturę.",
                "instance_mismatch" => "Licencja jest powiązana z inną instalacją.",
                _ => status.Reason is null ? "Licencja jest nieprawidłowa." : $"Licencja wymaga uwagi: {status.Reason}."
            };
        }

        // A valid license without ExpiresAt is shown as "bez daty"; dates use the invariant
        // culture so the format doesn't follow the user's locale.
        var expiresLabel = status.ExpiresAt?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "bez daty";
        return $"Licencja aktywna (SKU: {status.Sku}, ważna do {expiresLabel}).";
    }

    /// <summary>
    /// Returns an empty string without a LicenseId, so the detail line disappears. A null or empty
    /// module list shows the per-SKU default label, and a blank InstanceId shows a dash.
    /// </summary>
    private static string FormatDetail(LicenseStatus status)
    {
        if (status.LicenseId is null)
        {
            return string.Empty;
        }

        var expiryLabel = status.ExpiresAt?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "—";
        var modulesLabel = status.ExplicitModules is { Count: > 0 }
            ? string.Join(", ", status.ExplicitModules)
            : "domyślne dla SKU";
        var instanceLabel = string.IsNullOrWhiteSpace(status.InstanceId) ? "—" : status.InstanceId;
        return $"ID: {status.LicenseId} · SKU: {status.Sku} · max kont lokalnych: {status.MaxUsers} · max organizacji: {status.MaxOrgs} · ważność: {expiryLabel} · instancja: {instanceLabel} · moduły: {modulesLabel}";
    }
}

/// <summary>
/// One row of the acceptance history, built from a stored acceptance record. Label pairs the
/// version with the local acceptance time, e.g. version 2.0 gives "2.0 · " followed by the
/// yyyy-MM-dd HH:mm time.
/// </summary>
public sealed record EulaAcceptanceHistoryItem(string Version, DateTimeOffset AcceptedAt, string? LicenseId, string ContentSnapshot)
{
    public string Label => $"{Version} · {AcceptedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}";
}
