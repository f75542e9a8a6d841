namespace NorlaVia.Application.Finance;

/// <summary>
/// Pojedyncza pozycja kursu średniego NBP.
/// </summary>
public sealed record NbpFxRateItem(
    string Code,
    string CurrencyName,
    int Units,
    decimal Mid,
    string TableType,
    string TableNo,
    string EffectiveDate,
    string FetchedAt,
    bool ShowInDictionary);
