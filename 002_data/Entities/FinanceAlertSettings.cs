/*
 * Holds alert thresholds for one user and organization account. Each threshold is a nullable
 * decimal, so null leaves that threshold unset.
 */
namespace NorlaVia.Domain.Entities;

public sealed class FinanceAlertSettings
{
    public long Id { get; set; }
    public int UserId { get; set; }
    public long OrganizationAccountId { get; set; }
    public decimal? MinBalance { get; set; }
    public decimal? LargeTxThreshold { get; set; }
    public decimal? MinRunwayMonths { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
