/*
 * Builds the display model for the bank-import result dialog, either as a success with zero errors
 * or as a failure, and shows it modally. Both factory methods pass the skipped rows through
 * MapSkippedItems, which turns each row into three ready-to-display strings formatted for Polish.
 * Show opens the window over the resolved owner and blocks until it closes. It then reactivates
 * the owner and returns the action the window recorded.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using NorlaVia.Application.Finance;
using NorlaVia.Desktop.Views;

namespace NorlaVia.Desktop.Ui;

public static class ImportResultDialog
{
    public static ImportResultDialogModel CreateSuccessModel(
        int imported,
        int skipped,
        int overwritten = 0,
        IReadOnlyList<BankImportSkippedItem>? skippedItems = null)
    {
        return new ImportResultDialogModel
        {
            HeadlineText = "Import zakończony",
            MessageText = "Wybrane transakcje zostały poprawnie zapisane.",
            ImportedCount = imported,
            SkippedCount = skipped,
            OverwrittenCount = overwritten,
            ErrorCount = 0,
            SkippedItems = MapSkippedItems(skippedItems)
        };
    }

    public static ImportResultDialogModel CreateFailureModel(
        string userMessage,
        int errorCount = 1,
        string? errorDetails = null,
        int imported = 0,
        int skipped = 0,
        int overwritten = 0,
        IReadOnlyList<BankImportSkippedItem>? skippedItems = null)
    {
        // A blank message falls back to a default text. ErrorCount is raised to at least 1, so a
        // failure never reports zero errors: 0 or -3 both become 1. Blank details become null
        // rather than an empty string.
        return new ImportResultDialogModel
        {
            HeadlineText = "Import niekompletny",
            MessageText = string.IsNullOrWhiteSpace(userMessage)
                ? "Nie udało się dokończyć importu. Sprawdź dane i spróbuj ponownie."
                : userMessage.Trim(),
            ImportedCount = imported,
            SkippedCount = skipped,
            OverwrittenCount = overwritten,
            ErrorCount = Math.Max(1, errorCount),
            ErrorDetails = string.IsNullOrWhiteSpace(errorDetails) ? null : errorDetails.Trim(),
            SkippedItems = MapSkippedItems(skippedItems)
        };
    }

    private static List<ImportSkippedTransactionItem> MapSkippedItems(IReadOnlyList<BankImportSkippedItem>? skippedItems)
    {
        // A null or empty list yields a new empty list, so the model never holds null skipped
        // items.
        if (skippedItems is null || skippedItems.Count == 0)
        {
            return [];
        }

        var culture = CultureInfo.GetCultureInfo("pl-PL");
        return skippedItems
            .Select(item =>
            {
                var dateText = item.TransactionDate.ToString("dd.MM.yyyy", culture);
                // Polish N2 formatting groups thousands and uses a decimal comma, so 1234.5 with
                // PLN reads as "1 234,50 PLN".
                var amountText = item.Amount.ToString("N2", culture) + " " + item.Currency;
                // Payee and description are trimmed, blanks are dropped and case-insensitive
                // duplicates are merged. Payee "Shop" with description "shop " gives just "Shop".
                // If both are blank the joined text is empty and DetailsText becomes "Brak opisu".
                var details = string.Join(" · ",
                    new[] { item.Payee, item.Description }
                        .Where(value => !string.IsNullOrWhiteSpace(value))
                        .Select(value => value.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase));

                return new ImportSkippedTransactionItem
                {
                    DateAmountText = $"Wiersz {item.RowNo} · {dateText} · {amountText}",
                    DetailsText = string.IsNullOrWhiteSpace(details) ? "Brak opisu" : details,
                    ReasonText = item.Reason
                };
            })
            .ToList();
    }

    public static ImportResultDialogAction Show(ImportResultDialogModel model)
    {
        ArgumentNullException.ThrowIfNull(model);

        var owner = WindowOwner.Resolve();
        var window = new ImportResultDialogWindow
        {
            Owner = owner,
            Model = model
        };

        window.ShowDialog();
        // Runs only after the modal loop ends, so focus goes back to the owner.
        WindowOwner.Activate(owner);

        return window.ChosenAction;
    }
}
