/*
 * Drives an administration screen split into named sections: "hub", "security", "backup", "audit",
 * "notifications", "tools", "limits" and "onboarding". LoadAsync records the section, refreshes
 * the title and subtitle, and runs that section's loader inside RunBusyAsync. Most actions that
 * call a service also go through RunBusyAsync, which sets IsBusy around the work, logs any
 * exception and shows its message in Status. Changes to IsBusy, BackupEnabled and
 * SupportsFileRestore re-query the backup commands' CanExecute. StatusTone picks a colour by
 * matching keywords in the Status text, so the wording of each message sets its colour.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using NorlaVia.Application.Admin;
using NorlaVia.Application.Finance;
using NorlaVia.Application.Security;
using NorlaVia.Desktop.Ui;
using Microsoft.Extensions.Logging;

namespace NorlaVia.Desktop.ViewModels;

/// <summary>
/// Holds the state of every section in one instance, so values such as a pending TOTP secret or a
/// chosen backup path survive a switch to another section and back. The collections are cleared and
/// refilled in place rather than replaced, so XAML bindings to them stay valid.
/// </summary>
public sealed class AdminHubViewModel : ObservableObject
{
    /// <summary>
    /// Precompiled logging delegate at Error level with event id 5001. Only RunBusyAsync calls it.
    /// The message text is fixed, and the details travel in the exception argument.
    /// </summary>
    private static readonly Action<ILogger, Exception> LogAdminFailure =
        LoggerMessage.Define(LogLevel.Error, new EventId(5001, nameof(AdminHubViewModel)), "Operacja administracyjna nie powiodła się.");

    private readonly IOrgUsersService _orgUsers;
    private readonly IOrgSettingsService _orgSettings;
    private readonly IOrgMenuVisibilityService _menuVisibility;
    private readonly IOnboardingService _onboarding;
    private readonly IAuditLogService _audit;
    private readonly IAdminDiagnosticsService _diagnostics;
    private readonly IGlobalConfigService _globalConfig;
    private readonly IAdminBackupService _backup;
    /// <summary>
    /// Kept apart from _backup: if reading the reminder status fails during LoadBackupAsync, the
    /// error is swallowed and the reminder is treated as enabled.
    /// </summary>
    private readonly IBackupReminderService _backupReminder;
    private readonly ITwoFactorService _twoFactor;
    private readonly ITrustedDeviceService _trustedDevices;
    /// <summary>
    /// Used only to build the Currencies list for the organisation currency picker.
    /// </summary>
    private readonly INbpRatesService _nbpRatesService;
    private readonly ILogger<AdminHubViewModel> _logger;

    /// <summary>
    /// Starts as "hub", the same default as LoadAsync. An unknown key gives the generic
    /// "Administracja" title, an empty subtitle and no loader.
    /// </summary>
    private string _section = "hub";
    private string _status = string.Empty;
    private bool _isBusy;
    private bool _isAddUserExpanded;
    private string _orgName = string.Empty;
    /// <summary>
    /// "PLN" is also the fallback entry that LoadCurrencyOptionsAsync puts in Currencies when it
    /// gets no codes.
    /// </summary>
    private string _orgCurrency = "PLN";
    private string _newUsername = string.Empty;
    private string _newDisplayName = string.Empty;
    private string _newPassword = string.Empty;
    /// <summary>
    /// This value is restored after a user is created or the form is cancelled. It should be one of
    /// the entries in Roles.
    /// </summary>
    private string _newRole = "MEMBER";
    private string _backupPassword = string.Empty;
    private string _backupPath = string.Empty;
    private string _restorePassword = string.Empty;
    private string _restoreConfirmation = string.Empty;
    private string _decryptPayload = string.Empty;
    private string _decryptPassword = string.Empty;
    /// <summary>
    /// Starts as true, so the backup commands can be enabled before LoadBackupAsync has read the
    /// real setting from _backup.
    /// </summary>
    private bool _backupEnabled = true;
    private bool _supportsFileRestore;
    /// <summary>
    /// Starts as true, which matches the value used when the reminder status cannot be read.
    /// </summary>
    private bool _backupReminderEnabled = true;
    /// <summary>
    /// These placeholders are shown until LoadBackupAsync overwrites them; "—" stands for an
    /// unknown size.
    /// </summary>
    private string _backupDriver = "sqlite";
    private string _backupFormatLabel = "plik SQLite (.sqlite)";
    private string _backupSizeHuman = "—";
    private string _backupExportDate = string.Empty;
    private string _totpSecret = string.Empty;
    private string _totpUri = string.Empty;
    private string _totpCode = string.Empty;
    private string _disablePassword = string.Empty;
    private bool _isTotpEnabled;
    private string _diagnosticsText = string.Empty;
    private string _diagAppVersion = string.Empty;
    private string _diagRuntimeVersion = string.Empty;
    private string _diagOsDescription = string.Empty;
    private string _diagEnvironmentName = string.Empty;
    private string _diagSqliteVersion = "—";
    private string _diagDatabaseSizeHuman = "—";
    private string _diagDatabasePath = string.Empty;
    private string _onboardingSummary = string.Empty;
    private bool _onboardingShouldShow;
    private string _onboardingCurrentStepKey = string.Empty;
    private string _hubTotpSummary = string.Empty;
    private string _hubBackupSummary = string.Empty;
    private string _hubVersionSummary = string.Empty;
    private string _auditActionFilter = string.Empty;
    private string _auditResultFilter = string.Empty;
    private string _auditDateFrom = string.Empty;
    private string _auditDateTo = string.Empty;
    private DateTime? _auditDateFromValue;
    private DateTime? _auditDateToValue;
    /// <summary>
    /// Set from the local clock when the view model is constructed, so the limit form starts on the
    /// current calendar year.
    /// </summary>
    private int _limitTaxYear = DateTime.Now.Year;
    private string _limitIke = string.Empty;
    private string _limitIkze = string.Empty;
    private string _limitIkzeJdg = string.Empty;
    private string _limitOipe = string.Empty;

    /// <summary>
    /// Loaders clear and refill these collections. The KPI and count-text properties built on them
    /// do not observe the collections, so each loader raises their change notifications itself.
    /// </summary>
    public ObservableCollection<MemberRowVm> Members { get; } = [];
    public ObservableCollection<MenuVisibilityRow> MenuItems { get; } = [];
    public ObservableCollection<NotificationTemplateRowVm> NotificationTemplates { get; } = [];
    public ObservableCollection<AuditRowVm> AuditEntries { get; } = [];
    public ObservableCollection<TrustedDeviceRowVm> TrustedDevices { get; } = [];
    public ObservableCollection<ContributionLimitRowVm> ContributionLimits { get; } = [];
    public ObservableCollection<OnboardingStepRowVm> OnboardingSteps { get; } = [];

    /// <summary>
    /// Fixed role list offered in the add-user form. CancelAddUser and CreateUserAsync reset
    /// NewRole to "MEMBER" from it.
    /// </summary>
    public ObservableCollection<string> Roles { get; } = ["ADMIN", "MEMBER", "VIEWER"];
    /// <summary>
    /// Holds only "PLN" until LoadCurrencyOptionsAsync replaces it with the codes from
    /// _nbpRatesService.
    /// </summary>
    public ObservableCollection<string> Currencies { get; } = ["PLN"];
    /// <summary>
    /// The empty first entry means "no filter": BuildAuditQuery turns a blank AuditResultFilter
    /// into null.
    /// </summary>
    public ObservableCollection<string> AuditResultOptions { get; } = ["", "SUCCESS", "ERROR"];

    /// <summary>
    /// Stores the services and builds every command. A CanExecute lambda is evaluated again only
    /// when NotifyCanExecuteChanged runs, which is why the property setters below raise it for the
    /// commands that depend on them.
    /// </summary>
    public AdminHubViewModel(
        IOrgUsersService orgUsers,
        IOrgSettingsService orgSettings,
        IOrgMenuVisibilityService menuVisibility,
        IOnboardingService onboarding,
        IAuditLogService audit,
        IAdminDiagnosticsService diagnostics,
        IGlobalConfigService globalConfig,
        IAdminBackupService backup,
        IBackupReminderService backupReminder,
        ITwoFactorService twoFactor,
        ITrustedDeviceService trustedDevices,
        INbpRatesService nbpRatesService,
        ILogger<AdminHubViewModel> logger)
    {
        _orgUsers = orgUsers;
        _orgSettings = orgSettings;
        _menuVisibility = menuVisibility;
        _onboarding = onboarding;
        _audit = audit;
        _diagnostics = diagnostics;
        _globalConfig = globalConfig;
        _backup = backup;
        _backupReminder = backupReminder;
        _twoFactor = twoFactor;
        _trustedDevices = trustedDevices;
        _nbpRatesService = nbpRatesService;
        _logger = logger;

        SaveOrgCommand = new AsyncRelayCommand(SaveOrgAsync);
        CreateUserCommand = new AsyncRelayCommand(CreateUserAsync);
        SaveMenuCommand = new AsyncRelayCommand(SaveMenuAsync);
        // Creating a backup is allowed only while backup is enabled and no other busy operation is
        // running.
        CreateBackupCommand = new AsyncRelayCommand(CreateBackupAsync, () => BackupEnabled && !IsBusy);
        BrowseRestoreFileCommand = new RelayCommand(BrowseRestoreFile, () => BackupEnabled && SupportsFileRestore && !IsBusy);
        RestoreBackupCommand = new AsyncRelayCommand(RestoreBackupAsync, CanRestoreBackup);
        DecryptBackupCommand = new AsyncRelayCommand(DecryptBackupAsync, CanDecryptBackup);
        BeginTotpCommand = new AsyncRelayCommand(BeginTotpAsync);
        ConfirmTotpCommand = new AsyncRelayCommand(ConfirmTotpAsync);
        DisableTotpCommand = new AsyncRelayCommand(DisableTotpAsync);
        FilterAuditCommand = new AsyncRelayCommand(LoadAuditAsync);
        ToggleNotificationTemplateCommand = new AsyncRelayCommand<NotificationTemplateRowVm>(ToggleNotificationTemplateAsync);
        // Gated on IsBusy alone. It is still listed in NotifyBackupCommands, so it is disabled
        // during every busy operation.
        ToggleBackupReminderCommand = new AsyncRelayCommand(ToggleBackupReminderAsync, () => !IsBusy);
        CompleteOnboardingCommand = new AsyncRelayCommand(CompleteOnboardingAsync);
        SnoozeOnboardingCommand = new AsyncRelayCommand(SnoozeOnboardingAsync);
        SaveLimitCommand = new AsyncRelayCommand(SaveLimitAsync);
        // Reloads whatever section is current, going through LoadAsync and therefore through
        // RunBusyAsync.
        RefreshCommand = new AsyncRelayCommand(() => LoadAsync(Section));
        ToggleAddUserCommand = new RelayCommand(() => IsAddUserExpanded = !IsAddUserExpanded);
        CancelAddUserCommand = new RelayCommand(CancelAddUser);
        CopyDiagnosticsCommand = new RelayCommand(CopyDiagnostics);
    }

    /// <summary>
    /// Formatted with the pl-PL culture. The property does not update when Members changes, so
    /// LoadOrgAsync raises its change notification.
    /// </summary>
    public string MembersCountKpi => Members.Count.ToString(System.Globalization.CultureInfo.GetCultureInfo("pl-PL"));

    public string AuditCountKpi => AuditEntries.Count.ToString(System.Globalization.CultureInfo.GetCultureInfo("pl-PL"));

    /// <summary>
    /// Builds a Polish noun form for the number of loaded audit rows.
    /// </summary>
    public string AuditEntriesCountText
    {
        get
        {
            var count = AuditEntries.Count;
            var countText = count.ToString(System.Globalization.CultureInfo.GetCultureInfo("pl-PL"));
            if (count == 1)
                return "1 wpis";
            // 1 gives "wpis". A last digit of 2–4 gives "wpisy", except when the last two digits
            // are 12–14. Every other count gives "wpisów". Examples: 3 is "3 wpisy", 13 is "13
            // wpisów", 22 is "22 wpisy", 0 is "0 wpisów".
            return count % 10 is >= 2 and <= 4 && (count % 100 is < 12 or > 14)
                ? $"{countText} wpisy"
                : $"{countText} wpisów";
        }
    }

    public string DevicesCountKpi => TrustedDevices.Count.ToString(System.Globalization.CultureInfo.GetCultureInfo("pl-PL"));

    /// <summary>
    /// Computed from Section. The Section setter raises only Section itself, so LoadAsync raises
    /// SectionTitle and SectionSubtitle explicitly.
    /// </summary>
    public string SectionTitle => Section switch
    {
        "hub" => "Organizacja i użytkownicy",
        "security" => "Bezpieczeństwo",
        "backup" => "Dane i backup",
        "audit" => "Log audytu",
        "notifications" => "Powiadomienia",
        "tools" => "Diagnostyka",
        "limits" => "Limity IKE/IKZE",
        "onboarding" => "Konfiguracja początkowa",
        _ => "Administracja"
    };

    public string SectionSubtitle => Section switch
    {
        "hub" => "Ustawienia organizacji, widoczność menu i zarządzanie użytkownikami.",
        "security" => "TOTP i zaufane urządzenia.",
        "backup" => "Tworzenie, odszyfrowanie i odtwarzanie bazy SQLite.",
        "audit" => "Zdarzenia bezpieczeństwa i operacje użytkowników.",
        "notifications" => "Szablony alertów systemowych.",
        "tools" => "Stan środowiska i informacje techniczne.",
        "limits" => "Roczne limity składek IKE, IKZE, IKZE JDG i OIPE.",
        "onboarding" => "Stan kreatora pierwszego uruchomienia.",
        _ => string.Empty
    };

    /// <summary>
    /// Recomputed whenever the Status setter changes the value.
    /// </summary>
    public bool HasStatus => !string.IsNullOrWhiteSpace(Status);

    /// <summary>
    /// True between BeginTotpAsync issuing a secret and TOTP actually being enabled. The TotpSecret
    /// and IsTotpEnabled setters both raise it.
    /// </summary>
    public bool HasTotpSetupPending => !IsTotpEnabled && !string.IsNullOrWhiteSpace(TotpSecret);

    /// <summary>
    /// Counts the members whose StatusLabel is exactly "Aktywny". If that count is zero, it falls
    /// back to the total member count. For example, 5 members with none active produce "5 aktywnych
    /// użytkowników".
    /// </summary>
    public string ActiveMembersCountText =>
        FormatPolishActiveUserCount(Members.Count(member => member.StatusLabel == "Aktywny") is var active && active > 0
            ? active
            : Members.Count);

    /// <summary>
    /// Matches substrings with OrdinalIgnoreCase, and the "danger" words are checked first. So
    /// "Funkcja wyłączona…" is "danger", "TOTP wyłączone." is "success" via "wyłączone", and an
    /// exception message or "Backup SQLite · …" without any listed word is "neutral".
    /// </summary>
    public string StatusTone =>
        Status.Contains("błąd", StringComparison.OrdinalIgnoreCase) ||
        Status.Contains("nie powiod", StringComparison.OrdinalIgnoreCase) ||
        Status.Contains("Funkcja wyłączona", StringComparison.OrdinalIgnoreCase)
            ? "danger"
            : Status.Contains("zapisano", StringComparison.OrdinalIgnoreCase) ||
              Status.Contains("Dodano", StringComparison.OrdinalIgnoreCase) ||
              Status.Contains("włączone", StringComparison.OrdinalIgnoreCase) ||
              Status.Contains("wyłączone", StringComparison.OrdinalIgnoreCase) ||
              Status.Contains("TOTP włączone", StringComparison.OrdinalIgnoreCase) ||
              Status.Contains("odszyfrowano", StringComparison.OrdinalIgnoreCase) ||
              Status.Contains("odtworzona", StringComparison.OrdinalIgnoreCase)
                ? "success"
                : "neutral";

    /// <summary>
    /// Only LoadAsync sets this value; the setter is private.
    /// </summary>
    public string Section
    {
        get => _section;
        private set => SetProperty(ref _section, value);
    }

    /// <summary>
    /// StatusTone and HasStatus depend on this value, so they are raised only when the text
    /// actually changes.
    /// </summary>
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

    /// <summary>
    /// Every change re-queries the backup-related commands, so their buttons are disabled for the
    /// whole length of any RunBusyAsync call.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
                NotifyBackupCommands();
        }
    }

    public bool IsAddUserExpanded
    {
        get => _isAddUserExpanded;
        set => SetProperty(ref _isAddUserExpanded, value);
    }

    public bool IsTotpEnabled
    {
        get => _isTotpEnabled;
        private set
        {
            if (SetProperty(ref _isTotpEnabled, value))
                OnPropertyChanged(nameof(HasTotpSetupPending));
        }
    }
    public string OrgName { get => _orgName; set => SetProperty(ref _orgName, value); }
    public string OrgCurrency { get => _orgCurrency; set => SetProperty(ref _orgCurrency, value); }
    public string NewUsername { get => _newUsername; set => SetProperty(ref _newUsername, value); }
    public string NewDisplayName { get => _newDisplayName; set => SetProperty(ref _newDisplayName, value); }
    public string NewPassword { get => _newPassword; set => SetProperty(ref _newPassword, value); }
    public string NewRole { get => _newRole; set => SetProperty(ref _newRole, value); }
    public string BackupPassword { get => _backupPassword; set => SetProperty(ref _backupPassword, value); }

    /// <summary>
    /// CanRestoreBackup needs a non-blank path, so every change re-queries the restore command.
    /// </summary>
    public string BackupPath
    {
        get => _backupPath;
        set
        {
            if (SetProperty(ref _backupPath, value))
                RestoreBackupCommand.NotifyCanExecuteChanged();
        }
    }

    public string RestorePassword { get => _restorePassword; set => SetProperty(ref _restorePassword, value); }

    /// <summary>
    /// The restore command becomes executable only when this text, trimmed, equals
    /// RestoreConfirmationCode. Each keystroke therefore re-queries it.
    /// </summary>
    public string RestoreConfirmation
    {
        get => _restoreConfirmation;
        set
        {
            if (SetProperty(ref _restoreConfirmation, value))
                RestoreBackupCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// CanDecryptBackup needs both this payload and DecryptPassword to be non-blank.
    /// </summary>
    public string DecryptPayload
    {
        get => _decryptPayload;
        set
        {
            if (SetProperty(ref _decryptPayload, value))
                DecryptBackupCommand.NotifyCanExecuteChanged();
        }
    }

    public string DecryptPassword
    {
        get => _decryptPassword;
        set
        {
            if (SetProperty(ref _decryptPassword, value))
                DecryptBackupCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Set by LoadBackupAsync from the service's info. A change re-queries all backup commands.
    /// </summary>
    public bool BackupEnabled
    {
        get => _backupEnabled;
        private set
        {
            if (SetProperty(ref _backupEnabled, value))
                NotifyBackupCommands();
        }
    }

    /// <summary>
    /// Gates the browse and restore commands. Create and decrypt ignore it.
    /// </summary>
    public bool SupportsFileRestore
    {
        get => _supportsFileRestore;
        private set
        {
            if (SetProperty(ref _supportsFileRestore, value))
                NotifyBackupCommands();
        }
    }

    public bool BackupReminderEnabled
    {
        get => _backupReminderEnabled;
        private set => SetProperty(ref _backupReminderEnabled, value);
    }
    public string BackupDriver { get => _backupDriver; private set => SetProperty(ref _backupDriver, value); }
    public string BackupFormatLabel { get => _backupFormatLabel; private set => SetProperty(ref _backupFormatLabel, value); }
    public string BackupSizeHuman { get => _backupSizeHuman; private set => SetProperty(ref _backupSizeHuman, value); }
    public string BackupExportDate { get => _backupExportDate; private set => SetProperty(ref _backupExportDate, value); }
    /// <summary>
    /// Reads the expected code from _backup on every get. The text raises no change notification of
    /// its own.
    /// </summary>
    public string RestoreHint => $"Wpisz dokładnie {_backup.RestoreConfirmation}, aby potwierdzić.";
    public string RestoreConfirmationCode => _backup.RestoreConfirmation;

    /// <summary>
    /// Cleared by LoadSecurityAsync once TOTP is enabled, and by DisableTotpAsync.
    /// </summary>
    public string TotpSecret
    {
        get => _totpSecret;
        private set
        {
            if (SetProperty(ref _totpSecret, value))
                OnPropertyChanged(nameof(HasTotpSetupPending));
        }
    }
    public string TotpUri { get => _totpUri; private set => SetProperty(ref _totpUri, value); }
    public string TotpCode { get => _totpCode; set => SetProperty(ref _totpCode, value); }
    public string DisablePassword { get => _disablePassword; set => SetProperty(ref _disablePassword, value); }

    public string DiagnosticsText { get => _diagnosticsText; private set => SetProperty(ref _diagnosticsText, value); }
    public string DiagAppVersion { get => _diagAppVersion; private set => SetProperty(ref _diagAppVersion, value); }
    public string DiagRuntimeVersion { get => _diagRuntimeVersion; private set => SetProperty(ref _diagRuntimeVersion, value); }
    public string DiagOsDescription { get => _diagOsDescription; private set => SetProperty(ref _diagOsDescription, value); }
    public string DiagEnvironmentName { get => _diagEnvironmentName; private set => SetProperty(ref _diagEnvironmentName, value); }
    public string DiagSqliteVersion { get => _diagSqliteVersion; private set => SetProperty(ref _diagSqliteVersion, value); }
    public string DiagDatabaseSizeHuman { get => _diagDatabaseSizeHuman; private set => SetProperty(ref _diagDatabaseSizeHuman, value); }
    public string DiagDatabasePath { get => _diagDatabasePath; private set => SetProperty(ref _diagDatabasePath, value); }
    public string OnboardingSummary { get => _onboardingSummary; private set => SetProperty(ref _onboardingSummary, value); }
    public bool OnboardingShouldShow { get => _onboardingShouldShow; private set => SetProperty(ref _onboardingShouldShow, value); }
    public string OnboardingCurrentStepKey { get => _onboardingCurrentStepKey; private set => SetProperty(ref _onboardingCurrentStepKey, value); }
    public string HubTotpSummary { get => _hubTotpSummary; private set => SetProperty(ref _hubTotpSummary, value); }
    public string HubBackupSummary { get => _hubBackupSummary; private set => SetProperty(ref _hubBackupSummary, value); }
    public string HubVersionSummary { get => _hubVersionSummary; private set => SetProperty(ref _hubVersionSummary, value); }
    public int LimitTaxYear { get => _limitTaxYear; set => SetProperty(ref _limitTaxYear, value); }
    public string LimitIke { get => _limitIke; set => SetProperty(ref _limitIke, value); }
    public string LimitIkze { get => _limitIkze; set => SetProperty(ref _limitIkze, value); }
    public string LimitIkzeJdg { get => _limitIkzeJdg; set => SetProperty(ref _limitIkzeJdg, value); }
    public string LimitOipe { get => _limitOipe; set => SetProperty(ref _limitOipe, value); }
    /// <summary>
    /// The string date filters are for display only. BuildAuditQuery reads AuditDateFromValue and
    /// AuditDateToValue, not these strings.
    /// </summary>
    public string AuditActionFilter { get => _auditActionFilter; set => SetProperty(ref _auditActionFilter, value); }
    public string AuditResultFilter { get => _auditResultFilter; set => SetProperty(ref _auditResultFilter, value); }
    public string AuditDateFrom { get => _auditDateFrom; set => SetProperty(ref _auditDateFrom, value); }
    public string AuditDateTo { get => _auditDateTo; set => SetProperty(ref _auditDateTo, value); }

    /// <summary>
    /// Copies the picked date into AuditDateFrom as yyyy-MM-dd in the invariant culture; clearing
    /// the picker empties it. Setting AuditDateFrom directly does not flow back here.
    /// </summary>
    public DateTime? AuditDateFromValue
    {
        get => _auditDateFromValue;
        set
        {
            if (SetProperty(ref _auditDateFromValue, value))
                AuditDateFrom = value?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }

    /// <summary>
    /// Mirrors the end date into AuditDateTo in the same way as the start date.
    /// </summary>
    public DateTime? AuditDateToValue
    {
        get => _auditDateToValue;
        set
        {
            if (SetProperty(ref _auditDateToValue, value))
                AuditDateTo = value?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }

    public IAsyncRelayCommand SaveOrgCommand { get; }
    public IAsyncRelayCommand CreateUserCommand { get; }
    public IAsyncRelayCommand SaveMenuCommand { get; }
    public IAsyncRelayCommand CreateBackupCommand { get; }
    public IRelayCommand BrowseRestoreFileCommand { get; }
    public IAsyncRelayCommand RestoreBackupCommand { get; }
    public IAsyncRelayCommand DecryptBackupCommand { get; }
    public IAsyncRelayCommand BeginTotpCommand { get; }
    public IAsyncRelayCommand ConfirmTotpCommand { get; }
    public IAsyncRelayCommand DisableTotpCommand { get; }
    public IAsyncRelayCommand FilterAuditCommand { get; }
    public IAsyncRelayCommand<NotificationTemplateRowVm> ToggleNotificationTemplateCommand { get; }
    public IAsyncRelayCommand ToggleBackupReminderCommand { get; }
    public IAsyncRelayCommand CompleteOnboardingCommand { get; }
    public IAsyncRelayCommand SnoozeOnboardingCommand { get; }
    public IAsyncRelayCommand SaveLimitCommand { get; }
    public IAsyncRelayCommand RefreshCommand { get; }
    public IRelayCommand ToggleAddUserCommand { get; }
    public IRelayCommand CancelAddUserCommand { get; }
    public IRelayCommand CopyDiagnosticsCommand { get; }

    /// <summary>
    /// Sets Section and raises the title and subtitle before any awaiting, so the header changes
    /// even if the load later fails. A loader's exception is caught by RunBusyAsync and becomes the
    /// Status text. An unrecognised section only toggles IsBusy.
    /// </summary>
    public async Task LoadAsync(string section = "hub")
    {
        Section = section;
        OnPropertyChanged(nameof(SectionTitle));
        OnPropertyChanged(nameof(SectionSubtitle));
        await RunBusyAsync(async () =>
        {
            switch (section)
            {
                case "hub":
                    await LoadOrgAsync();
                    break;
                case "security":
                    await LoadSecurityAsync();
                    break;
                case "backup":
                    await LoadBackupAsync();
                    break;
                case "audit":
                    await LoadAuditAsync();
                    break;
                case "notifications":
                    await LoadNotificationsAsync();
                    break;
                case "tools":
                    await LoadToolsAsync();
                    break;
                case "limits":
                    await LoadLimitsAsync();
                    break;
                case "onboarding":
                    await LoadOnboardingAsync();
                    break;
            }
        });
    }

    /// <summary>
    /// Steps run in sequence, so a failing service call skips every later step and leaves the
    /// earlier values in place. The currency options are loaded first so the saved currency can
    /// then be added to them.
    /// </summary>
    private async Task LoadOrgAsync()
    {
        await LoadCurrencyOptionsAsync();
        var org = await _orgSettings.GetAsync();
        // When no settings exist, OrgName and OrgCurrency keep their previous values.
        if (org is not null)
        {
            OrgName = org.Name;
            OrgCurrency = org.BaseCurrency;
            // Keeps the saved currency selectable even when the rate dictionary does not contain
            // it.
            EnsureCurrencyOption(OrgCurrency);
        }

        Members.Clear();
        foreach (var m in await _orgUsers.ListMembersAsync())
            Members.Add(MemberRowVm.From(m));

        MenuItems.Clear();
        foreach (var item in await _menuVisibility.GetAsync())
            MenuItems.Add(new MenuVisibilityRow(item.ModuleKey, item.Label, item.Visible));

        var totp = await _twoFactor.IsEnabledAsync();
        HubTotpSummary = totp ? "TOTP włączone" : "TOTP wyłączone";

        var backup = await _backup.GetInfoAsync();
        // A null size from the service is shown as "—".
        HubBackupSummary = !backup.IsEnabled
            ? "Backup wyłączony"
            : $"Backup · {backup.DatabaseSizeHuman ?? "—"}";

        var diag = await _diagnostics.GetSnapshotAsync();
        HubVersionSummary = $"Wersja {diag.AppVersion}";

        OnPropertyChanged(nameof(MembersCountKpi));
        OnPropertyChanged(nameof(ActiveMembersCountText));
        // Clears any message left from another section. CreateUserAsync sets its own message after
        // this call returns.
        Status = string.Empty;
        OnPropertyChanged(nameof(StatusTone));
    }

    /// <summary>
    /// Refills the trusted devices, then reads whether TOTP is on. When it is off, a secret already
    /// issued by BeginTotpAsync is kept, so a setup in progress survives a reload.
    /// </summary>
    private async Task LoadSecurityAsync()
    {
        TrustedDevices.Clear();
        foreach (var d in await _trustedDevices.ListAsync())
            TrustedDevices.Add(TrustedDeviceRowVm.From(d));
        OnPropertyChanged(nameof(DevicesCountKpi));

        var enabled = await _twoFactor.IsEnabledAsync();
        IsTotpEnabled = enabled;
        // Once TOTP is enabled, the setup fields are cleared so HasTotpSetupPending turns false.
        if (enabled)
        {
            TotpSecret = string.Empty;
            TotpUri = string.Empty;
            TotpCode = string.Empty;
        }
        Status = enabled ? "TOTP włączone." : "TOTP wyłączone.";
        OnPropertyChanged(nameof(StatusTone));
    }

    /// <summary>
    /// Called from LoadAsync, and also directly by FilterAuditCommand, which does not pass through
    /// RunBusyAsync or change IsBusy.
    /// </summary>
    private async Task LoadAuditAsync()
    {
        AuditEntries.Clear();
        foreach (var entry in await _audit.QueryAsync(BuildAuditQuery()))
            AuditEntries.Add(AuditRowVm.From(entry));
        OnPropertyChanged(nameof(AuditCountKpi));
        OnPropertyChanged(nameof(AuditEntriesCountText));
        Status = string.Empty;
    }

    /// <summary>
    /// Builds the audit query from the current filter properties.
    /// </summary>
    private AuditLogQuery BuildAuditQuery()
    {
        // The start is the picked day at midnight. The end is moved to the last tick of its day,
        // so the whole end day is included: day D becomes D 23:59:59.9999999. Blank action or
        // result filters become null; the other positional fields are passed as null.
        DateTime? from = AuditDateFromValue?.Date;
        DateTime? to = AuditDateToValue?.Date.AddDays(1).AddTicks(-1);
        var action = string.IsNullOrWhiteSpace(AuditActionFilter) ? null : AuditActionFilter.Trim();
        var result = string.IsNullOrWhiteSpace(AuditResultFilter) ? null : AuditResultFilter.Trim();

        return new AuditLogQuery(null, action, null, result, null, from, to, 100);
    }

    private async Task LoadNotificationsAsync()
    {
        NotificationTemplates.Clear();
        foreach (var item in await _globalConfig.ListTemplatesAsync())
            NotificationTemplates.Add(NotificationTemplateRowVm.From(item));
        Status = string.Empty;
    }

    /// <summary>
    /// A null row is ignored. The service is called before the row is flipped, so a failed call
    /// leaves the row's IsEnabled unchanged and puts the error in Status.
    /// </summary>
    private async Task ToggleNotificationTemplateAsync(NotificationTemplateRowVm? row)
    {
        if (row is null) return;
        await RunBusyAsync(async () =>
        {
            var next = !row.IsEnabled;
            await _globalConfig.SetTemplateEnabledAsync(row.NotificationType, next);
            row.IsEnabled = next;
            Status = next ? $"Włączono powiadomienie „{row.Name}”." : $"Wyłączono powiadomienie „{row.Name}”.";
        });
    }

    /// <summary>
    /// Copies the diagnostics snapshot into the separate fields and builds a multi-line text that
    /// CopyDiagnostics places on the clipboard. A null database version or size is shown as "—".
    /// </summary>
    private async Task LoadToolsAsync()
    {
        var snap = await _diagnostics.GetSnapshotAsync();
        DiagAppVersion = snap.AppVersion;
        DiagRuntimeVersion = snap.RuntimeVersion;
        DiagOsDescription = snap.OsDescription;
        DiagEnvironmentName = snap.EnvironmentName;
        DiagSqliteVersion = snap.DatabaseVersion ?? "—";
        DiagDatabaseSizeHuman = snap.DatabaseSizeHuman ?? "—";
        DiagDatabasePath = snap.DatabasePath;
        DiagnosticsText =
            $"Wersja: {snap.AppVersion}\n" +
            $"Runtime: {snap.RuntimeVersion}\n" +
            $"OS: {snap.OsDescription}\n" +
            $"Env: {snap.EnvironmentName}\n" +
            $"DB: {snap.DatabasePath}\n" +
            $"SQLite: {snap.DatabaseVersion ?? "—"}\n" +
            $"Rozmiar: {snap.DatabaseSizeHuman ?? "—"}";
        Status = "Diagnostyka systemu.";
    }

    private async Task LoadLimitsAsync()
    {
        ContributionLimits.Clear();
        foreach (var item in await _globalConfig.ListContributionLimitsAsync())
            ContributionLimits.Add(ContributionLimitRowVm.From(item));
        Status = "Limity składek IKE/IKZE.";
    }

    /// <summary>
    /// Builds one row per step in the service's order. Each row carries the key, the Polish label,
    /// whether the step is in CompletedSteps, and whether it equals CurrentStep.
    /// </summary>
    private async Task LoadOnboardingAsync()
    {
        var state = await _onboarding.GetStateAsync();
        OnboardingShouldShow = state.ShouldShow;
        OnboardingCurrentStepKey = state.CurrentStep;
        OnboardingSteps.Clear();
        foreach (var step in state.Steps)
        {
            OnboardingSteps.Add(new OnboardingStepRowVm(
                step,
                FormatOnboardingStep(step),
                state.CompletedSteps.Contains(step),
                step == state.CurrentStep));
        }

        // Four lines of text: the current step, all steps joined with arrows, the completed steps
        // joined with commas, and whether the wizard should be shown.
        OnboardingSummary =
            $"Krok: {FormatOnboardingStep(state.CurrentStep)}\n" +
            $"Kroki: {string.Join(" → ", state.Steps.Select(FormatOnboardingStep))}\n" +
            $"Ukończone: {string.Join(", ", state.CompletedSteps.Select(FormatOnboardingStep))}\n" +
            $"Pokazywać kreator: {(state.ShouldShow ? "tak" : "nie")}";
        Status = state.ShouldShow ? "Kreator konfiguracji jest aktywny." : "Kreator konfiguracji ukończony lub odroczony.";
    }

    /// <summary>
    /// Maps known step keys to Polish labels and returns any unknown key unchanged.
    /// </summary>
    private static string FormatOnboardingStep(string stepKey) => stepKey switch
    {
        "welcome" => "Witamy",
        "org_currency" => "Waluta organizacji",
        "pf_accounts" => "Konta finansowe",
        "pf_categories" => "Kategorie wydatków",
        "portfolios" => "Portfele inwestycyjne",
        "goals" => "Cele finansowe",
        "two_factor" => "TOTP",
        "complete" => "Zakończenie",
        _ => stepKey
    };

    /// <summary>
    /// Polish plural for "active user".
    /// </summary>
    private static string FormatPolishActiveUserCount(int count)
    {
        // 1 gives the singular. A last digit of 2–4 gives "aktywni użytkownicy" unless the last
        // two digits fall in 10–19. All other counts give "aktywnych użytkowników". Examples: 3 is
        // "aktywni", 12 is "aktywnych", 22 is "aktywni", 0 is "aktywnych".
        var noun = count == 1
            ? "aktywny użytkownik"
            : count % 10 is >= 2 and <= 4 && (count % 100 < 10 || count % 100 >= 20)
                ? "aktywni użytkownicy"
                : "aktywnych użytkowników";
        return $"{count} {noun}";
    }

    /// <summary>
    /// Performs the same form reset that CreateUserAsync performs after a successful create.
    /// </summary>
    private void CancelAddUser()
    {
        IsAddUserExpanded = false;
        NewUsername = string.Empty;
        NewDisplayName = string.Empty;
        NewPassword = string.Empty;
        NewRole = "MEMBER";
    }

    /// <summary>
    /// Saves OrgCurrency before the list is cleared and adds it back afterwards. If the schema is
    /// not ready or returns no codes, the list falls back to "PLN". An exception is swallowed
    /// without logging; the list may then hold only part of the codes, and "PLN" is added only when
    /// it is empty.
    /// </summary>
    private async Task LoadCurrencyOptionsAsync()
    {
        try
        {
            var current = OrgCurrency;
            Currencies.Clear();
            if (await _nbpRatesService.IsSchemaReadyAsync())
            {
                var dict = await _nbpRatesService.GetDictionaryAsync();
                foreach (var item in dict)
                    Currencies.Add(item.Code);
            }
            if (Currencies.Count == 0)
                Currencies.Add("PLN");
            EnsureCurrencyOption(current);
        }
        catch
        {
            if (Currencies.Count == 0)
                Currencies.Add("PLN");
        }
    }

    /// <summary>
    /// Ignores blank input and adds the trimmed, upper-cased code only if no entry matches it
    /// case-insensitively. For example, " eur " adds "EUR" unless "EUR" or "eur" is already there.
    /// The caller's own value is not normalised.
    /// </summary>
    private void EnsureCurrencyOption(string currency)
    {
        if (string.IsNullOrWhiteSpace(currency))
            return;
        var normalized = currency.Trim().ToUpperInvariant();
        if (!Currencies.Any(existing => string.Equals(existing, normalized, StringComparison.OrdinalIgnoreCase)))
            Currencies.Add(normalized);
    }

    /// <summary>
    /// DiagnosticsText stays empty until the tools section has loaded, and nothing is copied before
    /// then.
    /// </summary>
    private void CopyDiagnostics()
    {
        if (!string.IsNullOrWhiteSpace(DiagnosticsText))
            System.Windows.Clipboard.SetText(DiagnosticsText);
    }

    private async Task SaveOrgAsync()
    {
        await RunBusyAsync(async () =>
        {
            await _orgSettings.UpdateAsync(OrgName, OrgCurrency);
            Status = "Zapisano ustawienia organizacji.";
        });
    }

    /// <summary>
    /// The form is reset only after CreateAsync succeeds, so a failed create keeps the entered
    /// values and shows the error. The org reload clears Status, so the success message is set
    /// after it.
    /// </summary>
    private async Task CreateUserAsync()
    {
        await RunBusyAsync(async () =>
        {
            await _orgUsers.CreateAsync(new CreateOrgUserRequest(NewUsername, NewDisplayName, NewPassword, NewRole));
            IsAddUserExpanded = false;
            NewUsername = string.Empty;
            NewDisplayName = string.Empty;
            NewPassword = string.Empty;
            NewRole = "MEMBER";
            await LoadOrgAsync();
            Status = "Dodano użytkownika.";
        });
    }

    /// <summary>
    /// ToDictionary throws on a duplicate ModuleKey. That exception would surface through
    /// RunBusyAsync as the Status text.
    /// </summary>
    private async Task SaveMenuAsync()
    {
        await RunBusyAsync(async () =>
        {
            var map = MenuItems.ToDictionary(item => item.ModuleKey, item => item.Visible);
            await _menuVisibility.SetAsync(map);
            Status = "Zapisano widoczność menu.";
        });
    }

    /// <summary>
    /// Copies the service's backup info into the properties. A Format equal to "sqlite" in any case
    /// is labelled as a SQLite file, and any other value as an SQL dump. The last backup time is
    /// converted to local time, or "brak" when it is null.
    /// </summary>
    private async Task LoadBackupAsync()
    {
        var info = await _backup.GetInfoAsync();
        BackupEnabled = info.IsEnabled;
        SupportsFileRestore = info.SupportsFileRestore;
        BackupDriver = info.Driver;
        BackupFormatLabel = string.Equals(info.Format, "sqlite", StringComparison.OrdinalIgnoreCase)
            ? "plik SQLite (.sqlite)"
            : "zrzut SQL (.sql)";
        BackupSizeHuman = info.DatabaseSizeHuman ?? "—";
        BackupExportDate = info.LastBackupAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "brak";
        try
        {
            var reminder = await _backupReminder.GetStatusAsync();
            BackupReminderEnabled = reminder.IsReminderEnabled;
        }
        catch
        {
            BackupReminderEnabled = true;
        }
        // Disabled backup gives a "danger" message. Enabled backup with file restore shows the
        // size. Enabled backup without file restore explains that restoring is unavailable.
        Status = !info.IsEnabled
            ? "Funkcja wyłączona. Backup bazy z poziomu aplikacji jest wyłączony."
            : info.SupportsFileRestore
                ? $"Backup SQLite · {BackupSizeHuman}"
                : "Odtwarzanie z poziomu aplikacji niedostępne dla bieżącego sterownika.";
    }

    /// <summary>
    /// The target value is computed before RunBusyAsync, and BackupReminderEnabled is updated only
    /// after the service call succeeds.
    /// </summary>
    private async Task ToggleBackupReminderAsync()
    {
        var next = !BackupReminderEnabled;
        await RunBusyAsync(async () =>
        {
            await _backupReminder.SetReminderEnabledAsync(next);
            BackupReminderEnabled = next;
            Status = next
                ? "Przypomnienia o kopii zapasowej są włączone."
                : "Przypomnienia o kopii zapasowej są wyłączone.";
        });
    }

    /// <summary>
    /// A blank password means an unencrypted backup. A non-blank password shorter than 8 characters
    /// is rejected before any dialog opens; for example, "abc" only sets the length message.
    /// </summary>
    private async Task CreateBackupAsync()
    {
        var encrypted = !string.IsNullOrWhiteSpace(BackupPassword);
        if (encrypted && BackupPassword.Length < 8)
        {
            Status = "Hasło musi mieć co najmniej 8 znaków.";
            return;
        }

        var defaultDir = EnsureDefaultBackupFolder();
        var dialog = new SaveFileDialog
        {
            Title = "Zapisz pełny backup bazy danych",
            FileName = BackupFileName.Suggest(DateTimeOffset.Now, encrypted),
            InitialDirectory = defaultDir,
            AddExtension = false,
            DefaultExt = "sqlite",
            Filter = encrypted
                ? "Zaszyfrowany backup (*.enc.sqlite)|*.enc.sqlite|Wszystkie pliki (*.*)|*.*"
                : "Backup SQLite (*.sqlite)|*.sqlite|Wszystkie pliki (*.*)|*.*"
        };
        // The save dialog runs outside RunBusyAsync. Whether it is confirmed or cancelled,
        // WindowOwner.Activate is called on the main window afterwards.
        if (dialog.ShowDialog() != true)
        {
            WindowOwner.Activate(WindowOwner.ResolveMain());
            return;
        }

        WindowOwner.Activate(WindowOwner.ResolveMain());

        await RunBusyAsync(async () =>
        {
            var password = string.IsNullOrWhiteSpace(BackupPassword) ? null : BackupPassword;
            // AddExtension is off in the dialog, so the extension matching the encryption choice
            // is applied here instead.
            var outputPath = BackupFileName.EnsureExtension(dialog.FileName, encrypted);
            var result = await _backup.CreateBackupAsync(outputPath, password);
            BackupPath = result.OutputPath;
            // Reads the info again after writing so the displayed export date comes from the
            // service's record of the backup just made.
            var info = await _backup.GetInfoAsync();
            BackupExportDate = info.LastBackupAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "brak";
            Status = result.Encrypted
                ? $"Zapisano zaszyfrowany backup: {result.Filename}"
                : $"Zapisano backup: {result.Filename}";
        });
    }

    /// <summary>
    /// Runs without RunBusyAsync. Setting BackupPath re-queries the restore command, which may now
    /// become executable.
    /// </summary>
    private void BrowseRestoreFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Wybierz plik backupu",
            CheckFileExists = true,
            Multiselect = false,
            Filter = "Backup SQLite (*.sqlite;*.bak;*.db;*.enc.sqlite)|*.sqlite;*.bak;*.db;*.enc.sqlite|Wszystkie pliki (*.*)|*.*",
            InitialDirectory = EnsureDefaultBackupFolder()
        };
        if (dialog.ShowDialog() != true)
        {
            WindowOwner.Activate(WindowOwner.ResolveMain());
            return;
        }

        BackupPath = dialog.FileName;
        Status = $"Wybrano plik: {Path.GetFileName(dialog.FileName)}";
        WindowOwner.Activate(WindowOwner.ResolveMain());
    }

    /// <summary>
    /// Checks CanRestoreBackup again, then asks for an explicit danger confirmation before the
    /// service overwrites the database. A blank restore password is passed as null.
    /// </summary>
    private async Task RestoreBackupAsync()
    {
        if (!CanRestoreBackup())
        {
            Status = "Wskaż plik backupu i wpisz potwierdzenie PRZYWROC.";
            return;
        }

        if (!ConfirmDialog.Danger("Odtworzenie nadpisze całą aktualną bazę danych. Kontynuować?", "Odtwarzanie bazy"))
            return;

        await RunBusyAsync(async () =>
        {
            var password = string.IsNullOrWhiteSpace(RestorePassword) ? null : RestorePassword;
            await _backup.RestoreAsync(BackupPath, password, RestoreConfirmation);
            Status = "Baza została odtworzona. Zrestartuj aplikację.";
        });
    }

    /// <summary>
    /// Applies the same precondition as the command's CanExecute, then asks where to write the
    /// decrypted file. AddExtension is on here, unlike in CreateBackupAsync.
    /// </summary>
    private async Task DecryptBackupAsync()
    {
        if (!CanDecryptBackup())
        {
            Status = "Wklej zaszyfrowaną zawartość i podaj hasło.";
            return;
        }

        var defaultDir = EnsureDefaultBackupFolder();
        var dialog = new SaveFileDialog
        {
            Title = "Zapisz odszyfrowany backup",
            FileName = "horyzont_db_backup_decrypted.sqlite",
            InitialDirectory = defaultDir,
            AddExtension = true,
            Filter = "Backup SQLite (*.sqlite)|*.sqlite|Wszystkie pliki (*.*)|*.*"
        };
        if (dialog.ShowDialog() != true)
        {
            WindowOwner.Activate(WindowOwner.ResolveMain());
            return;
        }

        WindowOwner.Activate(WindowOwner.ResolveMain());

        await RunBusyAsync(async () =>
        {
            await _backup.DecryptPayloadToFileAsync(DecryptPayload, DecryptPassword, dialog.FileName);
            Status = $"Odszyfrowano backup: {Path.GetFileName(dialog.FileName)}";
        });
    }

    /// <summary>
    /// Needs backup enabled, file restore supported, not busy, a non-blank path, and the typed
    /// confirmation equal to the service's code. The typed text is trimmed first and then compared
    /// with case-sensitive Ordinal, so surrounding spaces are accepted but lower case is not.
    /// </summary>
    private bool CanRestoreBackup()
    {
        return BackupEnabled &&
            SupportsFileRestore &&
            !IsBusy &&
            !string.IsNullOrWhiteSpace(BackupPath) &&
            string.Equals(RestoreConfirmation.Trim(), RestoreConfirmationCode, StringComparison.Ordinal);
    }

    /// <summary>
    /// Does not require SupportsFileRestore, only backup enabled, not busy, and a non-blank payload
    /// and password.
    /// </summary>
    private bool CanDecryptBackup()
    {
        return BackupEnabled && !IsBusy && !string.IsNullOrWhiteSpace(DecryptPayload) && !string.IsNullOrWhiteSpace(DecryptPassword);
    }

    /// <summary>
    /// Called by the IsBusy, BackupEnabled and SupportsFileRestore setters, because each of these
    /// commands' CanExecute reads one or more of those values.
    /// </summary>
    private void NotifyBackupCommands()
    {
        CreateBackupCommand.NotifyCanExecuteChanged();
        BrowseRestoreFileCommand.NotifyCanExecuteChanged();
        RestoreBackupCommand.NotifyCanExecuteChanged();
        DecryptBackupCommand.NotifyCanExecuteChanged();
        ToggleBackupReminderCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Returns Documents\NorlaVia\backups. Directory.CreateDirectory creates any missing parent
    /// folders and does nothing when the folder already exists, so calling it before every dialog
    /// is harmless.
    /// </summary>
    private static string EnsureDefaultBackupFolder()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "NorlaVia",
            "backups");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Storing the secret while TOTP is still off makes HasTotpSetupPending true.
    /// </summary>
    private async Task BeginTotpAsync()
    {
        await RunBusyAsync(async () =>
        {
            var setup = await _twoFactor.BeginSetupAsync();
            TotpSecret = setup.Secret;
            TotpUri = setup.OtpAuthUri;
            Status = "Zeskanuj sekret w aplikacji TOTP i potwierdź kodem.";
        });
    }

    /// <summary>
    /// LoadSecurityAsync runs last and sets Status from the service's actual state, replacing the
    /// message set just before it. It also clears the secret once TOTP reports as enabled.
    /// </summary>
    private async Task ConfirmTotpAsync()
    {
        await RunBusyAsync(async () =>
        {
            await _twoFactor.ConfirmSetupAsync(TotpCode);
            TotpCode = string.Empty;
            Status = "TOTP włączone.";
            await LoadSecurityAsync();
        });
    }

    /// <summary>
    /// Clears the local setup fields, then reloads, so Status and IsTotpEnabled end up reflecting
    /// what the service reports.
    /// </summary>
    private async Task DisableTotpAsync()
    {
        await RunBusyAsync(async () =>
        {
            await _twoFactor.DisableAsync(DisablePassword);
            DisablePassword = string.Empty;
            TotpSecret = string.Empty;
            TotpUri = string.Empty;
            Status = "TOTP wyłączone.";
            await LoadSecurityAsync();
        });
    }

    /// <summary>
    /// Reloads the onboarding state so the steps, summary and Status reflect the completion.
    /// </summary>
    private async Task CompleteOnboardingAsync()
    {
        await RunBusyAsync(async () =>
        {
            await _onboarding.CompleteAsync();
            await LoadOnboardingAsync();
        });
    }

    /// <summary>
    /// Passes 7 to SnoozeAsync, then reloads the onboarding state.
    /// </summary>
    private async Task SnoozeOnboardingAsync()
    {
        await RunBusyAsync(async () =>
        {
            await _onboarding.SnoozeAsync(7);
            await LoadOnboardingAsync();
        });
    }

    /// <summary>
    /// Blank limit fields are sent as null. Text that cannot be parsed throws a FormatException,
    /// which RunBusyAsync shows in Status, and nothing is saved. The list is reloaded before the
    /// success message so LoadLimitsAsync's own Status does not replace it.
    /// </summary>
    private async Task SaveLimitAsync()
    {
        await RunBusyAsync(async () =>
        {
            await _globalConfig.UpsertContributionLimitAsync(new ContributionLimitDto(
                LimitTaxYear,
                ParseOptionalDecimal(LimitIke),
                ParseOptionalDecimal(LimitIkze),
                ParseOptionalDecimal(LimitIkzeJdg),
                ParseOptionalDecimal(LimitOipe)));
            await LoadLimitsAsync();
            Status = "Zapisano limity składek.";
        });
    }

    /// <summary>
    /// Replaces commas with dots and parses in the invariant culture, so "6891,80" becomes 6891.80.
    /// "1.234,56" turns into "1.234.56" and throws.
    /// </summary>
    private static decimal? ParseOptionalDecimal(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : decimal.Parse(value.Trim().Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Every exception from the action is logged and its message shown in Status rather than
    /// rethrown. IsBusy returns to false in the finally block even after a failure.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        IsBusy = true;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            LogAdminFailure(_logger, ex);
            Status = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
