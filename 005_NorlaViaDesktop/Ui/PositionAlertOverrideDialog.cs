/*
 * Opens the position alert override window modally and reports the user's choice through out
 * parameters.
 */
using System.Windows;
using NorlaVia.Desktop.Views;

namespace NorlaVia.Desktop.Ui;

public static class PositionAlertOverrideDialog
{
    public static PositionAlertOverrideDialogWindow.DialogResultKind? Show(
        string symbol,
        string? instrumentName,
        decimal defaultDropPct,
        bool enabled,
        decimal? dropPct,
        out decimal? savedDropPct,
        out bool savedEnabled)
    {
        // The outputs start as no drop percentage and the incoming enabled flag. They are
        // overwritten only when the window closes with a true result and the Save kind. Any other
        // close returns null.
        savedDropPct = null;
        savedEnabled = enabled;

        var owner = WindowOwner.Resolve();
        var window = new PositionAlertOverrideDialogWindow
        {
            Owner = owner
        };

        window.Initialize(symbol, instrumentName, defaultDropPct, enabled, dropPct);
        var dialogResult = window.ShowDialog();
        WindowOwner.Activate(owner);

        if (dialogResult != true)
        {
            return null;
        }

        if (window.ResultKind == PositionAlertOverrideDialogWindow.DialogResultKind.Save)
        {
            savedEnabled = window.AlertEnabled;
            savedDropPct = window.DropPct;
        }

        return window.ResultKind;
    }
}
