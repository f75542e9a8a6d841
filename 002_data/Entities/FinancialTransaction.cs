/*
 * Holds one money movement as plain settable properties with no logic. Type and Currency are
 * required. Apart from Id, OrganizationAccountId and UserId, every id here is nullable, so a row
 * can carry any subset of links.
 */
namespace NorlaVia.Domain.Entities;

public sealed class FinancialTransaction
{
    public long Id { get; set; }
    public long? FinancialAccountId { get; set; }
    public long? DestinationFinancialAccountId { get; set; }
    public DateOnly TransactionDate { get; set; }
    public required string Type { get; set; }
    public long OrganizationAccountId { get; set; }
    public int? DestinationPortfolioId { get; set; }

    public int? CategoryId { get; set; }
    public long? ProjectId { get; set; }
    public long? ProjectItemId { get; set; }
    public int? LoanId { get; set; }
    public decimal Amount { get; set; }
    public required string Currency { get; set; }
    /// <summary>
    /// FxRate, DestinationAmount and DestinationCurrency are each nullable and independent; nothing
    /// in this type derives one from another.
    /// </summary>
    public decimal? FxRate { get; set; }
    public decimal? DestinationAmount { get; set; }
    public string? DestinationCurrency { get; set; }
    public string? Payee { get; set; }
    public string? Description { get; set; }
    public string? Tags { get; set; }
    public int UserId { get; set; }
    public long? AssetId { get; set; }
    public long? InsuranceId { get; set; }
    public string? GoalScope { get; set; }
    public int? GoalId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
