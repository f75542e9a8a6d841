/*
 * Defines a loan and three related row types: dated interest rates, holiday periods and category
 * role codes. LoanInterestRate and LoanHoliday carry a long LoanId, the same type as Loan.Id.
 * LoanCategoryRole has no Id and only pairs a CategoryId with a RoleCode.
 */
namespace NorlaVia.Domain.Entities;

public sealed class Loan
{
    public long Id { get; set; }
    public long OrganizationAccountId { get; set; }
    public int UserId { get; set; }

    public required string ContractNumber { get; set; }
    public required string LoanType { get; set; }
    public required string ProductName { get; set; }
    public required string BankName { get; set; }

    public decimal AmountGranted { get; set; }
    public int TermMonths { get; set; }
    public required string InstallmentType { get; set; }

    public DateOnly? FirstDueDate { get; set; }
    public DateOnly? MaturityDate { get; set; }
    public DateOnly? ContractSignedDate { get; set; }

    /// <summary>
    /// A plain int that stays zero when not set.
    /// </summary>
    public int PaymentHolidayMonths { get; set; }
    public bool IsActive { get; set; }
    public string? Note { get; set; }

    /// <summary>
    /// Commission and the four category ids are nullable, so each stays null when no value is
    /// assigned.
    /// </summary>
    public decimal? Commission { get; set; }
    public int? CategoryInstallmentPrincipalId { get; set; }
    public int? CategoryInstallmentInterestId { get; set; }
    public int? CategoryPrepayPrincipalId { get; set; }
    public int? CategoryPrepayInterestId { get; set; }

    public int? RepaymentAccountId { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class LoanInterestRate
{
    public long Id { get; set; }
    public long LoanId { get; set; }
    /// <summary>
    /// Only a start date is stored; the row has no end date field.
    /// </summary>
    public DateOnly ValidFrom { get; set; }
    public decimal Rate { get; set; }
    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; }
}

public sealed class LoanHoliday
{
    public long Id { get; set; }
    public long LoanId { get; set; }
    /// <summary>
    /// Both dates are non-nullable, and nothing here keeps DateTo on or after DateFrom.
    /// </summary>
    public DateOnly DateFrom { get; set; }
    public DateOnly DateTo { get; set; }
    public required string Kind { get; set; }
    public required string Scope { get; set; }
    /// <summary>
    /// Kind, Scope, InterestTreatment and TermEffect are required strings whose allowed values are
    /// not checked here.
    /// </summary>
    public required string InterestTreatment { get; set; }
    public required string TermEffect { get; set; }
    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; }
}

public sealed class LoanCategoryRole
{
    public int CategoryId { get; set; }
    public required string RoleCode { get; set; }
}
