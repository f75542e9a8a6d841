/*
 * Immutable records that hold loan form input: the loan's own fields, a rate that applies from a
 * given date, and a payment holiday period.
 */
namespace NorlaVia.Application.Finance;

public sealed record LoanDraft(
    long? Id,
    string ContractNumber,
    string LoanType,
    string ProductName,
    string BankName,
    decimal AmountGranted,
    int TermMonths,
    string InstallmentType,
    DateOnly? FirstDueDate,
    DateOnly? MaturityDate,
    DateOnly? ContractSignedDate,
    int PaymentHolidayMonths,
    bool IsActive,
    string Note,
    decimal? Commission,
    int? RepaymentAccountId,
    int? CategoryInstallmentPrincipalId,
    int? CategoryInstallmentInterestId,
    int? CategoryPrepayPrincipalId,
    int? CategoryPrepayInterestId);

/// <summary>
/// One rate entry; the code does not check that ValidFrom values are unique or ordered.
/// </summary>
public sealed record LoanRateDraft(DateOnly ValidFrom, decimal Rate, string Note);

/// <summary>
/// Callers that give only the dates and note get the default Kind, Scope, InterestTreatment and
/// TermEffect values.
/// </summary>
public sealed record LoanHolidayDraft(
    DateOnly DateFrom,
    DateOnly DateTo,
    string Note,
    string Kind = "GOV_2022",
    string Scope = "FULL",
    string InterestTreatment = "NONE",
    string TermEffect = "EXTEND");
