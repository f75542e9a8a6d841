using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorlaVia.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace NorlaVia.Desktop.Views;

/// <summary>
/// Interaction logic for EditorHostWindow
/// </summary>
public partial class EditorHostWindow : Window
{
    public EditorHostWindow()
    {
        InitializeComponent();
        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>
    /// Places hosted editor content into the frame and selects the
    /// matching layout wrapper. Scrollable form editors need a visible
    /// ScrollViewer; full-bleed maps toolbar + canvas must not share it.
    /// </summary>
    public void SetBody(FrameworkElement content, bool contentManagesLayout = false)
    {
        // Only one host holds content at a time. The other host is emptied so a WPF element is
        // never the content of two hosts when the mode switches.
        if (contentManagesLayout)
        {
            ScrollHost.Visibility = Visibility.Collapsed;
            BodyHost.Content = null;
            FullBleedHost.Visibility = Visibility.Visible;
            FullBleedHost.Content = content;
            return;
        }

        FullBleedHost.Visibility = Visibility.Collapsed;
        FullBleedHost.Content = null;
        ScrollHost.Visibility = Visibility.Visible;
        BodyHost.Content = content;
    }

    private async void OnPreviewKeyDown(
        object sender,
        System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.F1)
            return;

        // F1 is marked handled before the checks, so it stops here even when help cannot be
        // opened.
        e.Handled = true;
        if (System.Windows.Application.Current is not App app)
            return;

        // GetService returns null for an unregistered view model; F1 then does nothing.
        var viewModel = app.Services.GetService<MainWindowViewModel>();
        if (viewModel != null)
            await viewModel.OpenHelpAsync();
    }
}
