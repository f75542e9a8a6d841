namespace NorlaVia.Desktop.ViewModels;

/// <summary>
/// Wiersz danych dla karty Kalk (Platy Kalki) – 5 kolumn tekstowych.
/// </summary>
public sealed record CalcRowVm(string Col1, string Col2, string Col3, string Col4, string Col5);
