/*
 * Builds and shows a modal confirmation window and returns true only when the user confirmed.
 * Delete and Danger are shortcuts that fill in default button texts and pass everything to Show.
 * Show copies each argument onto the window's Model, trimmed and with a fallback for blank values,
 * and then calls ShowDialog. The window's owner comes from WindowOwner.Resolve and is reactivated
 * once the dialog closes.
 */
using System.Linq;
using System.Windows;
using NorlaVia.Desktop.Views;

namespace NorlaVia.Desktop.Ui;

public static class ConfirmDialog
{
    public static bool Delete(
        string message,
        string caption = "Potwierdzenie",
        string? heading = null,
        string? confirmText = null,
        string? cancelText = null,
        string? contextText = null,
        string? warningText = null,
        ConfirmationDialogSummary? summary = null,
        string contextLabel = "Portfel: ",
        bool canConfirm = true,
        string? closeText = null,
        bool useCautionWarning = false)
    {
        // Any argument other than message, caption and contextLabel switches to the full form. For
        // example, passing only warningText makes richDialog true. contextLabel alone does not
        // count, and on the plain path a custom contextLabel is replaced by the default.
        var richDialog = heading is not null
                       || confirmText is not null
                       || cancelText is not null
                       || contextText is not null
                       || warningText is not null
                       || summary is not null
                       || !canConfirm
                       || closeText is not null
                       || useCautionWarning;

        // In the full form, a heading becomes the headline and message moves to the body text.
        // Without a heading, message is the headline and the body is empty.
        return richDialog
            ? Show(
                caption,
                heading ?? message,
                heading is not null ? message : null,
                string.IsNullOrWhiteSpace(confirmText) ? "Usuń" : confirmText,
                string.IsNullOrWhiteSpace(cancelText) ? "Anuluj" : cancelText,
                warningText,
                contextText,
                contextLabel,
                summary,
                destructive: true,
                canConfirm: canConfirm,
                closeText: closeText,
                useCautionWarning: useCautionWarning)
            : Show(caption, message, null, "Usuń", "Anuluj", null, null, contextLabel: "Portfel: ");
    }

    /// <summary>
    /// Uses the same plain layout as Delete's simple path, with only the confirm button text
    /// changed. destructive stays at Show's default of true.
    /// </summary>
    public static bool Danger(string message, string caption = "Potwierdzenie")
        => Show(caption, message, null, "Kontynuuj", "Anuluj", null, null, contextLabel: "Portfel: ");

    public static bool Show(
        string title,
        string headline,
        string? message = null,
        string confirmText = "Potwierdź",
        string cancelText = "Anuluj",
        string? warningText = null,
        string? contextText = null,
        string contextLabel = "Portfel: ",
        ConfirmationDialogSummary? summary = null,
        bool destructive = true,
        bool canConfirm = true,
        string? closeText = null,
        bool useCautionWarning = false)
    {
        var owner = WindowOwner.Resolve();
        var dialog = new ConfirmationDialogWindow
        {
            Owner = owner
        };

        dialog.Model.TitleText = string.IsNullOrWhiteSpace(title) ? "Potwierdzenie" : title.Trim();
        dialog.Model.HeadlineText = headline?.Trim() ?? string.Empty;
        dialog.Model.MessageText = message?.Trim() ?? string.Empty;
        dialog.Model.WarningText = warningText?.Trim() ?? string.Empty;
        dialog.Model.ContextLabel = string.IsNullOrWhiteSpace(contextLabel) ? "Portfel: " : contextLabel;
        dialog.Model.ContextText = contextText?.Trim() ?? string.Empty;
        dialog.Model.ConfirmButtonText = string.IsNullOrWhiteSpace(confirmText) ? "Potwierdź" : confirmText.Trim();
        dialog.Model.CanConfirm = canConfirm;
        // When confirming is disabled the dialog only informs. Its single remaining button gets
        // closeText or a default, and cancelText is ignored.
        dialog.Model.CancelButtonText = !canConfirm
            ? string.IsNullOrWhiteSpace(closeText) ? "Zamknij" : closeText.Trim()
            : string.IsNullOrWhiteSpace(cancelText) ? "Anuluj" : cancelText.Trim();
        // A dialog that cannot confirm is never styled as destructive and always uses the caution
        // warning style.
        dialog.Model.IsDestructive = destructive && canConfirm;
        dialog.Model.UseCautionWarning = useCautionWarning || !canConfirm;
        dialog.Model.SummaryPrimaryLabel = summary?.PrimaryLabel?.Trim() ?? string.Empty;
        dialog.Model.SummaryPrimaryValue = summary?.PrimaryValue?.Trim() ?? string.Empty;
        dialog.Model.SummaryAmountText = summary?.AmountText?.Trim() ?? string.Empty;
        dialog.Model.SummaryDetailText = summary?.DetailText?.Trim() ?? string.Empty;
        dialog.Model.SummaryAmountLabel = summary?.AmountLabel?.Trim() ?? string.Empty;
        dialog.Model.SummaryBadgeText = summary?.BadgeText?.Trim() ?? string.Empty;
        // Without a summary, the amount danger flag defaults to true and the badge tone to
        // Success.
        dialog.Model.SummaryAmountIsDanger = summary?.AmountIsDanger ?? true;
        dialog.Model.SummaryBadgeTone = summary?.BadgeTone ?? ConfirmationBadgeTone.Success;
        // ToList makes a new list, so later changes to the caller's collection do not reach the
        // model. A null or empty collection gives an empty list.
        dialog.Model.SummaryMetrics = summary?.Metrics is { Count: > 0 }
            ? summary.Metrics.ToList()
            : new List<ConfirmationDialogMetric>();
        dialog.Model.SummaryLayout = summary?.Layout ?? ConfirmationSummaryLayout.InlineAmount;

        var dialogResult = dialog.ShowDialog();
        WindowOwner.Activate(owner);
        // A true dialogResult is not enough on its own: Confirmed must also be set. When
        // canConfirm is false the method always returns false.
        return canConfirm && dialogResult == true && dialog.Confirmed;
    }
}
