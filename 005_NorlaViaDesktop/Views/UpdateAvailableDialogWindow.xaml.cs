/*
 * Code-behind for a dialog that offers an update, which the user accepts or declines through
 * buttons, the shell's close button or Escape. Controls are looked up by automation id once the
 * window has loaded. A shared decision flag makes the first choice win, so a later click or close
 * cannot change InstallAccepted. The caller reads InstallAccepted and DialogResult after the
 * dialog ends.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorlaVia.Desktop.Ui;

namespace NorlaVia.Desktop.Views;

public partial class UpdateAvailableDialogWindow : Window
{
    /// <summary>
    /// The first call to AcceptInstall or Decline sets this, and both return early afterwards, so
    /// only one decision is ever recorded.
    /// </summary>
    private bool _decisionMade;
    /// <summary>
    /// These four fields are filled in OnLoaded and stay null if the lookup finds nothing, which is
    /// why each use checks them.
    /// </summary>
    private Button? _installButton;
    private Button? _laterButton;
    private TextBlock? _installIcon;
    private TextBlock? _installLabel;

    public UpdateAvailableDialogWindow()
    {
        InitializeComponent();
    }

    public UpdateAvailableDialogModel? Model
    {
        // Model is only a cast of DataContext, so it stays null until the caller assigns it.
        get => (UpdateAvailableDialogModel?)DataContext;
        set => DataContext = value;
    }

    public bool InstallAccepted { get; private set; }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _installButton = UpdateDialogVisualTree.FindByAutomationId<Button>(this, "InstallButton");
        _laterButton = UpdateDialogVisualTree.FindByAutomationId<Button>(this, "LaterButton");
        _installIcon = UpdateDialogVisualTree.FindByAutomationId<TextBlock>(this, "InstallIcon");
        _installLabel = UpdateDialogVisualTree.FindByAutomationId<TextBlock>(this, "InstallLabel");
        _installButton?.Focus();
    }

    private void OnShellCloseRequested(object sender, RoutedEventArgs e)
    {
        Decline();
    }

    private void OnLaterClicked(object sender, RoutedEventArgs e)
    {
        Decline();
    }

    private void OnInstallClicked(object sender, RoutedEventArgs e)
    {
        AcceptInstall();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Decline();
            e.Handled = true;
        }
    }

    private void AcceptInstall()
    {
        if (_decisionMade)
        {
            return;
        }

        _decisionMade = true;
        InstallAccepted = true;

        // The buttons are disabled and the label switches to the preparing text. The automation
        // name is updated to match, so assistive tools read the same state as the screen.
        if (_installButton is not null)
        {
            _installButton.IsEnabled = false;
            System.Windows.Automation.AutomationProperties.SetName(_installButton, Model!.PreparingButtonText);
        }

        if (_laterButton is not null)
        {
            _laterButton.IsEnabled = false;
        }

        if (_installIcon is not null)
        {
            _installIcon.Visibility = Visibility.Collapsed;
        }

        if (_installLabel is not null)
        {
            _installLabel.Text = Model!.PreparingButtonText;
        }

        DialogResult = true;
        Close();
    }

    private void Decline()
    {
        if (_decisionMade)
        {
            return;
        }

        _decisionMade = true;
        // Decline records false explicitly, keeping InstallAccepted consistent with DialogResult.
        InstallAccepted = false;
        DialogResult = false;
        Close();
    }
}
