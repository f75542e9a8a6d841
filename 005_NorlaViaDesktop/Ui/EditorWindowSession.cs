/*
 * Keeps at most one non-modal editor window open for each session object. Show either reuses the
 * open window, updating its title and close callback, or builds an EditorHostWindow around a
 * freshly created body. When a help context id is given, it pushes a help context for the window's
 * lifetime. OnClosed undoes that state in order: it detaches from the window, disposes the help
 * scope, runs the callback once and then reactivates the former owner.
 */
using System.Windows;
using NorlaVia.Desktop.Views;
using NorlaVia.Application.Help;
using Microsoft.Extensions.DependencyInjection;

namespace NorlaVia.Desktop.Ui;

public sealed class EditorWindowSession
{
    private EditorHostWindow? _window;
    private Action? _onClosed;
    private IDisposable? _helpScope;

    public bool IsOpen => _window is not null;

    public void Show(
        object dataContext,
        Func<FrameworkElement> contentFactory,
        string title,
        Action? onClosed = null,
        double width = 480d,
        double height = 700d,
        bool contentManagesLayout = false,
        bool sizeToContentHeight = false,
        string? helpContextId = null)
    {
        // This is assigned even when the window is already open, so the callback from the latest
        // Show call is the one that runs on close.
        _onClosed = onClosed;
        if (_window is not null)
        {
            _window.Title = title;
            _window.Activate();
            return;
        }

        // This is only reached for a new window, so a reused window keeps its existing help
        // context.
        PushHelpContext(helpContextId);

        var owner = WindowOwner.ResolveMain() ?? WindowOwner.Resolve();
        var body = contentFactory();
        body.DataContext = dataContext;
        // MinWidth never exceeds the requested width: width 380 gives MinWidth 380, and width 480
        // gives 420.
        _window = new EditorHostWindow
        {
            Owner = owner,
            DataContext = dataContext,
            Title = title,
            Width = width,
            MinWidth = Math.Min(width, 420d),
            MinHeight = 280d
        };
        // With sizeToContentHeight, the height argument only sets a ceiling, and that ceiling is
        // never below 720. Height 500 gives MaxHeight 720; height 900 gives 900.
        if (sizeToContentHeight)
        {
            _window.SizeToContent = SizeToContent.Height;
            _window.MaxHeight = Math.Max(height, 720d);
        }
        else
        {
            _window.Height = height;
        }
        _window.SetBody(body, contentManagesLayout);
        _window.Closed += OnClosed;
        _window.Show();
    }

    public void SetTitle(string title)
    {
        if (_window is not null)
        {
            _window.Title = title;
        }
    }

    public void Close()
    {
        _window?.Close();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        Window? owner = null;
        if (_window is not null)
        {
            owner = _window.Owner;
            // The handler is detached and the field cleared before the callback runs. A callback
            // that calls Show again therefore opens a new window instead of reusing the closing
            // one.
            _window.Closed -= OnClosed;
            _window = null;
        }

        _helpScope?.Dispose();
        _helpScope = null;

        // The callback is taken and cleared before it is invoked, so it fires once per close.
        var closed = _onClosed;
        _onClosed = null;
        closed?.Invoke();
        WindowOwner.Activate(owner);
    }

    private void PushHelpContext(string? helpContextId)
    {
        // Any earlier scope is disposed first, so at most one help context is held at a time.
        _helpScope?.Dispose();
        _helpScope = null;

        if (string.IsNullOrWhiteSpace(helpContextId))
        {
            return;
        }

        var accessor = TryResolveHelpContextAccessor();
        if (accessor is not null)
        {
            _helpScope = accessor.Push(helpContextId);
        }
    }

    /// <summary>
    /// Returns null when the current application is not App or when the service lookup throws. In
    /// those cases the window simply opens with no help context.
    /// </summary>
    private static IHelpContextAccessor? TryResolveHelpContextAccessor()
    {
        if (System.Windows.Application.Current is not App app)
        {
            return null;
        }

        try
        {
            return app.Services.GetService<IHelpContextAccessor>();
        }
        catch
        {
            return null;
        }
    }
}
