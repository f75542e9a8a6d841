/*
 * Holds account membership, financial accounts and the category tree: AccountUser ties an int
 * UserId to a long OrganizationAccountId with a role and status, while FinancialAccount and
 * FinancialCategory carry both ids.
 */
namespace NorlaVia.Domain.Entities;

public sealed class AccountUser
{
    public long Id { get; set; }
    public long OrganizationAccountId { get; set; }
    public int UserId { get; set; }
    public required string OrganizationRole { get; set; }
    public required string Status { get; set; }
    public DateTime CreatedAt { get; set; }
}

public sealed class FinancialAccount
{
    public int Id { get; set; }
    public required string Name { get; set; }
    public required string Type { get; set; }
    public required string Currency { get; set; }
    public string? BankAccountNumber { get; set; }
    public string? BankUrl { get; set; }
    public bool LoginSecuritySms { get; set; }
    public bool LoginSecurityApp { get; set; }
    /// <summary>
    /// OpeningBalance is a non-nullable decimal defaulting to 0, while CreditLimit is nullable;
    /// IsDefault and the other flags default to false.
    /// </summary>
    public decimal OpeningBalance { get; set; }
    public decimal? CreditLimit { get; set; }
    public bool IsActive { get; set; }
    public bool IncludeInCashflow { get; set; }
    public bool IsDefault { get; set; }
    public string? Note { get; set; }
    public int UserId { get; set; }
    public long OrganizationAccountId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class FinancialCategory
{
    public int Id { get; set; }
    /// <summary>
    /// ParentId is typed int? like Id, so categories form a tree where a null ParentId leaves a
    /// category at the top level.
    /// </summary>
    public int? ParentId { get; set; }
    public int? DefaultFinancialAccountId { get; set; }
    public required string Kind { get; set; }
    public required string Name { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
    public bool IsFixedMonthlyCost { get; set; }
    public int UserId { get; set; }
    public long OrganizationAccountId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
