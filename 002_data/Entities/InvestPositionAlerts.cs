namespace NorlaVia.Domain.Entities;

public sealed class InvestPositionAlertSettings
{
    public long Id { get; set; }
    public int UserId { get; set; }
    public long OrganizationAccountId { get; set; }
    public bool Enabled { get; set; }
    /// <summary>
    /// Non-nullable, so it holds 0 when never assigned.
    /// </summary>
    public decimal DefaultDropPct { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// The override is scoped to one portfolio and one instrument.
/// </summary>
public sealed class InvestPositionAlertOverride
{
    public long Id { get; set; }
    public int UserId { get; set; }
    public long OrganizationAccountId { get; set; }
    public int PortfolioId { get; set; }
    public int InstrumentId { get; set; }
    public bool Enabled { get; set; }
    /// <summary>
    /// A null DropPct carries no percentage of its own. DefaultDropPct in the settings type is
    /// never null.
    /// </summary>
    public decimal? DropPct { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
