/*
 * Immutable data for a confirmation dialog summary: a primary label and value, amount text, and
 * optional detail, badge and metric rows. By default the amount uses danger styling, the badge
 * uses the success tone and the layout is inline.
 */
using System.Collections.Generic;

namespace NorlaVia.Desktop.Ui;

public sealed record ConfirmationDialogMetric(string Label, string Value);

public sealed record ConfirmationDialogSummary(
    string PrimaryLabel,
    string PrimaryValue,
    string AmountText,
    string? DetailText = null,
    string? AmountLabel = null,
    string? BadgeText = null,
    bool AmountIsDanger = true,
    ConfirmationBadgeTone BadgeTone = ConfirmationBadgeTone.Success,
    IReadOnlyList<ConfirmationDialogMetric>? Metrics = null,
    ConfirmationSummaryLayout Layout = ConfirmationSummaryLayout.InlineAmount);
