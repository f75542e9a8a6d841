namespace NorlaVia.Desktop.Ui;

/// <summary>Wybór użytkownika w oknie wyniku importu.</summary>
public enum ImportResultDialogAction
{
    /// <summary>
    /// Close is the zero value, so it is the default.
    /// </summary>
    Close,
    ViewTransactions
}
