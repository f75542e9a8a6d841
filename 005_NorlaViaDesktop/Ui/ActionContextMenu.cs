/*
 * Toggles a button's ContextMenu. A click while the menu is open closes it; otherwise the method
 * sets the tag, data context, placement below the button and a fade, plus an offset that
 * right-aligns the menu using an estimated width. When Opened fires, the offset is recomputed from
 * the measured width and clamped 8 units inside the window, then keyboard focus moves to the first
 * usable item. The Opened handler is attached once per menu, tracked by a private attached flag.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace NorlaVia.Desktop.Ui;

/// <summary>
/// Opens a button's context menu below it with its right edge aligned to the button.
/// </summary>
public static class ActionContextMenu
{
    public static void OpenFromButton(Button button, object? menuDataContext, object? tag = null, double fallbackWidth = DefaultMenuWidth)
    {
        ArgumentNullException.ThrowIfNull(button);

        // Buttons without a menu are ignored.
        if (button.ContextMenu is null)
        {
            return;
        }

        var menu = button.ContextMenu;
        if (menu.IsOpen)
        {
            menu.IsOpen = false;
            return;
        }

        // Both the tag and the data context fall back to the button's own DataContext.
        menu.Tag = tag ?? button.DataContext;
        menu.DataContext = menuDataContext ?? button.DataContext;
        menu.PlacementTarget = button;
        menu.Placement = PlacementMode.Bottom;
        menu.VerticalOffset = 4;
        menu.SetValue(Popup.PopupAnimationProperty, PopupAnimation.Fade);

        var menuWidth = ResolveWidth(menu, fallbackWidth);
        // A negative offset shifts the menu left so the right edges meet; for example, a 40-wide
        // button with a 290-wide menu gives -250.
        menu.HorizontalOffset = button.ActualWidth - menuWidth;
        EnsureHandlers(menu);
        menu.IsOpen = true;
    }

    /// <summary>
    /// The flag is stored on each menu so repeated opens do not subscribe OnOpened more than once.
    /// </summary>
    private static readonly DependencyProperty HandlersAttachedProperty =
        DependencyProperty.RegisterAttached(
            "HandlersAttached",
            typeof(bool),
            typeof(ActionContextMenu),
            new PropertyMetadata(false));

    private static void EnsureHandlers(ContextMenu menu)
    {
        if (menu.GetValue(HandlersAttachedProperty) is true)
        {
            return;
        }

        menu.Opened += OnOpened;
        menu.SetValue(HandlersAttachedProperty, true);
    }

    private static void OnOpened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu || menu.PlacementTarget is not FrameworkElement target)
        {
            return;
        }

        // Forcing layout here makes ActualWidth reflect the rendered items rather than the
        // pre-open estimate.
        menu.UpdateLayout();
        var menuWidth = menu.ActualWidth > 0 ? menu.ActualWidth : ResolveWidth(menu, DefaultMenuWidth);
        var preferredOffset = target.ActualWidth - menuWidth;
        menu.HorizontalOffset = ClampHorizontalOffset(target, menuWidth, preferredOffset);

        // Move keyboard focus to the first enabled action after the popup has a concrete layout.
        var firstFocusable = menu.Items
            .OfType<MenuItem>()
            .FirstOrDefault(item => item.Focusable && item.IsEnabled && item.IsHitTestVisible);
        firstFocusable?.Focus();
        Keyboard.Focus(firstFocusable);
    }

    private static double ClampHorizontalOffset(FrameworkElement target, double menuWidth, double preferredOffset)
    {
        try
        {
            var window = Window.GetWindow(target);
            if (window is null)
            {
                return preferredOffset;
            }

            // The button's origin is taken in window coordinates so the menu edges can be compared
            // with the window bounds.
            var targetTopLeft = target.TransformToAncestor(window).Transform(new Point(0, 0));
            const double edgePadding = 8;
            var left = targetTopLeft.X + preferredOffset;
            // For example, with the button at X=20 and an offset of -250, left is -230, so the
            // offset becomes -12. The right check runs afterward, so it wins when the menu is
            // wider than the window.
            if (left < edgePadding)
            {
                preferredOffset += edgePadding - left;
            }

            var right = targetTopLeft.X + preferredOffset + menuWidth;
            var windowRight = window.ActualWidth - edgePadding;
            if (right > windowRight)
            {
                preferredOffset -= right - windowRight;
            }
        }
        catch
        {
            // Keep the preferred offset if geometry is not available.
        }

        return preferredOffset;
    }

    private static double ResolveWidth(ContextMenu menu, double fallbackWidth)
    {
        // An unset WPF Width is NaN, so MinWidth or the fallback is used instead.
        if (!double.IsNaN(menu.Width) && menu.Width > 0)
        {
            return menu.Width;
        }
        if (menu.MinWidth > 0)
        {
            return menu.MinWidth;
        }

        // A non-positive fallback is replaced by the 290 default.
        return fallbackWidth > 0 ? fallbackWidth : DefaultMenuWidth;
    }

    private const double DefaultMenuWidth = 290;
}
