/*
 * Drives the screen where the user accepts the Regulamin and gives an e-mail address.
 * InitializeAsync loads the status from IEulaLicenseService and fills the title, subtitle, text
 * and e-mail. It also resets the checkbox, message and completion flag, so the view model can be
 * initialized again for each showing. AcceptCommand runs AcceptAsync, which sends the e-mail and
 * checkbox state to the service and shows the returned message. On success it sets Completed and
 * raises AcceptedSuccessfully. IsBusy disables the command while a call is in flight.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Security;
using Microsoft.Extensions.Logging;

namespace NorlaVia.Desktop.ViewModels;

/// <summary>
/// Rejestracja / akceptacja Regulaminu + email podpisującego (P2.30, G1.18, G1.18.1 nowa wersja).
/// </summary>
public sealed class RegulaminAcceptanceViewModel : ObservableObject
{
    /// <summary>
    /// A precompiled LoggerMessage delegate with event id 3003, used when acceptance throws.
    /// </summary>
    private static readonly Action<ILogger, Exception?> LogAcceptFailure =
        LoggerMessage.Define(
            LogLevel.Error,
            new EventId(3003, nameof(RegulaminAcceptanceViewModel)),
            "Akceptacja Regulaminu nie powiodła się.");

    private readonly IEulaLicenseService _eulaLicenseService;
    private readonly ILogger<RegulaminAcceptanceViewModel> _logger;
    private string _email = string.Empty;
    private bool _accepted;
    private bool _isBusy;
    private bool _completed;
    private string _title = "Rejestracja";
    private string _subtitle = string.Empty;
    private string _content = string.Empty;
    private string _message = string.Empty;
    private bool _emailEditable = true;

    public RegulaminAcceptanceViewModel(
        IEulaLicenseService eulaLicenseService,
        ILogger<RegulaminAcceptanceViewModel> logger)
    {
        _eulaLicenseService = eulaLicenseService;
        _logger = logger;
        // CanExecute reads IsBusy. The IsBusy setter calls NotifyCanExecuteChanged, so bound
        // buttons re-evaluate when it changes.
        AcceptCommand = new AsyncRelayCommand(AcceptAsync, () => !IsBusy);
    }

    public event Action? AcceptedSuccessfully;

    public string Email { get => _email; set => SetProperty(ref _email, value); }

    public string Title { get => _title; private set => SetProperty(ref _title, value); }

    public string Subtitle { get => _subtitle; private set => SetProperty(ref _subtitle, value); }

    public string Content { get => _content; private set => SetProperty(ref _content, value); }

    public string Message { get => _message; private set => SetProperty(ref _message, value); }

    public bool Accepted { get => _accepted; set => SetProperty(ref _accepted, value); }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // SetProperty returns true only when the value actually changed, so the command is
            // notified only on real transitions.
            if (SetProperty(ref _isBusy, value))
            {
                AcceptCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool EmailEditable { get => _emailEditable; private set => SetProperty(ref _emailEditable, value); }

    public bool Completed { get => _completed; private set => SetProperty(ref _completed, value); }

    public IAsyncRelayCommand AcceptCommand { get; }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // ConfigureAwait(true) resumes on the captured context, so the property setters below
        // raise PropertyChanged there for the bindings.
        var status = await _eulaLicenseService.GetStatusAsync(cancellationToken).ConfigureAwait(true);
        Content = status.Bundled.Content;
        // A previously accepted version means this is an update to a new version rather than a
        // first registration.
        Title = status.AcceptedVersion is not null
            ? "Aktualizacja Regulaminu"
            : "Rejestracja";
        Subtitle = status.AcceptedVersion is not null
            ? $"Dostępna jest nowa wersja Regulaminu ({status.Bundled.Version}). " +
              $"Poprzednio zaakceptowano {status.AcceptedVersion}" +
              $"{(status.AcceptedAt is { } accepted ? $" ({accepted.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)})" : string.Empty)}."
            : $"Zaakceptuj Regulamin (wersja {status.Bundled.Version}" +
              $"{(status.Bundled.EffectiveDate is null ? ")" : $", obowiązuje od {status.Bundled.EffectiveDate})")} i podaj adres e-mail.";
        Email = status.State.CustomerEmail ?? string.Empty;
        // The e-mail can be edited only when no e-mail is stored. A whitespace-only stored value
        // also counts as none.
        EmailEditable = string.IsNullOrWhiteSpace(status.State.CustomerEmail);
        Accepted = false;
        Message = string.Empty;
        Completed = false;
    }

    private async Task AcceptAsync()
    {
        // A second guard against re-entry, in addition to the command's CanExecute.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        Message = string.Empty;
        try
        {
            // Email and Accepted are passed as they are, and the service's result decides success.
            // Its Message is shown whether or not the call succeeded.
            var result = await _eulaLicenseService.AcceptAsync(Email, Accepted).ConfigureAwait(true);
            Message = result.Message;
            if (result.Success)
            {
                Completed = true;
                AcceptedSuccessfully?.Invoke();
            }
        }
        catch (Exception ex)
        {
            // Any exception is logged and its message shown. Completed stays unchanged and
            // AcceptedSuccessfully is not raised.
            LogAcceptFailure(_logger, ex);
            Message = "Operacja nie powiodła się: " + ex.Message;
        }
        finally
        {
            // Runs on every path, so the command is enabled again after success, failure or an
            // exception.
            IsBusy = false;
        }
    }
}
