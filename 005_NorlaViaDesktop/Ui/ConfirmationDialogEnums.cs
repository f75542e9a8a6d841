namespace NorlaVia.Desktop.Ui;

/// <summary>Ton plakietki w podsumowaniu okna potwierdzenia.</summary>
public enum ConfirmationBadgeTone
{
    /// <summary>
    /// Success is the tone used when no summary is supplied.
    /// </summary>
    Success,
    Info
}

/// <summary>Układ bloku podsumowania w oknie potwierdzenia.</summary>
public enum ConfirmationSummaryLayout
{
    /// <summary>
    /// InlineAmount is the layout used when no summary is supplied.
    /// </summary>
    InlineAmount,
    StackedDetail
}
