/*
 * Searches a WPF visual tree depth-first and returns the first element of the requested type whose
 * AutomationId equals the given text exactly, or null.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Automation;

namespace NorlaVia.Desktop.Ui;

internal static class UpdateDialogVisualTree
{
    public static T? FindByAutomationId<T>(DependencyObject root, string automationId)
        where T : DependencyObject
    {
        var childCount = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < childCount; index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            // Each child is tested before its descendants, and the root itself is never tested.
            // Elements not yet in the visual tree, such as parts of a template that has not been
            // applied, cannot be found.
            if (child is T candidate &&
                string.Equals(AutomationProperties.GetAutomationId(candidate), automationId, StringComparison.Ordinal))
            {
                return candidate;
            }

            var nested = FindByAutomationId<T>(child, automationId);
            if (nested is not null)
            {
                return nested;
            }
        }

        return null;
    }
}
