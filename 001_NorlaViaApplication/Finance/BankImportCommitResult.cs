namespace NorlaVia.Application.Finance;

/// <summary>Wynik importu bankowego — liczba zapisanych/pominiętych/nadpisanych wierszy.</summary>
public sealed record BankImportCommitResult(int Imported, int Skipped, int Overwritten = 0)
{
    /// <summary>Odrzucone wiersze z powodem (do modala "X pozycji odrzucono").</summary>
    public IReadOnlyList<BankImportSkippedItem> SkippedItems { get; init; } = Array.Empty<BankImportSkippedItem>();
}
