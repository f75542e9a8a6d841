/*
 * Holds immutable data for a dialog that reports how an import went: counts, optional error
 * details and skipped rows, with default Polish title and message texts. The Has* flags and *Label
 * strings are computed on each read from the init-only properties. Numbers are formatted with the
 * pl-PL culture.
 */
using System.Globalization;
using System.Windows;

namespace NorlaVia.Desktop.Ui;

public sealed class ImportSkippedTransactionItem
{
    public string DateAmountText { get; init; } = string.Empty;
    public string DetailsText { get; init; } = string.Empty;
    public string ReasonText { get; init; } = string.Empty;
}

public sealed class ImportResultDialogModel
{
    private static readonly CultureInfo Polish = CultureInfo.GetCultureInfo("pl-PL");

    public string TitleText { get; init; } = "Import transakcji";
    public string HeadlineText { get; init; } = "Import zakończony";
    public string MessageText { get; init; } = "Wybrane transakcje zostały poprawnie zapisane.";

    public int ImportedCount { get; init; }
    public int SkippedCount { get; init; }
    public int OverwrittenCount { get; init; }
    public int ErrorCount { get; init; }
    public string? ErrorDetails { get; init; }

    /// <summary>
    /// A zero or negative error count counts as success, so IsSuccess and HasErrors are always
    /// opposites.
    /// </summary>
    public bool IsSuccess => ErrorCount <= 0;
    public bool HasOverwritten => OverwrittenCount > 0;
    public bool HasErrors => ErrorCount > 0;
    public bool HasErrorDetails => !string.IsNullOrWhiteSpace(ErrorDetails);

    /// <summary>
    /// Defaults to an empty array, so HasSkippedItems and SkippedHelpText work without a null
    /// check.
    /// </summary>
    public IReadOnlyList<ImportSkippedTransactionItem> SkippedItems { get; init; } = Array.Empty<ImportSkippedTransactionItem>();
    public bool HasSkippedItems => SkippedItems.Count > 0;

    public string ImportedLabel => ImportedCount.ToString(Polish);
    public string SkippedLabel => SkippedCount.ToString(Polish);
    public string OverwrittenLabel => OverwrittenCount.ToString(Polish);
    public string ErrorCountLabel => ErrorCount.ToString(Polish);

    public string SkippedHelpText => HasSkippedItems
        ? "Najedź lub ustaw fokus, aby zobaczyć pominięte transakcje."
        : "Brak pominiętych transakcji.";
}
