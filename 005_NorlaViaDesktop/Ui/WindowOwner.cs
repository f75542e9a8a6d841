/*
 * Picks the window a modal dialog should belong to and, after the dialog, brings a window back to
 * the foreground. Resolve prefers the application's active window and falls back to the main
 * window. Activate falls back from the given window to a visible main window. It always queues the
 * activation on that window's dispatcher at Input priority instead of running it immediately.
 */
using System.Windows;

namespace NorlaVia.Desktop.Ui;

internal static class WindowOwner
{
    public static Window? Resolve()
    {
        if (System.Windows.Application.Current is null)
        {
            return null;
        }

        // The main-window fallback can itself be null, so callers must accept a dialog with no
        // owner.
        return System.Windows.Application.Current.Windows
                   .OfType<Window>()
                   .FirstOrDefault(static window => window.IsActive)
               ?? System.Windows.Application.Current.MainWindow;
    }

    public static Window? ResolveMain()
        => System.Windows.Application.Current?.MainWindow;

    public static void Activate(Window? window)
    {
        var target = ResolveActivationTarget(window);
        if (target is null)
        {
            return;
        }

        var dispatcher = target.Dispatcher;
        // Both branches queue the same call, so activation never runs synchronously inside the
        // caller, even on the UI thread.
        if (dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Input,
                new Action(() => ActivateCore(target)));
            return;
        }

        dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            new Action(() => ActivateCore(target)));
    }

    private static Window? ResolveActivationTarget(Window? preferred)
    {
        // A hidden preferred window is skipped in favour of the main window. If neither is
        // visible, nothing is activated.
        if (preferred is not null and { IsVisible: true })
        {
            return preferred;
        }

        var main = System.Windows.Application.Current?.MainWindow;
        if (main is null or not { IsVisible: true })
        {
            return null;
        }

        return main;
    }

    private static void ActivateCore(Window window)
    {
        try
        {
            // Visibility is checked again because the window may have been hidden between queuing
            // and execution.
            if (!window.IsVisible)
            {
                return;
            }

            // A minimized window is restored first so that activating it actually shows it.
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            window.Activate();
            window.Focus();
        }
        catch
        {
            // Best-effort: aktywacja modala nie może przerwać instalacji ani logowania fallback.
        }
    }
}
