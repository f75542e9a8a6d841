/*
 * Code-behind for a login view that links PasswordBox controls, whose passwords are not bound, to
 * a LoginViewModel and moves keyboard focus between steps of the sign-in flow. When the
 * DataContext changes, it detaches from the old view model's events, attaches to the new one's,
 * and copies any held password into the box. Each password box writes its text into the view model
 * as it changes, and the LoginSucceeded and CredentialsRestored events push values back into the
 * login box. Enter runs the command of the active step. The TOTP and reset-code boxes receive
 * focus when their step turns on.
 */
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using NorlaVia.Desktop.ViewModels;

namespace NorlaVia.Desktop.Views;

public partial class LoginView : UserControl
{
    /// <summary>
    /// The view model currently subscribed to. It is kept so the handlers can be detached when the
    /// DataContext is replaced.
    /// </summary>
    private LoginViewModel? _viewModel;

    public LoginView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching first stops a replaced view model from calling into this view and avoids
        // attaching the same handlers twice.
        if (_viewModel is not null)
        {
            _viewModel.LoginSucceeded -= ClearPassword;
            _viewModel.CredentialsRestored -= ApplyPasswordFromViewModel;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _viewModel = e.NewValue as LoginViewModel;

        if (_viewModel is not null)
        {
            _viewModel.LoginSucceeded += ClearPassword;
            _viewModel.CredentialsRestored += ApplyPasswordFromViewModel;
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            // The password is synced and focus is set here for a step that is already active,
            // because no property change will announce that state to this view.
            ApplyPasswordFromViewModel();

            if (_viewModel.RequiresTwoFactor)
            {
                FocusTotpCode();
            }
            else if (_viewModel.IsPasswordResetConfirmStep)
            {
                FocusResetCode();
            }
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LoginViewModel.RequiresTwoFactor) && _viewModel?.RequiresTwoFactor == true)
        {
            FocusTotpCode();
        }

        if (e.PropertyName == nameof(LoginViewModel.IsPasswordResetConfirmStep) && _viewModel?.IsPasswordResetConfirmStep == true)
        {
            FocusResetCode();
        }

        // Leaving reset mode empties both reset password boxes, so their typed values do not
        // remain in the controls.
        if (e.PropertyName == nameof(LoginViewModel.IsPasswordResetMode) && _viewModel?.IsPasswordResetMode == false)
        {
            ResetNewPasswordBox.Password = string.Empty;
            ResetConfirmPasswordBox.Password = string.Empty;
        }
    }

    private void LoginView_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || _viewModel is null)
        {
            return;
        }

        // The steps are checked in this order, and only the first one whose command can execute
        // runs. If none can, the key is left unhandled and continues through the routed event.
        if (_viewModel.IsCredentialStep && _viewModel.LoginCommand.CanExecute(null))
        {
            _viewModel.LoginCommand.Execute(null);
            e.Handled = true;
        }
        else if (_viewModel.RequiresTwoFactor && _viewModel.VerifyTwoFactorCommand.CanExecute(null))
        {
            _viewModel.VerifyTwoFactorCommand.Execute(null);
            e.Handled = true;
        }
        else if (_viewModel.RequiresPasswordChange && _viewModel.ChangePasswordCommand.CanExecute(null))
        {
            _viewModel.ChangePasswordCommand.Execute(null);
            e.Handled = true;
        }
        else if (_viewModel.IsPasswordResetRequestStep && _viewModel.RequestPasswordResetCommand.CanExecute(null))
        {
            _viewModel.RequestPasswordResetCommand.Execute(null);
            e.Handled = true;
        }
        else if (_viewModel.IsPasswordResetConfirmStep && _viewModel.ConfirmPasswordResetCommand.CanExecute(null))
        {
            _viewModel.ConfirmPasswordResetCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void PasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.Password = PasswordBox.Password;
        }
    }

    private void CurrentPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.CurrentPassword = CurrentPasswordBox.Password;
        }
    }

    private void NewPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.NewPassword = NewPasswordBox.Password;
        }
    }

    private void ConfirmPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.ConfirmPassword = ConfirmPasswordBox.Password;
        }
    }

    private void ResetNewPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null)
        {
            // The reset boxes write to the same NewPassword and ConfirmPassword properties as the
            // change-password boxes, so whichever box changed last sets the value.
            _viewModel.NewPassword = ResetNewPasswordBox.Password;
        }
    }

    private void ResetConfirmPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.ConfirmPassword = ResetConfirmPasswordBox.Password;
        }
    }

    private void TotpCodeTextBox_OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Typed text is accepted only when every character is a digit; for example, "7" passes and
        // "a" is rejected.
        e.Handled = !Regex.IsMatch(e.Text, "^[0-9]+$");
    }

    private void TotpCodeTextBox_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Space is blocked here because a space key press does not raise PreviewTextInput in a
        // TextBox.
        if (e.Key == Key.Space)
        {
            e.Handled = true;
        }
    }

    private void ClearPassword()
    {
        PasswordBox.Password = string.Empty;
    }

    private void ApplyPasswordFromViewModel()
    {
        if (_viewModel is null)
        {
            return;
        }

        // The values are compared first because setting Password raises PasswordChanged, which
        // writes the same value straight back to the view model.
        if (PasswordBox.Password != _viewModel.Password)
        {
            PasswordBox.Password = _viewModel.Password;
        }
    }

    private void FocusTotpCode()
    {
        // Focus is deferred at Input priority so it runs after the pending layout updates. The
        // IsVisible check skips focusing when the box is hidden by the time the callback runs.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            if (TotpCodeTextBox.IsVisible)
            {
                TotpCodeTextBox.Focus();
                TotpCodeTextBox.SelectAll();
            }
        }));
    }

    private void FocusResetCode()
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            if (ResetCodeTextBox.IsVisible)
            {
                ResetCodeTextBox.Focus();
                ResetCodeTextBox.SelectAll();
            }
        }));
    }
}
