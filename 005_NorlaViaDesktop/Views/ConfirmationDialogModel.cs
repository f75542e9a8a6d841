using NorlaVia.Desktop.Ui;
using System.Collections.Generic;

namespace NorlaVia.Desktop.Views;

/// <summary>
/// Definition for the shared confirmation surface.
/// </summary>
public sealed class ConfirmationDialogModel
{
    public string TitleText { get; set; } = "Potwierdzenie";
    public string HeadlineText { get; set; } = string.Empty;
    public string MessageText { get; set; } = string.Empty;
    public string WarningText { get; set; } = string.Empty;
    public string ContextLabel { get; set; } = "Portfel: ";
    public string ContextText { get; set; } = string.Empty;
    public string ConfirmButtonText { get; set; } = "Potwierdź";
    public string CancelButtonText { get; set; } = "Anuluj";
    public bool CanConfirm { get; set; } = true;
    public bool UseCautionWarning { get; set; }

    /// <summary>
    /// True when the destructive variant of the confirm button
    /// is appropriate — i.e. the user is about to remove or
    /// irreversibly modify data. Drives the button palette.
    /// </summary>
    public bool IsDestructive { get; set; } = true;

    /// <summary>
    /// Small uppercase overline that names what the value
    /// represents (e.g. <c>"Do usunięcia"</c>).
    /// </summary>
    public string SummaryPrimaryLabel { get; set; } = string.Empty;

    /// <summary>
    /// The headline value rendered inside the summary block —
    /// typically a category name, transaction label or report
    /// period. Empty hides the summary block entirely.
    /// </summary>
    public string SummaryPrimaryValue { get; set; } = string.Empty;

    /// <summary>
    /// Optional second line in the summary, e.g. the currency-
    /// formatted amount of a transaction being deleted. Hidden
    /// when empty.
    /// </summary>
    public string SummaryAmountText { get; set; } = string.Empty;

    /// <summary>
    /// Optional longer support line for confirmations that need
    /// a concise explanation without adding another field.
    /// </summary>
    public string SummaryDetailText { get; set; } = string.Empty;

    /// <summary>
    /// Optional caption rendered inside the amount chip on
    /// a wider caution summary card.
    /// </summary>
    public string SummaryAmountLabel { get; set; } = string.Empty;

    /// <summary>
    /// Optional badge text rendered on the summary card.
    /// </summary>
    public string SummaryBadgeText { get; set; } = string.Empty;

    /// <summary>
    /// Tone for the summary badge.
    /// </summary>
    public ConfirmationBadgeTone SummaryBadgeTone { get; set; }

    /// <summary>
    /// Controls whether the inline amount follows a debit or
    /// credit accent.
    /// </summary>
    public bool SummaryAmountIsDanger { get; set; } = true;

    /// <summary>
    /// Layout variant for the summary block.
    /// </summary>
    public ConfirmationSummaryLayout SummaryLayout { get; set; }

    /// <summary>
    /// Extra metric rows for wider caution summary cards.
    /// </summary>
    public IReadOnlyList<ConfirmationDialogMetric> SummaryMetrics { get; set; } = [];

    /// <summary>
    /// Only SummaryPrimaryValue decides whether the summary block exists. If it is null, empty or
    /// whitespace, every other Summary* field is ignored, even when filled in.
    /// </summary>
    public bool HasSummary => !string.IsNullOrWhiteSpace(SummaryPrimaryValue);

    /// <summary>
    /// This flag and IsStackedSummary both require HasSummary, so at most one is true. A
    /// SummaryLayout that is neither value leaves both false.
    /// </summary>
    public bool IsInlineSummary => HasSummary &&
        SummaryLayout == ConfirmationSummaryLayout.InlineAmount;

    public bool IsStackedSummary => HasSummary &&
        SummaryLayout == ConfirmationSummaryLayout.StackedDetail;

    /// <summary>
    /// Whether the inline amount chip should use the shared
    /// neutral-strong text extension.
    /// </summary>
    public bool SummaryAmountIsNeutral => !SummaryAmountIsDanger;

    /// <summary>
    /// Relies on SummaryMetrics being non-null. The default is an empty list, but the setter
    /// accepts null, and then Count would throw.
    /// </summary>
    public bool HasSummaryMetrics => SummaryMetrics.Count > 0;

    /// <summary>
    /// Metrics win over the single amount. When any metric is present, SummaryAmountText is not
    /// shown as its own row.
    /// </summary>
    public bool ShowSingleAmountRow => !HasSummaryMetrics &&
        !string.IsNullOrWhiteSpace(SummaryAmountText);

    /// <summary>
    /// The divider appears only when something sits below it: metric rows or the single amount row.
    /// </summary>
    public bool ShowSummaryDivider => HasSummaryMetrics || ShowSingleAmountRow;

    /// <summary>
    /// A badge is shown only for the Success and Info tones. Any other tone hides it even when
    /// SummaryBadgeText is set.
    /// </summary>
    public bool ShowSuccessBadge => !string.IsNullOrWhiteSpace(SummaryBadgeText) &&
        SummaryBadgeTone == ConfirmationBadgeTone.Success;

    public bool ShowInfoBadge => !string.IsNullOrWhiteSpace(SummaryBadgeText) &&
        SummaryBadgeTone == ConfirmationBadgeTone.Info;

    /// <summary>
    /// When WarningText is non-blank, exactly one of the danger or caution warnings shows, chosen
    /// by UseCautionWarning. A blank text shows neither.
    /// </summary>
    public bool ShowDangerWarning => !string.IsNullOrWhiteSpace(WarningText) &&
        !UseCautionWarning;

    public bool ShowCautionWarning => !string.IsNullOrWhiteSpace(WarningText) &&
        UseCautionWarning;
}
