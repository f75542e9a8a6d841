/*
 * Shared chrome for update dialogs, made of a draggable title bar plus title, body and footer
 * slots exposed as dependency properties that XAML can bind or fill. Its close button raises
 * CloseRequested instead of closing anything, so each hosting window decides what closing means.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NorlaVia.Desktop.Views;

public partial class UpdateDialogShell : UserControl
{
    /// <summary>
    /// The empty-string default keeps TitleText non-null when nothing is set.
    /// </summary>
    public static readonly DependencyProperty TitleTextProperty =
        DependencyProperty.Register(
            nameof(TitleText),
            typeof(string),
            typeof(UpdateDialogShell),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Body and Footer are typed object so they accept any content or element; with no default they
    /// are null until set.
    /// </summary>
    public static readonly DependencyProperty BodyProperty =
        DependencyProperty.Register(
            nameof(Body),
            typeof(object),
            typeof(UpdateDialogShell));

    public static readonly DependencyProperty FooterProperty =
        DependencyProperty.Register(
            nameof(Footer),
            typeof(object),
            typeof(UpdateDialogShell));

    public UpdateDialogShell()
    {
        InitializeComponent();
    }

    public string TitleText
    {
        get => (string)GetValue(TitleTextProperty);
        set => SetValue(TitleTextProperty, value);
    }

    public object? Body
    {
        get => GetValue(BodyProperty);
        set => SetValue(BodyProperty, value);
    }

    public object? Footer
    {
        get => GetValue(FooterProperty);
        set => SetValue(FooterProperty, value);
    }

    /// <summary>
    /// Hosts give this different meanings: the update dialog treats it as declining, and the notice
    /// dialog as accepting.
    /// </summary>
    public event RoutedEventHandler? CloseRequested;

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, e);
    }

    private void OnTitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Window.GetWindow returns null when the control is not inside a window, and then there is
        // nothing to drag.
        if (e.ChangedButton != MouseButton.Left || Window.GetWindow(this) is not { } window)
        {
            return;
        }

        window.DragMove();
    }
}
