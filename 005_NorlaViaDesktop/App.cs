/*
 * Builds and runs the WPF application on a generic host, and shuts the host down when the app
 * exits. OnStartup builds the host from JSON settings, an optional VERSION file and the
 * application, infrastructure, Serilog, help and view-model registrations. It then installs global
 * exception handlers, starts the host and shows MainWindow resolved from the container. OnExit
 * stops and disposes that same host and flushes Serilog. Unhandled UI and background-task
 * exceptions get a fresh error id, are logged through the host's logger when one can be resolved,
 * and UI failures also show an error dialog.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using NorlaVia.Application;
using NorlaVia.Application.Abstractions;
using NorlaVia.Application.Security;
using NorlaVia.Desktop.Security;
using NorlaVia.Desktop.Ui;
using NorlaVia.Desktop.ViewModels;
using NorlaVia.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace NorlaVia.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Resolving services before OnStartup has built the host, or after a failed build, throws
    /// rather than returning null.
    /// </summary>
    public IServiceProvider Services => _host?.Services ?? throw new InvalidOperationException("Host aplikacji nie jest uruchomiony.");

    /// <summary>
    /// Precompiled log delegate for UI-thread failures at Critical level, event id 2002; the error
    /// id is passed as the template argument.
    /// </summary>
    private static readonly Action<ILogger, string, Exception?> LogUiFailure =
        LoggerMessage.Define<string>(
            LogLevel.Critical,
            new EventId(2002, nameof(App)),
            "Nieobsłużony wyjątek interfejsu. ErrorId={ErrorId}");

    /// <summary>
    /// Precompiled log delegate for unobserved task exceptions at Error level, event id 2003.
    /// </summary>
    private static readonly Action<ILogger, string, Exception?> LogBackgroundTaskFailure =
        LoggerMessage.Define<string>(
            LogLevel.Error,
            new EventId(2003, nameof(App)),
            "Niezaobserwowany wyjątek zadania. ErrorId={ErrorId}");

    /// <summary>
    /// Counts UI error dialogs currently being handled. It is static and changed only through
    /// Interlocked, so a failure raised while a dialog is open can be detected.
    /// </summary>
    private static int _uiErrorDialogDepth;

    private IHost? _host;

    /// <summary>
    /// async void is the only shape the override allows, so every failure is caught here; none may
    /// escape to the caller.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        try
        {
            // Handlers are registered right after the build and before StartAsync, so LogUnhandled
            // can already resolve the logger and UI failures from the first window on are caught.
            _host = BuildHost(e.Args);
            RegisterGlobalExceptionHandlers();
            await _host.StartAsync();

            var window = _host.Services.GetRequiredService<MainWindow>();
            window.Show();
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Uruchomienie aplikacji nie powiodło się.");
            MessageBox.Show("Nie udało się uruchomić aplikacji. Sprawdź logi w katalogu danych NorlaVia.",
                "NorlaVia", MessageBoxButton.OK, MessageBoxImage.Error);
            // A failed start ends the process with exit code 1.
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_host is not null)
        {
            // Blocks the UI thread for at most 5 seconds while hosted services stop, before the
            // host is disposed.
            _host.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
            _host.Dispose();
        }

        // Runs even when the host was never built, so startup failures written through the static
        // Serilog Log are still flushed.
        Log.CloseAndFlush();
        base.OnExit(e);
    }

    private static IHost BuildHost(string[] args)
    {
        var baseConfigPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(args);
        // The base appsettings.json is required; startup fails if it is missing, and that failure
        // lands in the OnStartup catch block.
        builder.Configuration.SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile(baseConfigPath, optional: false, reloadOnChange: false);

        var developmentPath = Path.Combine(AppContext.BaseDirectory, "appsettings.Development.json");
        // The development overlay is added only when this environment variable equals
        // "Development", compared case-insensitively. It is optional and, being added later,
        // overrides base values.
        if (string.Equals(Environment.GetEnvironmentVariable("BRANOTO_ENVIRONMENT"), "Development",
                StringComparison.OrdinalIgnoreCase))
        {
            builder.Configuration.AddJsonFile(developmentPath, optional: true, reloadOnChange: false);
        }

        var versionPath = Path.Combine(AppContext.BaseDirectory, "VERSION");
        // The trimmed VERSION file content becomes Updates:CurrentVersion; without the file that
        // key comes only from the JSON sources.
        if (File.Exists(versionPath))
        {
            builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Updates:CurrentVersion"] = File.ReadAllText(versionPath).Trim()
            });
        }

        builder.Services.AddApplication().AddInfrastructure(builder.Configuration);
        builder.Services.AddSerilog((services, configuration) =>
        {
            var paths = services.GetRequiredService<IAppPaths>();
            // Daily rolling log files in the app's log directory: at most 14 files are kept, and a
            // file that reaches 1 GiB (1024*1024*1024 bytes) rolls over early into a new one.
            configuration
                .MinimumLevel.Information()
                .Enrich.FromLogContext()
                .WriteTo.File(
                    Path.Combine(paths.LogDirectory, "desktop-.log"),
                    formatProvider: CultureInfo.InvariantCulture,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 14,
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    rollOnFileSizeLimit: true,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}");
        });

        builder.Services.AddSingleton<NorlaVia.Desktop.Themes.ThemeService>();
        builder.Services.AddSingleton<ISavedLoginCredentialsStore, SavedLoginCredentialsStore>();
        builder.Services.AddSingleton<LoginViewModel>();
        builder.Services.AddSingleton<DashboardViewModel>();
        builder.Services.AddSingleton<AccountsViewModel>();
        builder.Services.AddSingleton<CategoriesViewModel>();
        builder.Services.AddSingleton<FinanceSummaryViewModel>();
        builder.Services.AddSingleton<BudgetsViewModel>();
        builder.Services.AddSingleton<BudgetRulesViewModel>();
        builder.Services.AddSingleton<NbpRatesViewModel>();
        builder.Services.AddSingleton<FinanceAnalysisViewModel>();
        builder.Services.AddSingleton<MonthlyStatusViewModel>();
        builder.Services.AddSingleton<TransactionsViewModel>();
        builder.Services.AddSingleton<BankImportViewModel>();
        builder.Services.AddSingleton<LoansViewModel>();
        builder.Services.AddSingleton<AccountsStatusViewModel>();
        builder.Services.AddSingleton<AssetsViewModel>();
        builder.Services.AddSingleton<InsurancesViewModel>();
        builder.Services.AddSingleton<ProjectsViewModel>();
        builder.Services.AddSingleton<PlanerViewModel>();
        builder.Services.AddSingleton<GoalsViewModel>();
        builder.Services.AddSingleton<RentalsViewModel>();
        builder.Services.AddSingleton<InvestViewModel>();
        builder.Services.AddSingleton<CalculatorsViewModel>();
        builder.Services.AddSingleton<AlphaActivationViewModel>();
        builder.Services.AddSingleton<AlphaDashboardViewModel>();
        builder.Services.AddSingleton<AlphaScreenerViewModel>();
        builder.Services.AddSingleton<AlphaPaperViewModel>();
        builder.Services.AddSingleton<AlphaJournalViewModel>();
        builder.Services.AddSingleton<AlphaBacktestViewModel>();
        builder.Services.AddSingleton<AlphaCompanyViewModel>();
        builder.Services.AddSingleton<UpdatePanelViewModel>();
        builder.Services.AddSingleton<LicensePanelViewModel>();
        // The only transient registration: every resolution yields a new acceptance view model,
        // while all other view models are shared singletons.
        builder.Services.AddTransient<RegulaminAcceptanceViewModel>();
        builder.Services.AddSingleton<AdminHubViewModel>();
        builder.Services.AddSingleton<NorlaVia.Application.Help.IHelpService, NorlaVia.Desktop.Help.HelpService>();
        builder.Services.AddSingleton<NorlaVia.Application.Help.IHelpContextRegistry, NorlaVia.Desktop.Help.HelpContextRegistry>();
        builder.Services.AddSingleton<NorlaVia.Application.Help.IHelpContextAccessor, NorlaVia.Desktop.Help.HelpContextAccessor>();
        builder.Services.AddSingleton<HelpCenterViewModel>();
        builder.Services.AddSingleton<MainWindowViewModel>();
        builder.Services.AddSingleton<MainWindow>();
        return builder.Build();
    }

    private void RegisterGlobalExceptionHandlers()
    {
        DispatcherUnhandledException += (_, eventArgs) =>
        {
            // Handled is set so WPF does not end the application after an unhandled UI exception.
            var errorId = UnexpectedErrorId.Create();
            LogUnhandled(errorId, eventArgs.Exception, isUi: true);
            eventArgs.Handled = true;
            var logDirectory = TryResolveLogDirectory();
            // Guard against re-entrancy: a nested failure uses the emergency fallback.
            if (Interlocked.Increment(ref _uiErrorDialogDepth) > 1)
            {
                // A second failure raised while the first dialog is still open (counter now 2)
                // gets the emergency fallback, which avoids stacking dialogs. The decrement then
                // restores the counter to 1.
                UnexpectedErrorDialog.ShowEmergencyFallback(errorId, eventArgs.Exception);
                Interlocked.Decrement(ref _uiErrorDialogDepth);
                return;
            }

            try
            {
                // If the normal dialog itself throws, the fallback still reports the error id;
                // finally always releases the counter slot.
                UnexpectedErrorDialog.Show(errorId, eventArgs.Exception, logDirectory);
            }
            catch
            {
                UnexpectedErrorDialog.ShowEmergencyFallback(errorId, eventArgs.Exception);
            }
            finally
            {
                Interlocked.Decrement(ref _uiErrorDialogDepth);
            }
        };
        TaskScheduler.UnobservedTaskException += (_, eventArgs) =>
        {
            var errorId = UnexpectedErrorId.Create();
            LogUnhandled(errorId, eventArgs.Exception, isUi: false);
            // Marking the exception observed keeps the runtime from treating it as unhandled.
            eventArgs.SetObserved();
        };
    }

    private void LogUnhandled(string errorId, Exception exception, bool isUi)
    {
        // Before the host exists, or when no logger is registered, the failure is silently not
        // logged.
        var logger = _host?.Services.GetService<ILogger<App>>();
        if (logger is null) return;
        // The error id is attached both as a log scope value and as the message template argument.
        using (logger.BeginScope(new Dictionary<string, object> { ["ErrorId"] = errorId }))
        {
            if (isUi)
            {
                LogUiFailure(logger, errorId, exception);
            }
            else
            {
                LogBackgroundTaskFailure(logger, errorId, exception);
            }
        }
    }

    private string? TryResolveLogDirectory()
    {
        try
        {
            return _host?.Services.GetService<IAppPaths>()?.LogDirectory;
        }
        catch
        {
            // Używany wyłącznie na ścieżce awaryjnej – brak ścieżki nie może
            // maskować pierwotnego wyjątku (np. start hosta, który się nie uda).
            return null;
        }
    }
}
