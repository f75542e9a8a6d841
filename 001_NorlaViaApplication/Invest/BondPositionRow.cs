namespace NorlaVia.Application.Invest;

/// <summary>
/// Aktualny snapshot jednego papieru skarbowego w portfelu.
/// </summary>
public sealed record BondPositionRow(
    int InstrumentId,
    string BondCode,
    string? BondSeries,
    string Symbol,
    string Name,
    long Qty,
    decimal NominalValue,
    decimal? CurrentValue,
    decimal? UnrealizedPl,
    decimal? CurrentRate,              // roczna stopa procentowa
    DateOnly? MaturityDate,
    DateOnly? PurchaseDate);
