/*
 * Defines three record types for a portfolio's trades, dividends and cash movements. Each carries
 * its own Currency, a non-nullable FxRate and an OrganizationAccountId, and none has behaviour.
 */
namespace NorlaVia.Domain.Entities;

public sealed class InvestTransaction
{
    public long Id { get; set; }
    public int PortfolioId { get; set; }
    public int InstrumentId { get; set; }
    public required string Side { get; set; }
    public DateOnly TradeDate { get; set; }
    public DateOnly? SettlementDate { get; set; }
    /// <summary>
    /// Qty is a whole long, so fractional quantities cannot be stored; Price and Fee are decimals.
    /// </summary>
    public long Qty { get; set; }
    public decimal Price { get; set; }
    public decimal Fee { get; set; }
    public required string Currency { get; set; }
    /// <summary>
    /// Non-nullable, so a value the caller never sets stays at decimal zero.
    /// </summary>
    public decimal FxRate { get; set; }
    public string? Note { get; set; }
    public long OrganizationAccountId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class InvestDividend
{
    public long Id { get; set; }
    public int PortfolioId { get; set; }
    public int InstrumentId { get; set; }
    public DateOnly? ExDate { get; set; }
    public DateOnly? RecordDate { get; set; }
    public DateOnly PayDate { get; set; }
    public long? Qty { get; set; }
    /// <summary>
    /// Gross, Tax and Net are stored separately; nothing here computes Net from Gross and Tax, so
    /// callers must keep the three consistent.
    /// </summary>
    public decimal Gross { get; set; }
    public decimal Tax { get; set; }
    public decimal Net { get; set; }
    public required string Currency { get; set; }
    public decimal FxRate { get; set; }
    public string? Note { get; set; }
    public long OrganizationAccountId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class InvestCashMovement
{
    public long Id { get; set; }
    public int PortfolioId { get; set; }
    public DateOnly MovementDate { get; set; }
    public required string MovementType { get; set; }
    public decimal Amount { get; set; }
    public required string Currency { get; set; }
    public decimal FxRate { get; set; }
    public string? Note { get; set; }
    public long OrganizationAccountId { get; set; }
    /// <summary>
    /// This type has CreatedAt but no UpdatedAt, unlike the other two types in this file.
    /// </summary>
    public DateTime CreatedAt { get; set; }
}
