/*
 * Drives a login screen as a small state machine with three exclusive steps: credentials, a
 * six-digit TOTP challenge and a forced password change, plus a separate two-stage password reset.
 * Each command's can-execute predicate reads the busy flag and the step flags, so every setter
 * that feeds a predicate re-notifies the commands that depend on it. A successful credential check
 * may pass through the TOTP step and then the password-change step before
 * ContinueAfterAuthenticationAsync and EnterShellAsync raise LoginSucceeded. The password to
 * remember is carried between steps in _passwordToRemember and is saved or cleared only once login
 * completes. Async handlers set IsBusy around service calls and turn exceptions into Error text.
 */
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Security;

namespace NorlaVia.Desktop.ViewModels;

/// <summary>
/// ViewModel ekranu logowania: login, TOTP z opcjonalnym zaufaniem urządzenia, wymuszona zmiana hasła,
/// zapamiętanie danych w profilu Windows oraz reset hasła.
/// </summary>
public sealed class LoginViewModel : ObservableObject
{
    /// <summary>
    /// Matches zero or more ASCII digits, so the empty string passes. This lets the code setters
    /// accept clearing, while the exact six-digit length is checked separately in the can-execute
    /// predicates.
    /// </summary>
    private static readonly Regex DigitsOnly = new("^[0-9]*$", RegexOptions.Compiled);

    private readonly IAuthenticationService _authenticationService;
    private readonly IPasswordResetService _passwordResetService;
    private readonly IAccountContext _accountContext;
    private readonly IUserSession _userSession;
    private readonly ISavedLoginCredentialsStore _savedLoginCredentialsStore;

    private string _username = string.Empty;
    private string _password = string.Empty;
    private string _twoFactorCode = string.Empty;
    private string _resetCode = string.Empty;
    private string _currentPassword = string.Empty;
    private string _newPassword = string.Empty;
    private string _confirmPassword = string.Empty;
    /// <summary>
    /// Holds the plain password between the credential step and the final step when remembering is
    /// on, and is null otherwise. PersistCredentials and both cancel paths set it back to null.
    /// </summary>
    private string? _passwordToRemember;
    private string? _error;
    private string? _info;
    private bool _isBusy;
    /// <summary>
    /// The three step flags RequiresTwoFactor, RequiresPasswordChange and IsPasswordResetMode are
    /// all false on the credential step, and IsCredentialStep is derived from them.
    /// </summary>
    private bool _requiresTwoFactor;
    private bool _requiresPasswordChange;
    private bool _isPasswordResetMode;
    private bool _passwordResetCodeSent;
    private bool _trustDevice;
    private bool _rememberCredentials;

    public LoginViewModel(
        IAuthenticationService authenticationService,
        IPasswordResetService passwordResetService,
        IAccountContext accountContext,
        IUserSession userSession,
        ISavedLoginCredentialsStore savedLoginCredentialsStore)
    {
        _authenticationService = authenticationService;
        _passwordResetService = passwordResetService;
        _accountContext = accountContext;
        _userSession = userSession;
        _savedLoginCredentialsStore = savedLoginCredentialsStore;

        // Predicates read plain properties, so CanExecute is re-evaluated only when a setter calls
        // NotifyCanExecuteChanged. That is why the setters below notify specific commands.
        LoginCommand = new AsyncRelayCommand(LoginAsync, CanLogin);
        VerifyTwoFactorCommand = new AsyncRelayCommand(VerifyTwoFactorAsync, CanVerifyTwoFactor);
        CancelTwoFactorCommand = new RelayCommand(CancelTwoFactor);

        ChangePasswordCommand = new AsyncRelayCommand(ChangePasswordAsync, CanChangePassword);
        CancelPasswordChangeCommand = new RelayCommand(CancelPasswordChange);

        BeginPasswordResetCommand = new RelayCommand(BeginPasswordReset, CanBeginPasswordReset);
        RequestPasswordResetCommand = new AsyncRelayCommand(RequestPasswordResetAsync, CanRequestPasswordReset);
        ConfirmPasswordResetCommand = new AsyncRelayCommand(ConfirmPasswordResetAsync, CanConfirmPasswordReset);
        CancelPasswordResetCommand = new RelayCommand(CancelPasswordReset);

        // Runs during construction, so no CredentialsRestored handler can be attached on this
        // call. Later calls from outside do reach subscribers.
        RestoreSavedCredentials();
    }

    /// <summary>Powiadamia, gdy główne okno może otworzyć aplikację.</summary>
    public event Action? LoginSucceeded;

    /// <summary>Powiadamia, gdy formularz obsługi powinien pobrać hasło z magazynu profilu.</summary>
    public event Action? CredentialsRestored;

    public string Username
    {
        get => _username;
        set
        {
            // SetProperty returns true only when the value actually changes, so commands are
            // re-notified only on real edits.
            if (SetProperty(ref _username, value))
            {
                LoginCommand.NotifyCanExecuteChanged();
                RequestPasswordResetCommand.NotifyCanExecuteChanged();
                ConfirmPasswordResetCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string Password
    {
        get => _password;
        set
        {
            if (SetProperty(ref _password, value))
            {
                LoginCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string CurrentPassword
    {
        get => _currentPassword;
        set
        {
            if (SetProperty(ref _currentPassword, value))
            {
                ChangePasswordCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string NewPassword
    {
        get => _newPassword;
        set
        {
            if (SetProperty(ref _newPassword, value))
            {
                ChangePasswordCommand.NotifyCanExecuteChanged();
                // NewPassword and ConfirmPassword are shared by the forced change and the reset
                // confirmation, so both commands are refreshed.
                ConfirmPasswordResetCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string ConfirmPassword
    {
        get => _confirmPassword;
        set
        {
            if (SetProperty(ref _confirmPassword, value))
            {
                ChangePasswordCommand.NotifyCanExecuteChanged();
                ConfirmPasswordResetCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string TwoFactorCode
    {
        get => _twoFactorCode;
        set
        {
            // Null becomes empty and input longer than six characters is cut to its first six.
            // Anything containing a non-digit is dropped without changing the stored code. For
            // example, "12345678" stores "123456", while "12a4" leaves the previous value in
            // place.
            var sanitized = value ?? string.Empty;
            if (sanitized.Length > 6)
            {
                sanitized = sanitized[..6];
            }

            if (!DigitsOnly.IsMatch(sanitized))
            {
                return;
            }

            if (SetProperty(ref _twoFactorCode, sanitized))
            {
                VerifyTwoFactorCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string ResetCode
    {
        get => _resetCode;
        set
        {
            // Follows the same rule as TwoFactorCode: null becomes empty, input is truncated to
            // six characters, and non-digit input is ignored.
            var sanitized = value ?? string.Empty;
            if (sanitized.Length > 6)
            {
                sanitized = sanitized[..6];
            }

            if (!DigitsOnly.IsMatch(sanitized))
            {
                return;
            }

            if (SetProperty(ref _resetCode, sanitized))
            {
                ConfirmPasswordResetCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool RememberCredentials
    {
        get => _rememberCredentials;
        set
        {
            if (!SetProperty(ref _rememberCredentials, value))
            {
                return;
            }

            // Turning the option off discards the carried password and clears the store at once.
            // Turning it on saves nothing until PersistCredentials runs after a completed login.
            if (!value)
            {
                _passwordToRemember = null;
                _savedLoginCredentialsStore.Clear();
            }
        }
    }

    public bool TrustDevice
    {
        get => _trustDevice;
        set => SetProperty(ref _trustDevice, value);
    }

    public bool RequiresTwoFactor
    {
        get => _requiresTwoFactor;
        private set
        {
            if (SetProperty(ref _requiresTwoFactor, value))
            {
                // Step flags feed the derived step properties and several predicates, so each
                // change raises them through NotifyStepPropertiesChanged.
                NotifyStepPropertiesChanged();
            }
        }
    }

    public bool RequiresPasswordChange
    {
        get => _requiresPasswordChange;
        private set
        {
            if (SetProperty(ref _requiresPasswordChange, value))
            {
                NotifyStepPropertiesChanged();
                ChangePasswordCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsPasswordResetMode
    {
        get => _isPasswordResetMode;
        private set
        {
            if (SetProperty(ref _isPasswordResetMode, value))
            {
                NotifyStepPropertiesChanged();
                BeginPasswordResetCommand.NotifyCanExecuteChanged();
                RequestPasswordResetCommand.NotifyCanExecuteChanged();
                ConfirmPasswordResetCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool PasswordResetCodeSent
    {
        get => _passwordResetCodeSent;
        private set
        {
            if (SetProperty(ref _passwordResetCodeSent, value))
            {
                // Only the two reset sub-step properties depend on this flag; IsCredentialStep
                // does not.
                OnPropertyChanged(nameof(IsPasswordResetRequestStep));
                OnPropertyChanged(nameof(IsPasswordResetConfirmStep));
                RequestPasswordResetCommand.NotifyCanExecuteChanged();
                ConfirmPasswordResetCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// The credential step shows only when no other step is active. The reset request and confirm
    /// sub-steps split reset mode by whether the code has been sent.
    /// </summary>
    public bool IsCredentialStep => !RequiresTwoFactor && !RequiresPasswordChange && !IsPasswordResetMode;
    public bool IsPasswordResetRequestStep => IsPasswordResetMode && !PasswordResetCodeSent;
    public bool IsPasswordResetConfirmStep => IsPasswordResetMode && PasswordResetCodeSent;

    public string? Error
    {
        get => _error;
        private set
        {
            if (SetProperty(ref _error, value))
            {
                // HasError is computed from Error and has no setter, so it must be raised here.
                // Whitespace-only text counts as no error.
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    public bool HasError => !string.IsNullOrWhiteSpace(Error);

    public string? Info
    {
        get => _info;
        private set
        {
            if (SetProperty(ref _info, value))
            {
                OnPropertyChanged(nameof(HasInfo));
            }
        }
    }

    public bool HasInfo => !string.IsNullOrWhiteSpace(Info);

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                // Every command with a predicate reads IsBusy, so all of them are refreshed when
                // it flips. The cancel commands have no predicate.
                LoginCommand.NotifyCanExecuteChanged();
                VerifyTwoFactorCommand.NotifyCanExecuteChanged();
                ChangePasswordCommand.NotifyCanExecuteChanged();
                BeginPasswordResetCommand.NotifyCanExecuteChanged();
                RequestPasswordResetCommand.NotifyCanExecuteChanged();
                ConfirmPasswordResetCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public IAsyncRelayCommand LoginCommand { get; }
    public IAsyncRelayCommand VerifyTwoFactorCommand { get; }
    public IRelayCommand CancelTwoFactorCommand { get; }
    public IAsyncRelayCommand ChangePasswordCommand { get; }
    public IRelayCommand CancelPasswordChangeCommand { get; }
    public IRelayCommand BeginPasswordResetCommand { get; }
    public IAsyncRelayCommand RequestPasswordResetCommand { get; }
    public IAsyncRelayCommand ConfirmPasswordResetCommand { get; }
    public IRelayCommand CancelPasswordResetCommand { get; }

    /// <summary>Wczytuje dane z magazynu profilu Windows.</summary>
    public void RestoreSavedCredentials()
    {
        // A null result means nothing is saved. At construction _rememberCredentials is already
        // false, so the setter returns early and the store is not cleared again.
        var saved = _savedLoginCredentialsStore.Load();
        if (saved is null)
        {
            RememberCredentials = false;
            Password = string.Empty;
            return;
        }

        // Restores the username and password and ticks the remember option; setting it to true
        // does not write to the store.
        Username = saved.Username;
        Password = saved.Password;
        RememberCredentials = true;
        CredentialsRestored?.Invoke();
    }

    /// <summary>
    /// Login is allowed only on the credential step, with a non-blank username and password and no
    /// operation running.
    /// </summary>
    private bool CanLogin() =>
        !IsBusy && IsCredentialStep && !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(Password);

    /// <summary>
    /// Requires exactly six digits, since the setter alone permits shorter values, including empty.
    /// </summary>
    private bool CanVerifyTwoFactor() =>
        !IsBusy && RequiresTwoFactor && TwoFactorCode.Length == 6 && DigitsOnly.IsMatch(TwoFactorCode);

    /// <summary>
    /// The forced change needs a non-empty current password, a new password that PasswordPolicy
    /// accepts, and an ordinal, case-sensitive match with the confirmation.
    /// </summary>
    private bool CanChangePassword() =>
        !IsBusy &&
        RequiresPasswordChange &&
        CurrentPassword.Length > 0 &&
        PasswordPolicy.IsValid(NewPassword) &&
        string.Equals(NewPassword, ConfirmPassword, StringComparison.Ordinal);

    private bool CanBeginPasswordReset() => !IsBusy && IsCredentialStep;
    private bool CanRequestPasswordReset() => !IsBusy && IsPasswordResetRequestStep && !string.IsNullOrWhiteSpace(Username);

    private bool CanConfirmPasswordReset() =>
        !IsBusy &&
        IsPasswordResetConfirmStep &&
        ResetCode.Length == 6 &&
        DigitsOnly.IsMatch(ResetCode) &&
        PasswordPolicy.IsValid(NewPassword) &&
        string.Equals(NewPassword, ConfirmPassword, StringComparison.Ordinal);

    private async Task LoginAsync()
    {
        Error = null;
        Info = null;
        IsBusy = true;

        try
        {
            // Copied before the await because Password is cleared later, on the TOTP branch and in
            // finally, while the value is still needed for remembering.
            var password = Password;
            var result = await _authenticationService.AuthenticateAsync(Username.Trim(), password);

            if (result.RequiresTwoFactor)
            {
                // On a TOTP challenge, the password is kept in memory only if remembering is on,
                // and the visible field is emptied at once.
                _passwordToRemember = RememberCredentials ? password : null;
                RequiresTwoFactor = true;
                Password = string.Empty;
                return;
            }

            if (!result.IsSuccessful)
            {
                // Only inactive and locked accounts get their own message. Every other failure
                // gets the generic text, which does not say whether the login or the password was
                // wrong.
                Error = result.Failure switch
                {
                    AuthenticationFailure.InactiveUser => "Konto użytkownika jest nieaktywne.",
                    AuthenticationFailure.Locked => "Konto zostało tymczasowo zablokowane. Spróbuj ponownie za kilka minut.",
                    _ => "Nieprawidłowy login lub hasło."
                };
                return;
            }

            await ContinueAfterAuthenticationAsync(result.User!, password);
        }
        catch (Microsoft.Data.Sqlite.SqliteException)
        {
            // The SQLite catch must come before the general one; it reports a database that cannot
            // be opened with a dedicated message.
            Error = "Nie można otworzyć bazy danych. Sprawdź, czy instalacja zakończyła się poprawnie, i zobacz log w katalogu danych aplikacji.";
        }
        catch (Exception)
        {
            Error = "Nie udało się zalogować. Szczegóły zapisano w logu.";
        }
        finally
        {
            // Runs on every path, including the TOTP branch and failures, so the typed password
            // never stays in the field after an attempt.
            IsBusy = false;
            Password = string.Empty;
        }
    }

    private async Task VerifyTwoFactorAsync()
    {
        Error = null;
        Info = null;
        IsBusy = true;

        try
        {
            // TrustDevice is passed along with the code; what trusting the device means is decided
            // by the service.
            var result = await _authenticationService.VerifyTwoFactorAsync(TwoFactorCode, TrustDevice);
            if (!result.IsSuccessful)
            {
                Error = "Nieprawidłowy kod TOTP.";
                return;
            }

            // Leaving the TOTP step first means a following forced password change shows only that
            // step. Clearing the code works because the empty string passes the digits rule.
            RequiresTwoFactor = false;
            TwoFactorCode = string.Empty;
            // Uses the password carried from LoginAsync. It is null when remembering was off at
            // login time, and PersistCredentials then clears the store.
            await ContinueAfterAuthenticationAsync(result.User!, _passwordToRemember);
        }
        catch (Exception)
        {
            Error = "Nie udało się potwierdzić kodu TOTP. Szczegóły zapisano w logu.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void CancelTwoFactor()
    {
        // Tells the service to drop the pending challenge, then resets all TOTP state so the
        // credential step shows again.
        _authenticationService.CancelTwoFactorChallenge();
        RequiresTwoFactor = false;
        TwoFactorCode = string.Empty;
        TrustDevice = false;
        _passwordToRemember = null;
        Error = null;
        Info = null;
    }

    private async Task ChangePasswordAsync()
    {
        Error = null;
        Info = null;
        IsBusy = true;

        try
        {
            // Repeats the predicate's match check as a guard at execution time.
            if (!string.Equals(NewPassword, ConfirmPassword, StringComparison.Ordinal))
            {
                Error = "Nowe hasło i potwierdzenie muszą być identyczne.";
                return;
            }

            await _authenticationService.ChangeOwnPasswordAsync(CurrentPassword, NewPassword);
            // When remembering is on, the new password is saved rather than the old one. This
            // happens before EnterShellAsync, so the credentials are stored even if no account
            // resolves there.
            PersistCredentials(NewPassword);
            RequiresPasswordChange = false;
            CurrentPassword = string.Empty;
            NewPassword = string.Empty;
            ConfirmPassword = string.Empty;
            await EnterShellAsync();
        }
        catch (ArgumentException exception)
        {
            // ArgumentException messages from the service are shown to the user as they are; any
            // other exception gets a generic text.
            Error = exception.Message;
        }
        catch (Exception)
        {
            Error = "Nie udało się zmienić hasła. Szczegóły zapisano w logu.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void CancelPasswordChange()
    {
        RequiresPasswordChange = false;
        CurrentPassword = string.Empty;
        NewPassword = string.Empty;
        ConfirmPassword = string.Empty;
        _passwordToRemember = null;
        // Ends the half-finished login through the session and account context. With all step
        // flags false, the credential step is shown again.
        _userSession.SignOut();
        _accountContext.Clear();
        Error = null;
        Info = null;
    }

    private void BeginPasswordReset()
    {
        Error = null;
        Info = null;
        // Clears the fields the reset flow reuses. PasswordResetCodeSent is reset before entering
        // the mode, so the request sub-step shows first.
        Password = string.Empty;
        ResetCode = string.Empty;
        NewPassword = string.Empty;
        ConfirmPassword = string.Empty;
        PasswordResetCodeSent = false;
        IsPasswordResetMode = true;
    }

    private async Task RequestPasswordResetAsync()
    {
        Error = null;
        Info = null;
        IsBusy = true;

        try
        {
            // Only Accepted moves to the confirm sub-step. Any other status shows the service's
            // message as an error and stays on the request sub-step.
            var result = await _passwordResetService.RequestResetAsync(Username.Trim());
            if (result.Status == PasswordResetRequestStatus.Accepted)
            {
                Info = result.Message;
                PasswordResetCodeSent = true;
            }
            else
            {
                Error = result.Message;
            }
        }
        catch (Exception)
        {
            Error = "Nie udało się wysłać kodu. Szczegóły zapisano w logu.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ConfirmPasswordResetAsync()
    {
        Error = null;
        Info = null;
        IsBusy = true;

        try
        {
            if (!string.Equals(NewPassword, ConfirmPassword, StringComparison.Ordinal))
            {
                Error = "Nowe hasło i potwierdzenie muszą być identyczne.";
                return;
            }

            await _passwordResetService.ConfirmResetAsync(Username.Trim(), ResetCode, NewPassword);
            // After a reset the saved password no longer matches, so the store is cleared and the
            // option turned off; the user then logs in from the credential step.
            _savedLoginCredentialsStore.Clear();
            RememberCredentials = false;
            Password = string.Empty;
            ResetCode = string.Empty;
            NewPassword = string.Empty;
            ConfirmPassword = string.Empty;
            // Both flags go false, returning to the credential step with an informational message.
            PasswordResetCodeSent = false;
            IsPasswordResetMode = false;
            Info = "Hasło zostało zmienione. Zaloguj się nowym hasłem.";
        }
        catch (ArgumentException exception)
        {
            Error = exception.Message;
        }
        catch (Exception)
        {
            Error = "Nie udało się zmienić hasła. Szczegóły zapisano w logu.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void CancelPasswordReset()
    {
        // Leaves reset mode without touching the username or the saved credentials.
        IsPasswordResetMode = false;
        PasswordResetCodeSent = false;
        ResetCode = string.Empty;
        NewPassword = string.Empty;
        ConfirmPassword = string.Empty;
        Error = null;
        Info = null;
    }

    private async Task ContinueAfterAuthenticationAsync(AuthenticatedUser user, string? passwordToRemember)
    {
        // A forced change stops here, and the carried password is kept only if remembering is
        // still on. The shell is not entered until ChangePasswordAsync finishes.
        if (user.MustChangePassword)
        {
            _passwordToRemember = RememberCredentials ? passwordToRemember : null;
            CurrentPassword = string.Empty;
            NewPassword = string.Empty;
            ConfirmPassword = string.Empty;
            RequiresPasswordChange = true;
            return;
        }

        // Without a forced change, credentials are saved or cleared right away, then the shell is
        // entered.
        PersistCredentials(passwordToRemember);
        await EnterShellAsync();
    }

    private async Task EnterShellAsync()
    {
        // LoginSucceeded is raised only when the account context resolves. Otherwise an error is
        // shown and the view stays where it is.
        if (await _accountContext.ResolveAsync() is null)
        {
            Error = "Brak aktywnego konta organizacyjnego dla użytkownika.";
            return;
        }

        LoginSucceeded?.Invoke();
    }

    private void PersistCredentials(string? password)
    {
        // Saves only when remembering is on, a username is present and a password was carried. For
        // example, if remembering was off at login and is ticked during the TOTP step, the carried
        // password is null, so the store is cleared and the option unticked.
        if (RememberCredentials && !string.IsNullOrWhiteSpace(Username) && password is not null)
        {
            _savedLoginCredentialsStore.Save(Username.Trim(), password);
        }
        else
        {
            _savedLoginCredentialsStore.Clear();
            RememberCredentials = false;
        }

        // Once persisting is decided, the plain password is dropped in every case.
        _passwordToRemember = null;
    }

    private void NotifyStepPropertiesChanged()
    {
        // Raises the derived step properties and refreshes the two commands whose predicates read
        // IsCredentialStep.
        OnPropertyChanged(nameof(IsCredentialStep));
        OnPropertyChanged(nameof(IsPasswordResetRequestStep));
        OnPropertyChanged(nameof(IsPasswordResetConfirmStep));
        LoginCommand.NotifyCanExecuteChanged();
        BeginPasswordResetCommand.NotifyCanExecuteChanged();
    }
}
