namespace NorlaVia.Application.Rentals;

/// <summary>
/// Podgląd wklejonych odczytów liczników: w każdym wierszu „etykieta wartość” (oddzielone tabulatorem, spacją,
/// przecinkiem, średnikiem albo „|”), etykieta = nazwa rodzaju kosztu licznikowego (METER) z umowy.
/// <see cref="DecimalSeparator"/> — znak dziesiętny wartości („,”, „.”, albo „Auto”, gdy żadna nie ma części ułamkowej);
/// <see cref="GroupSeparator"/> — separator tysięcy „.” lub „,”; <see cref="SpaceGroupSeparator"/> — separator tysięcy spacją (null, gdy brak);
/// <see cref="Decimals"/> — najwięcej miejsc po przecinku (null, gdy brak).
/// </summary>
public sealed record CsvPasteParsePreview(
    string DecimalSeparator,
    string? GroupSeparator,
    string? SpaceGroupSeparator,
    int? Decimals,
    IReadOnlyList<CsvPasteReading> Readings,
    IReadOnlyList<CsvPasteIssue> Errors);

/// <summary>Rozpoznany odczyt: wiersz wklejki, licznik umowy i wartość.</summary>
public sealed record CsvPasteReading(int Line, string Label, long ContractId, long CostTypeId, decimal Value);

/// <summary>Uwaga do wiersza wklejki; <see cref="Severity"/> = „ERROR”.</summary>
public sealed record CsvPasteIssue(int Line, string Severity, string Message);

/// <summary>Wynik wklejenia: wiersze nierozpoznane (bez powtórzeń) i błędy („Linia N: …”, po jednym w wierszu).</summary>
public sealed record PasteParseResult(string UnrecognizedLines, string Errors);
