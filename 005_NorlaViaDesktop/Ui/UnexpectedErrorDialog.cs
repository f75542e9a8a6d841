using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using NorlaVia.Desktop;
using NorlaVia.Desktop.Views;

namespace NorlaVia.Desktop.Ui;

public static class UnexpectedErrorDialog
{
    private static int _openCount;

    public static bool IsOpen => Volatile.Read(ref _openCount) > 0;

    public static void Show(string errorId, Exception exception, string? logDirectory = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(errorId);
        ArgumentNullException.ThrowIfNull(exception);

        var openCount = Interlocked.Increment(ref _openCount);
        if (openCount > 1)
        {
            Interlocked.Decrement(ref _openCount);
            ShowEmergencyFallback(errorId, exception);
            return;
        }

        try
        {
            InvokeOnUi(() => ShowCore(errorId, exception, logDirectory));
        }
        catch
        {
            ShowEmergencyFallback(errorId, exception);
        }
        finally
        {
            Interlocked.Decrement(ref _openCount);
        }
    }

    public static UnexpectedErrorDialogModel CreateModel(
        string errorId,
        Exception exception,
        string? logDirectory = null)
    {
        var presentation = UnexpectedErrorPresentationFactory.Create(exception, errorId, IsDevelopmentBuild());
        var descriptionText = string.IsNullOrWhiteSpace(presentation.UserHint)
            ? "Wystąpił nieoczekiwany błąd. Informacje diagnostyczne zostały bezpiecznie zapisane w logu aplikacji."
            : presentation.UserHint + " Informacje diagnostyczne zostały bezpiecznie zapisane w logu aplikacji.";

        return new UnexpectedErrorDialogModel
        {
            ErrorId = presentation.ErrorId,
            ExceptionTypeName = presentation.ExceptionTypeName,
            UserHint = presentation.UserHint,
            SafeSummaryMessage = presentation.SafeSummaryMessage,
            TechnicalDetailsText = presentation.TechnicalDetailsText,
            DevelopmentMessage = presentation.DevelopmentMessage,
            DescriptionText = descriptionText,
            LogDirectory = ResolveLogDirectory(logDirectory)
        };
    }

    public static void ShowEmergencyFallback(string? errorId = null, Exception? exception = null)
    {
        try
        {
            var message = UnexpectedErrorPresentationFactory.BuildEmergencyFallbackMessage(errorId, exception);

            InvokeOnUi(() => MessageBox.Show(
                message,
                "NorlaVia",
                MessageBoxButton.OK,
                MessageBoxImage.Error));
        }
        catch
        {
            // Nie zwiększamy poziomu ryzyka w ścieżce awaryjnej.
        }
    }

    public static bool TryOpenLogDirectory(string? logDirectory = null)
    {
        try
        {
            var resolvedPath = ResolveLogDirectory(logDirectory);
            if (string.IsNullOrWhiteSpace(resolvedPath))
            {
                return false;
            }

            Directory.CreateDirectory(resolvedPath);
            Process.Start(new ProcessStartInfo
            {
                FileName = resolvedPath,
                UseShellExecute = true
            });

            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void ShowCore(string errorId, Exception exception, string? logDirectory)
    {
        var owner = WindowOwner.Resolve();
        var window = new UnexpectedErrorDialogWindow
        {
            Owner = owner
        };

        window.ApplyModel(CreateModel(errorId, exception, logDirectory));
        window.ShowDialog();
        WindowOwner.Activate(owner);
    }

    private static void InvokeOnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.Invoke(action, DispatcherPriority.Send);
    }

    private static string ResolveLogDirectory(string? logDirectory)
    {
        if (!string.IsNullOrWhiteSpace(logDirectory))
        {
            return logDirectory.Trim();
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NorlaVia",
            "logs");
    }

    private static bool IsDevelopmentBuild()
    {
#if DEBUG
        return true;
#else
        return false;
#endif
    }
}

public sealed class UnexpectedErrorDialogModel : ObservableObject
{
    private bool _isDetailsExpanded;
    private string _copyStatusText = string.Empty;
    private string _errorId = string.Empty;
    private string _exceptionTypeName = string.Empty;
    private string? _userHint;
    private string? _safeSummaryMessage;
    private string _technicalDetailsText = string.Empty;
    private string? _developmentMessage;
    private string _logDirectory = string.Empty;
    private string _descriptionText = "Wystąpił nieoczekiwany błąd. Informacje diagnostyczne zostały bezpiecznie zapisane w logu aplikacji.";

    public string TitleText { get; set; } = "NorlaVia";
    public string HeadlineText { get; set; } = "Nie udało się dokończyć operacji";

    public string DescriptionText
    {
        get => _descriptionText;
        set => SetProperty(ref _descriptionText, value);
    }

    public string ErrorId
    {
        get => _errorId;
        set => SetProperty(ref _errorId, value);
    }

    public string ExceptionTypeName
    {
        get => _exceptionTypeName;
        set => SetProperty(ref _exceptionTypeName, value);
    }

    public string? UserHint
    {
        get => _userHint;
        set => SetProperty(ref _userHint, value);
    }

    public string? SafeSummaryMessage
    {
        get => _safeSummaryMessage;
        set => SetProperty(ref _safeSummaryMessage, value);
    }

    public string TechnicalDetailsText
    {
        get => _technicalDetailsText;
        set => SetProperty(ref _technicalDetailsText, value);
    }

    public string? DevelopmentMessage
    {
        get => _developmentMessage;
        set => SetProperty(ref _developmentMessage, value);
    }

    public string LogDirectory
    {
        get => _logDirectory;
        set => SetProperty(ref _logDirectory, value);
    }

    public string CopyStatusText
    {
        get => _copyStatusText;
        set => SetProperty(ref _copyStatusText, value);
    }

    public bool IsDetailsExpanded
    {
        get => _isDetailsExpanded;
        set
        {
            if (SetProperty(ref _isDetailsExpanded, value))
            {
                OnPropertyChanged(nameof(DetailsToggleText));
                OnPropertyChanged(nameof(DetailsExpandedStateText));
            }
        }
    }

    public string DetailsToggleText => IsDetailsExpanded
        ? "Ukryj szczegóły techniczne"
        : "Pokaż szczegóły techniczne";

    public string DetailsExpandedStateText => IsDetailsExpanded ? "Rozwinięte" : "Zwinięte";
}
