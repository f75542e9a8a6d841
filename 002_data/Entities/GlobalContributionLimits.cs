/*
 * Holds contribution limits for one TaxYear and declares no Id. Each limit is a nullable decimal,
 * and null leaves that limit unset.
 */
namespace NorlaVia.Domain.Entities;

public sealed class GlobalContributionLimit
{
    public int TaxYear { get; set; }
    public decimal? IkeLimit { get; set; }
    public decimal? IkzeLimit { get; set; }
    public decimal? IkzeJdgLimit { get; set; }
    public decimal? OipeLimit { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
