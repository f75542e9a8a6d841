namespace NorlaVia.Desktop.Ui;

/// <summary>Ton okna komunikatu aktualizacji (ikona i kolor).</summary>
public enum UpdateNoticeTone
{
    /// <summary>
    /// Info is the zero value, so it is the default.
    /// </summary>
    Info,
    Success,
    Warning
}
