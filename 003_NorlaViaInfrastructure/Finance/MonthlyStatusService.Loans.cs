using NorlaVia.Application.Finance;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Finance;

public sealed partial class MonthlyStatusService
{
    /// <summary>
    /// Kapitał kredytów do spłaty na dzień każdego miesiąca: kwota udzielona minus kapitał spłacony do tego dnia
    /// (raty i nadpłaty kapitału). Kredyt zawarty później niż dzień miesiąca jeszcze się nie liczy.
    /// </summary>
    private static async Task<(Dictionary<string, decimal> Totals, Dictionary<string, IReadOnlyList<MonthlyStatusLineItem>> Items)> LoadLoansByMonthAsync(
        BranotoDbContext context,
        List<DateOnly> asOfDates,
        List<(int Year, int Month)> allMonths,
        DateOnly today,
        CancellationToken cancellationToken)
    {
        // Every month key, including the baseline month, is seeded with zero and an empty list, so
        // callers can index any month even when no loan qualifies.
        var totals = allMonths.ToDictionary(m => YearMonthKey(m.Year, m.Month), _ => decimal.Zero, StringComparer.Ordinal);
        var items = allMonths.ToDictionary(
            m => YearMonthKey(m.Year, m.Month),
            _ => (IReadOnlyList<MonthlyStatusLineItem>)Array.Empty<MonthlyStatusLineItem>(),
            StringComparer.Ordinal);

        var loans = await context.Loans.AsNoTracking()
            .OrderBy(loan => loan.Id)
            .Select(loan => new LoanSnapshot(
                loan.Id, loan.ProductName, loan.LoanType, loan.BankName, loan.AmountGranted,
                loan.IsActive, loan.ContractSignedDate, loan.FirstDueDate))
            .ToListAsync(cancellationToken);
        // With no loans, the zero-seeded maps are returned without loading any repayments.
        if (loans.Count == 0)
        {
            return (totals, items);
        }

        var payments = await LoanAmortizationEngine.PrincipalRepayments(context)
            .Select(txn => new { LoanId = (long)txn.LoanId!.Value, txn.TransactionDate, txn.Amount })
            .ToListAsync(cancellationToken);

        for (var i = 0; i < allMonths.Count; i++)
        {
            var key = YearMonthKey(allMonths[i].Year, allMonths[i].Month);
            var asOf = asOfDates[i];
            var lineItems = new List<MonthlyStatusLineItem>();
            foreach (var loan in loans)
            {
                // The start is the signing date, falling back to the first due date. A loan with
                // neither date counts in every month.
                if ((loan.ContractSignedDate ?? loan.FirstDueDate) is { } start && start > asOf)
                {
                    continue;
                }

                // Sums repayments up to and including the as-of day. The full list is rescanned
                // for each loan in each month.
                var paid = payments.Where(payment => payment.LoanId == loan.Id && payment.TransactionDate <= asOf).Sum(payment => payment.Amount);
                // Clamped at zero so an overpayment never shows negative debt, e.g. granted 10000,
                // repaid 10250.50 gives 0.
                var outstanding = Round2(Math.Max(decimal.Zero, loan.AmountGranted - paid));
                // Fully repaid loans drop out only when inactive. An active loan with nothing
                // outstanding still appears with 0.
                if (outstanding == decimal.Zero && !loan.IsActive)
                {
                    continue;
                }

                lineItems.Add(new MonthlyStatusLineItem((int)loan.Id, loan.ProductName, "LOAN", loan.LoanType, outstanding));
            }

            totals[key] = Round2(lineItems.Sum(item => item.Value));
            items[key] = lineItems
                .OrderByDescending(item => item.Value)
                .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        return (totals, items);
    }
}
