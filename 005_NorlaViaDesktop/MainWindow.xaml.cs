/*
 * Main window code-behind that ties the shell view model to dialogs, the user menu and keyboard
 * shortcuts. The constructor hands the view model callbacks: update confirmation, regulamin
 * acceptance and a close request. The first Loaded event sets compact mode and starts view-model
 * initialization, and size changes keep the top bar's compact flag current. The user context menu
 * is positioned and its handlers attached by code, and PreviewKeyDown handles F1 help, Shift+? and
 * two-key "g" chords.
 */
using NorlaVia.Desktop.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Windows.Input;
using NorlaVia.Application.Abstractions;
using NorlaVia.Desktop.Ui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace NorlaVia.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Window widths below this many pixels switch the user menu to compact mode; at exactly 1100
    /// it stays full.
    /// </summary>
    private const double CompactTopbarWidth = 1100d;
    private readonly MainWindowViewModel _viewModel;
    private readonly IServiceProvider _services;
    private bool _initialized;
    private bool _userMenuHandlersAttached;

    public MainWindow(MainWindowViewModel viewModel, IServiceProvider services)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _services = services;
        DataContext = viewModel;
        Loaded += OnLoaded;
        SizeChanged += OnSizeChanged;
        viewModel.Updates.ShutdownRequested += Close;
        viewModel.Updates.ConfirmAutoUpdateAsync = ConfirmAutoUpdateAsync;
        viewModel.ShowRegulaminAcceptanceAsync = ShowRegulaminAcceptanceAsync;
        viewModel.License.ShowRegulaminAcceptanceAsync = ShowRegulaminAcceptanceAsync;
    }

    private Task<bool> ConfirmAutoUpdateAsync(string fromVersion, string toVersion)
        => Task.FromResult(UpdateAvailableDialog.Show(fromVersion, toVersion));

    /// <summary>
    /// A new transient acceptance view model is resolved and initialized for each call. Only an
    /// explicit true result from ShowDialog counts as accepted; false or null return false.
    /// </summary>
    private async Task<bool> ShowRegulaminAcceptanceAsync()
    {
        var acceptanceViewModel = _services.GetRequiredService<RegulaminAcceptanceViewModel>();
        await acceptanceViewModel.InitializeAsync();

        var window = new Views.RegulaminAcceptanceWindow(acceptanceViewModel)
        {
            Owner = this,
        };

        var accepted = window.ShowDialog() == true;
        WindowOwner.Activate(this);
        return accepted;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once, and this flag keeps view-model initialization to a
        // single run.
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        UpdateUserMenuCompactMode();
        await _viewModel.InitializeAsync();
    }

    private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateUserMenuCompactMode();
    }

    private void UpdateUserMenuCompactMode()
    {
        _viewModel.SetUserMenuCompactMode(ActualWidth < CompactTopbarWidth);
    }

    private void UserMenuButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.ContextMenu is null)
        {
            return;
        }

        var menu = button.ContextMenu;
        // A second click on the button closes an open menu instead of reopening it.
        if (menu.IsOpen)
        {
            menu.IsOpen = false;
            return;
        }

        _viewModel.RefreshUserSummary();
        // A context menu is not part of the window's visual tree, so its DataContext is set
        // explicitly.
        menu.DataContext = button.DataContext ?? _viewModel;
        menu.PlacementTarget = button;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        menu.HorizontalOffset = 0;
        menu.VerticalOffset = 4;

        // Handlers are attached once; without the flag each click would add another subscription.
        if (!_userMenuHandlersAttached)
        {
            menu.Opened += UserContextMenu_OnOpened;
            menu.Closed += UserContextMenu_OnClosed;
            _userMenuHandlersAttached = true;
        }

        menu.IsOpen = true;
    }

    private void UserContextMenu_OnOpened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu || menu.PlacementTarget is not FrameworkElement target)
        {
            return;
        }

        // The layout pass gives the menu a real ActualWidth. The offset then right-aligns the menu
        // under the button; a 120 px button and a 200 px menu give -80.
        menu.UpdateLayout();
        menu.HorizontalOffset = target.ActualWidth - menu.ActualWidth;

        // Focus moves to the first enabled, focusable, hit-testable item so the menu can be used
        // from the keyboard.
        var firstMenuItem = menu.Items.OfType<MenuItem>()
            .FirstOrDefault(item => item.Focusable && item.IsEnabled && item.IsHitTestVisible);
        firstMenuItem?.Focus();
    }

    private void UserContextMenu_OnClosed(object sender, RoutedEventArgs e)
    {
        // Focus returns to the button only if it was already within it or nothing has focus, so
        // focus the user moved elsewhere is left alone.
        if (UserMenuButton.IsKeyboardFocusWithin || Keyboard.FocusedElement is null)
        {
            UserMenuButton.Focus();
        }
    }

    /// <summary>
    /// Holds the first key of a two-key shortcut ("g") until the next key press.
    /// </summary>
    private string? _pendingChord;

    private async void MainWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // F1 is checked before the text-input guard, so help works even while typing;
        // unauthenticated users get no help but the key is still consumed.
        if (e.Key == Key.F1)
        {
            if (_viewModel.IsAuthenticated)
            {
                await _viewModel.OpenHelpAsync();
            }

            e.Handled = true;
            return;
        }

        // Inside text inputs the remaining shortcuts are skipped so typed characters like "g"
        // reach the control.
        if (IsTextInputFocused())
        {
            return;
        }

        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && e.Key == Key.OemQuestion)
        {
            if (_viewModel.IsAuthenticated)
            {
                await _viewModel.OpenHelpAsync("shortcuts.overview");
            }
            else
            {
                MessageBox.Show(
                    "Skróty:\n g d — Pulpit\n g f — Transakcje\n g u — Aktualizacje\n F1 — Pomoc kontekstowa\n Shift+? — skróty klawiszowe",
                    "Skróty klawiszowe",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            e.Handled = true;
            return;
        }

        // Any key after "g" clears the chord. Unmapped keys are left unhandled and pass through
        // normally, e.g. "g" then "x" does nothing special.
        if (_pendingChord == "g")
        {
            _pendingChord = null;
            var destination = e.Key switch
            {
                Key.D => "dashboard",
                Key.F => "finance.transactions",
                Key.U => "updates",
                Key.H => "help",
                _ => null
            };

            if (destination is not null)
            {
                await _viewModel.NavigateCommand.ExecuteAsync(destination);
                e.Handled = true;
            }

            return;
        }

        // A bare G starts a chord and is consumed; with any modifier held it is ignored.
        if (e.Key == Key.G && Keyboard.Modifiers == ModifierKeys.None)
        {
            _pendingChord = "g";
            e.Handled = true;
        }
    }

    private static bool IsTextInputFocused()
    {
        var focused = Keyboard.FocusedElement;
        // Only these three control types count as text input for the shortcut guard.
        return focused is TextBox or PasswordBox or ComboBox;
    }
}
