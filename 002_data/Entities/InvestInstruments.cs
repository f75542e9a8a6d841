/*
 * Defines two plain record types, an instrument and a dated price row. InvestPrice.InstrumentId is
 * an int, the same type as InvestInstrument.Id.
 */
namespace NorlaVia.Domain.Entities;

public sealed class InvestInstrument
{
    public int Id { get; set; }
    public required string Market { get; set; }
    public required string AssetClass { get; set; }
    public required string Symbol { get; set; }
    /// <summary>
    /// These five fields are nullable; only Market, AssetClass, Symbol and Currency must be set.
    /// </summary>
    public string? BondCode { get; set; }
    public string? BondSeries { get; set; }
    public string? Issuer { get; set; }
    public string? Isin { get; set; }
    public string? Name { get; set; }
    public required string Currency { get; set; }
    public string? StooqTicker { get; set; }
    public bool Active { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class InvestPrice
{
    public long Id { get; set; }
    public int InstrumentId { get; set; }
    public DateOnly PriceDate { get; set; }
    /// <summary>
    /// Open, high and low are nullable while ClosePrice is not, so a row can hold a closing price
    /// alone.
    /// </summary>
    public decimal? OpenPrice { get; set; }
    public decimal? HighPrice { get; set; }
    public decimal? LowPrice { get; set; }
    public decimal ClosePrice { get; set; }
    public long? Volume { get; set; }
    public required string Currency { get; set; }
    public required string Source { get; set; }
    public DateTime FetchedAt { get; set; }
}
