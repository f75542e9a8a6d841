/*
 * Holds investment portfolios with a cached metrics row, and the bond side: events, import batches
 * with their per-row results, and an interest cache. All money fields are decimal, and portfolios
 * are keyed by int while bond records use long Ids.
 */
namespace NorlaVia.Domain.Entities;

public sealed class InvestPortfolio
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public long OrganizationAccountId { get; set; }
    public required string Name { get; set; }
    public required string AccountType { get; set; }
    public required string BaseCurrency { get; set; }
    public string? BrokerName { get; set; }
    public string? Note { get; set; }
    public decimal? InitialValueAmount { get; set; }
    public DateOnly? InitialValueDate { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class PortfolioMetricsCurrent
{
    /// <summary>
    /// Has no Id; PortfolioId, typed int like InvestPortfolio.Id, is its only key, and every figure
    /// is a non-nullable decimal that defaults to 0 until computed, with ComputedAt stamping that
    /// computation.
    /// </summary>
    public int PortfolioId { get; set; }
    /// <summary>
    /// AccountType is nullable here even though it is required on InvestPortfolio.
    /// </summary>
    public string? AccountType { get; set; }
    public decimal PositionsValue { get; set; }
    public decimal PositionsCostBasis { get; set; }
    public decimal UnrealizedPl { get; set; }
    public decimal RealizedPl { get; set; }
    public decimal DividendsYtdNet { get; set; }
    public decimal Dividends12mNet { get; set; }
    public decimal DividendsTotalNet { get; set; }
    public decimal CashBalance { get; set; }
    public decimal InitialValueAmount { get; set; }
    public decimal NavValue { get; set; }
    public decimal TotalPl { get; set; }
    public DateOnly? LastPriceDate { get; set; }
    public DateTime ComputedAt { get; set; }
}

// === Bonds ===

public sealed class BondEvent
{
    public long Id { get; set; }
    public long OrganizationAccountId { get; set; }
    public long? ImportBatchId { get; set; }
    public int PortfolioId { get; set; }
    public int InstrumentId { get; set; }
    public DateOnly EventDate { get; set; }
    public required string NormalizedType { get; set; }
    public required string RawType { get; set; }
    public required string Status { get; set; }
    /// <summary>
    /// Qty is a nullable long, so an event can carry only an Amount; FxRate is non-nullable and
    /// defaults to 0 when not assigned.
    /// </summary>
    public long? Qty { get; set; }
    public decimal Amount { get; set; }
    public required string Currency { get; set; }
    public decimal FxRate { get; set; }
    /// <summary>
    /// SourceRowHash is required on every event, while the matching field on BondImportRow is
    /// optional; ImportBatchId is nullable, so events can exist outside any batch.
    /// </summary>
    public required string SourceRowHash { get; set; }
    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class BondImportBatch
{
    public long Id { get; set; }
    public long OrganizationAccountId { get; set; }
    public int PortfolioId { get; set; }
    public string? SourceFilename { get; set; }
    public string? SourceHash { get; set; }
    public DateTime ImportedAt { get; set; }
    /// <summary>
    /// The four row counters are independent ints; nothing here keeps them summing to RowsTotal.
    /// </summary>
    public int RowsTotal { get; set; }
    public int RowsInserted { get; set; }
    public int RowsSkipped { get; set; }
    public int RowsCancelled { get; set; }
    public required string Status { get; set; }
    public string? ErrorMessage { get; set; }
}

public sealed class BondImportRow
{
    public long Id { get; set; }
    public long BatchId { get; set; }
    public int RowNo { get; set; }
    public required string Status { get; set; }
    public string? Reason { get; set; }
    public string? Details { get; set; }
    public string? SourceRowHash { get; set; }
    public string? RawJson { get; set; }
    public DateTime CreatedAt { get; set; }
}

public sealed class BondInterestCache
{
    public long Id { get; set; }
    public long OrganizationAccountId { get; set; }
    public int PortfolioId { get; set; }
    public required string BondCode { get; set; }
    public DateOnly PurchaseDate { get; set; }
    public DateOnly AsOfDate { get; set; }
    public decimal? CurrentRate { get; set; }
    /// <summary>
    /// Rate and accrued interest per unit are nullable, and each row is scoped by portfolio, bond
    /// code, purchase date and AsOfDate.
    /// </summary>
    public decimal? AccruedInterestPer1 { get; set; }
    public DateOnly? MaturityDate { get; set; }
    public string? Source { get; set; }
}
