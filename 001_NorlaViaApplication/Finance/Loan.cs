namespace NorlaVia.Application.Finance;

/// <summary>
/// Loan types.
/// </summary>
public static class LoanTypes
{
    /// <summary>Pożyczka / kredyt gotówkowy.</summary>
    public const string Cash = "Pożyczka/kredyt gotówkowa";

    /// <summary>Kredyt hipoteczny.</summary>
    public const string Mortgage = "Kredyt hipoteczny";

    /// <summary>Kredyt studencki.</summary>
    public const string Student = "Kredyt studencki";

    /// <summary>Allowed values.</summary>
    public static readonly IReadOnlyList<string> All = [Cash, Mortgage, Student];
}

/// <summary>
/// Loan installment schedule types.
/// </summary>
public static class LoanInstallmentTypes
{
    /// <summary>Equal installments (annuity).</summary>
    public const string Equal = "EQUAL";

    /// <summary>Decreasing installments (declining balance).</summary>
    public const string Decreasing = "DECREASING";

    /// <summary>Allowed values.</summary>
    public static readonly IReadOnlyList<string> All = [Equal, Decreasing];
}

/// <summary>
/// Loan list item.
/// </summary>
/// <param name="Id">Loan id.</param>
/// <param name="ContractNumber">Contract number.</param>
/// <param name="ProductName">Product name.</param>
/// <param name="BankName">Bank name.</param>
/// <param name="LoanType">Loan type (see <see cref="LoanTypes" />).</param>
/// <param name="AmountGranted">Granted amount.</param>
/// <param name="PrincipalPaid">Principal paid.</param>
/// <param name="InterestPaid">Interest paid.</param>
/// <param name="Outstanding">Outstanding principal.</param>
/// <param name="CurrentRate">Current interest rate.</param>
/// <param name="TermMonths">Term in months.</param>
/// <param name="IsActive">Still being paid.</param>
/// <param name="MaturityDate">Final maturity date.</param>
public sealed record LoanListItem(
    long Id,
    string ContractNumber,
    string ProductName,
    string BankName,
    string LoanType,
    decimal AmountGranted,
    decimal PrincipalPaid,
    decimal InterestPaid,
    decimal Outstanding,
    decimal? CurrentRate,
    int TermMonths,
    bool IsActive,
    DateOnly? MaturityDate);

/// <summary>
/// Loan interest-rate history entry.
/// </summary>
/// <param name="Id">Entry id.</param>
/// <param name="ValidFrom">Valid-from date.</param>
/// <param name="Rate">Interest percentage.</param>
/// <param name="Note">Note.</param>
public sealed record LoanRateItem(long Id, DateOnly ValidFrom, decimal Rate, string Note);
