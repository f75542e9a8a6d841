using NorlaVia.Domain;

namespace NorlaVia.Application.Finance;

/// <summary>Pełny obraz kredytu wraz ze spłatą i harmonogramem.</summary>
public sealed record LoanDetail(
    long Id, string ContractNumber, string LoanType, string ProductName, string BankName,
    decimal AmountGranted, int TermMonths, string InstallmentType,
    DateOnly? FirstDueDate, DateOnly? MaturityDate, DateOnly? ContractSignedDate,
    int PaymentHolidayMonths, bool IsActive, string? Note, decimal? Commission,
    int? CategoryInstallmentPrincipalId, int? CategoryInstallmentInterestId,
    int? CategoryPrepayPrincipalId, int? CategoryPrepayInterestId, int? RepaymentAccountId,
    decimal PrincipalPaid, decimal InterestPaid, decimal Outstanding, decimal? CurrentRate,
    IReadOnlyList<LoanRateItem> Rates, IReadOnlyList<LoanHolidayItem> Holidays,
    IReadOnlyList<LoanPaymentItem> RecentPayments, LoanSimulation Simulation);
