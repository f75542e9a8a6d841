namespace NorlaVia.Desktop.ViewModels;

/// <summary>Filtr wierszy podglądu importu wyciągu.</summary>
public enum BankImportPreviewFilter
{
    /// <summary>
    /// All shows every row; New and Duplicates each narrow the preview to one group.
    /// </summary>
    All,
    New,
    Duplicates
}
