/*
 * Defines two rate record types with no behaviour. NbpFxRate carries Units and a ShowInDictionary
 * flag. NbpFxDaily adds a RateDate beside its EffectiveDate but has no Units field.
 */
namespace NorlaVia.Domain.Entities;

public sealed class NbpFxRate
{
    public required string Code { get; set; }
    public required string CurrencyName { get; set; }
    public int Units { get; set; }
    /// <summary>
    /// Mid is stored as given; nothing in this type divides it by Units.
    /// </summary>
    public decimal Mid { get; set; }
    public required string TableType { get; set; }
    public required string TableNo { get; set; }
    public DateOnly EffectiveDate { get; set; }
    public DateTime FetchedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public bool ShowInDictionary { get; set; }
}

public sealed class NbpFxDaily
{
    public required string Code { get; set; }
    public DateOnly RateDate { get; set; }
    public decimal Mid { get; set; }
    public required string TableType { get; set; }
    public required string TableNo { get; set; }
    public DateOnly EffectiveDate { get; set; }
    public DateTime FetchedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
