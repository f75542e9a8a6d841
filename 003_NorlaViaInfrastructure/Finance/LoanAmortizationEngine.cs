/*
 * Builds a month-by-month repayment schedule for one loan, starting from a given date.
 * SimulateAsync reads the loan, its holidays and its interest rates through a fresh context. It
 * then works out the remaining principal, the payment day and how many installments are left. Next
 * it walks due dates one month apart, splitting each installment into interest and principal and
 * applying holiday pauses and caller-supplied overpayments. The static helpers supply date
 * stepping, rate lookup and the interest and payment formulas. Rows hold rounded figures while the
 * running balance stays unrounded, and the totals are rounded once at the end.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Finance;

/// <summary>
/// Algorytm harmonogramu spłat kredytu (raty annuitetowe i malejące).
///
/// Liczy harmonogram od wskazanej daty do końca kredytu:
///   — co miesiąc nalicza odsetki od bieżącego salda (miesięcznie lub dziennie),
///   — wylicza rozłożenie raty (kapitał vs odsetki),
///   — uwzględnia podane nadpłaty, zmiany oprocentowania i wakacje kredytowe.
///
/// Nie mutuje bazy — odczyty są bez śledzenia zmian, każde wywołanie czyta
/// dane na nowo.
/// </summary>
public sealed partial class LoanAmortizationEngine
{
    /// <summary>
    /// Each SimulateAsync call creates its own context from this factory, so no context or tracked
    /// state is shared between calls.
    /// </summary>
    private readonly IDbContextFactory<BranotoDbContext> _dbContextFactory;

    public LoanAmortizationEngine(IDbContextFactory<BranotoDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    /// <summary>
    /// Symuluje spłatę pozostałego kapitału od <paramref name="asOf"/> (zwykle dzisiaj) do końca kredytu.
    /// </summary>
    public async Task<LoanSimulation> SimulateAsync(
        long loanId,
        DateOnly asOf,
        string interestMethod = "MONTHLY",
        IReadOnlyList<LoanOverpaymentInput>? overpayments = null,
        CancellationToken cancellationToken = default)
    {
        // The context is disposed when the method returns, which includes every early return of an
        // empty schedule.
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        var loan = await context.Loans
            .AsNoTracking()
            .FirstOrDefaultAsync(item => item.Id == loanId, cancellationToken);
        if (loan is null)
        {
            // An unknown loan id yields an empty schedule labelled EQUAL, not an exception.
            return EmptySchedule("EQUAL", interestMethod);
        }

        var installmentType = loan.InstallmentType.ToUpperInvariant();
        // Any installment type other than EQUAL or DECREASING, compared case-insensitively, is
        // simulated as EQUAL.
        if (installmentType is not "EQUAL" and not "DECREASING")
        {
            installmentType = "EQUAL";
        }

        var normalizedMethod = NormalizeInterestMethod(interestMethod);

        var principalPaid = await FetchPrincipalPaidAsync(context, loanId, asOf, cancellationToken);
        // Principal already paid up to asOf is subtracted, and the balance is floored at zero so
        // overpaid loans do not go negative.
        var remainingPrincipal = Math.Max(0m, loan.AmountGranted - principalPaid);

        var holidays = await context.LoanHolidays
            .AsNoTracking()
            .Where(item => item.LoanId == loanId)
            .OrderBy(item => item.DateFrom)
            .ToListAsync(cancellationToken);

        // Dzień raty — z daty pierwszej raty, a bez niej wywnioskowany z historii spłat.
        var paymentDay = loan.FirstDueDate is { } fd
            ? fd.Day
            : await InferPaymentDayAsync(context, loanId, asOf, cancellationToken);
        // This clamp only bounds the value; NextDueDate and AddMonthsKeepDay later cut it to the
        // length of each month.
        paymentDay = Math.Clamp(paymentDay, 1, 31);

        // Pierwsza rata jeszcze przed nami: harmonogram zaczyna się od niej, a nie od najbliższego dnia raty.
        var firstDue = loan.FirstDueDate is { } start && start > asOf ? start : NextDueDate(asOf, paymentDay);
        var nextDueDate = default(DateOnly?);
        int remainingInstallments;
        if (loan.MaturityDate is { } maturity)
        {
            nextDueDate = firstDue;
            // With a maturity date, the count covers every due date from firstDue through maturity
            // inclusive, e.g. first due 15 March and maturity 15 June give 4.
            remainingInstallments = CountRemainingInstallments(nextDueDate.Value, maturity, paymentDay);
        }
        else if (loan.FirstDueDate is { } first)
        {
            // Without a maturity date, installments whose date has passed are counted from the
            // first due date, skipping EXTEND holidays, and subtracted from TermMonths with a
            // floor of zero.
            var paidCount = CountInstallmentsPaidByDate(first, asOf, paymentDay, holidays);
            remainingInstallments = Math.Max(0, loan.TermMonths - paidCount);
        }
        else
        {
            // Without either date, each distinct calendar month with a principal-installment
            // expense counts as one paid installment.
            var paidCount = await InferMonthsPaidAsync(context, loanId, asOf, cancellationToken);
            remainingInstallments = Math.Max(0, loan.TermMonths - paidCount);
        }

        // If the counts say nothing is left but principal remains, the full original term is used
        // so the balance still gets a schedule.
        if (remainingInstallments == 0 && remainingPrincipal > 0.01m)
        {
            remainingInstallments = loan.TermMonths;
        }

        var rates = await context.LoanInterestRates
            .AsNoTracking()
            .Where(item => item.LoanId == loanId)
            .OrderBy(item => item.ValidFrom)
            .ToListAsync(cancellationToken);

        // This check comes after all the reads, so a paid-off loan still costs the database
        // queries before it returns an empty schedule.
        if (remainingPrincipal <= 0.01m)
        {
            return EmptySchedule(installmentType, normalizedMethod);
        }

        var overpaymentsByDue = BuildOverpaymentsByDue(overpayments, paymentDay);
        // nextDueDate is set only in the maturity branch, and to firstDue, so the loop always
        // starts at firstDue.
        var due = nextDueDate ?? firstDue;

        var rows = new List<LoanScheduleRow>();
        decimal totalInterest = 0m;
        decimal totalPrincipal = 0m;
        decimal totalOverpaid = 0m;
        var outstanding = remainingPrincipal;
        var previous = asOf;
        var isDecreasing = string.Equals(installmentType, "DECREASING", StringComparison.OrdinalIgnoreCase);
        var fullMonthsLeftInitial = Math.Max(1, remainingInstallments);
        // These starting values are recalculated on the first regular row. They matter only if
        // reduce-term mode begins before any regular row, for example after an overpayment on a
        // holiday row.
        var constantInstallment = isDecreasing
            ? 0m
            : AnnuityPayment(outstanding, fullMonthsLeftInitial, RateForDate(rates, due));
        var principalPart = DecreasingPrincipal(outstanding, fullMonthsLeftInitial);
        var reduceTermMode = false;

        // Bezpiecznik: symulacja obejmuje najwyżej 600 miesięcy (50 lat).
        var maxIter = Math.Min(remainingInstallments, 600);
        // The loop stops at the installment cap or as soon as the balance is at most one cent, so
        // reduce-term overpayments end the schedule early.
        for (var iteration = 1; iteration <= maxIter && outstanding > 0.01m; iteration++)
        {
            var dueRate = RateForDate(rates, due);
            // A date with no rate in force yet is treated as 0%, which makes interest zero and the
            // annuity a plain division.
            var rate = dueRate ?? 0m;
            var interest = CalculateInterest(outstanding, rate, previous, due, normalizedMethod);
            var holiday = HolidayForDate(holidays, due);
            if (holiday is not null && string.Equals(holiday.TermEffect, "EXTEND", StringComparison.OrdinalIgnoreCase))
            {
                // An EXTEND holiday adds one installment and raises the cap, so the skipped date
                // pushes the end of the loan back instead of squeezing the remaining payments.
                remainingInstallments++;
                maxIter = Math.Min(remainingInstallments, 600);
            }
            // Installments still to go, counting this one, e.g. 12 remaining at iteration 1 gives
            // 12 and at iteration 12 gives 1.
            var monthsLeft = Math.Max(1, remainingInstallments - iteration + 1);

            decimal installment;
            decimal principal;
            // A holiday row charges no interest and repays no principal, so the balance carries
            // over unchanged apart from any overpayment.
            if (holiday is not null)
            {
                // Wakacje kredytowe — w tym terminie rata nie jest pobierana.
                interest = 0m;
                principal = 0m;
                installment = 0m;
            }
            else if (isDecreasing)
            {
                if (!reduceTermMode)
                {
                    // Outside reduce-term mode, the principal part is the current balance split
                    // evenly over the months left, so each row stays on a straight-line schedule.
                    principalPart = DecreasingPrincipal(outstanding, monthsLeft);
                }

                principal = Math.Max(0m, Math.Min(outstanding, principalPart));
                installment = principal + interest;
            }
            else
            {
                if (!reduceTermMode)
                {
                    // Outside reduce-term mode, the annuity is recomputed every row from the
                    // current balance, months left and this row's rate, which follows rate
                    // changes.
                    constantInstallment = AnnuityPayment(outstanding, monthsLeft, rate);
                }
                installment = Math.Max(0m, constantInstallment);
                principal = Math.Max(0m, Math.Min(outstanding, installment - interest));
                if (installment < interest)
                {
                    // Rata nie pokrywa odsetek — rata równa się odsetkom, kapitał nie maleje.
                    principal = 0m;
                    installment = interest;
                }
            }

            // Znajdź nadpłatę na tę ratę.
            var overpayment = 0m;
            var overpaymentReducedPayment = false;
            if (overpaymentsByDue.TryGetValue(due, out var matchedOverpayments))
            {
                foreach (var item in matchedOverpayments)
                {
                    overpayment += item.Amount;
                    // Several overpayments on the same due date are summed, and a single
                    // REDUCE_PAYMENT among them makes the whole sum reduce the payment.
                    if (string.Equals(item.Mode, "REDUCE_PAYMENT", StringComparison.OrdinalIgnoreCase))
                    {
                        overpaymentReducedPayment = true;
                    }
                }
                // The overpayment is capped at what remains after this row's principal, e.g.
                // balance 500, principal 300 and overpayments of 1000 give 200.
                overpayment = Math.Min(overpayment, Math.Max(0m, outstanding - principal));
            }

            var closing = Math.Max(0m, outstanding - principal - overpayment);

            totalInterest += interest;
            totalPrincipal += principal;
            totalOverpaid += overpayment;
            // Row amounts are rounded for display, while the balance carried forward and the
            // totals keep full precision.
            rows.Add(new LoanScheduleRow(
                N: iteration,
                DueDate: due,
                Opening: Round2(outstanding),
                Interest: Round2(interest),
                Principal: Round2(principal),
                Installment: Round2(installment),
                Overpayment: Round2(overpayment),
                Closing: Round2(closing),
                Rate: rate));

            outstanding = closing;
            previous = due;
            // Passing paymentDay keeps the payment day after a short month instead of drifting to
            // the shorter day.
            due = AddMonthsKeepDay(due, 1, paymentDay);

            if (overpayment > 0.01m)
            {
                // REDUCE_TERM: rata zostaje bez zmian, okres się skraca.
                // REDUCE_PAYMENT: rata jest przeliczana od nowego salda.
                reduceTermMode = !overpaymentReducedPayment;
            }
        }

        DateOnly? lastDueDate = rows.Count > 0 ? rows[rows.Count - 1].DueDate : null;

        // The first value is the principal outstanding at asOf, not the total repaid, and the
        // count equals the number of rows produced.
        return new LoanSimulation(
            Round2(remainingPrincipal),
            rows.Count,
            Round2(totalInterest),
            Round2(totalPrincipal),
            Round2(totalOverpaid),
            lastDueDate,
            paymentDay,
            installmentType,
            rows,
            normalizedMethod);
    }

    /// <summary>Grupuje nadpłaty według terminu raty, w którym zostaną zaliczone.</summary>
    private static Dictionary<DateOnly, List<(decimal Amount, string Mode)>> BuildOverpaymentsByDue(
        IReadOnlyList<LoanOverpaymentInput>? overpayments, int paymentDay)
    {
        var result = new Dictionary<DateOnly, List<(decimal Amount, string Mode)>>();
        if (overpayments is null || overpayments.Count == 0)
        {
            return result;
        }

        foreach (var overpayment in overpayments)
        {
            // Zero and negative amounts are dropped so they neither create entries nor change the
            // mode.
            if (overpayment.Amount <= 0m)
            {
                continue;
            }

            var mode = NormalizeOverpaymentMode(overpayment.Mode);
            // Stepping back one day maps an overpayment made on a due date to that same due date.
            // With payment day 15, the 15th of March maps to 15 March and the 16th maps to 15
            // April.
            var dueDate = NextDueDate(overpayment.Date.AddDays(-1), paymentDay);
            if (!result.TryGetValue(dueDate, out var list))
            {
                list = new List<(decimal Amount, string Mode)>();
                result[dueDate] = list;
            }

            list.Add((overpayment.Amount, mode));
        }

        return result;
    }

    private static string NormalizeOverpaymentMode(string? mode)
    {
        var normalized = (mode ?? string.Empty).Trim().ToUpperInvariant();
        // A null, blank or unrecognised mode defaults to REDUCE_TERM.
        return normalized is "REDUCE_TERM" or "REDUCE_PAYMENT" ? normalized : "REDUCE_TERM";
    }

    private static string NormalizeInterestMethod(string? method)
    {
        var normalized = (method ?? string.Empty).Trim().ToUpperInvariant();
        // A null, blank or unrecognised method defaults to MONTHLY.
        return normalized is "MONTHLY" or "DAILY" ? normalized : "MONTHLY";
    }

    /// <summary>Odsetki za okres: DAILY — za liczbę dni (rok 365 dni), MONTHLY — 1/12 stopy rocznej.</summary>
    private static decimal CalculateInterest(decimal opening, decimal annualRate, DateOnly from, DateOnly to, string method)
    {
        // The rate is an annual percentage. A zero or negative balance or rate gives no interest.
        if (opening <= 0m || annualRate <= 0m)
        {
            return 0m;
        }

        if (string.Equals(method, "DAILY", StringComparison.OrdinalIgnoreCase))
        {
            // At least one day is charged. For example, 10000 at 6% over 31 days gives
            // 10000·0.06·31/365 ≈ 50.96, against 50.00 under MONTHLY.
            var days = Math.Max(1, to.DayNumber - from.DayNumber);
            return opening * (annualRate / 100m) * days / 365m;
        }

        return opening * (annualRate / 100m) / 12m;
    }

    private static LoanSimulation EmptySchedule(string installmentType, string interestMethod)
    {
        // An empty result has zero totals, no rows, no last due date and payment day 0.
        return new LoanSimulation(
            0m,
            0,
            0m,
            0m,
            0m,
            null,
            0,
            installmentType,
            Array.Empty<LoanScheduleRow>(),
            NormalizeInterestMethod(interestMethod));
    }

    /// <summary>Liczba różnych miesięcy, w których zapłacono ratę kapitałową (<c>INST_PRINCIPAL</c>) do daty <paramref name="asOf"/>.</summary>
    private static async Task<int> InferMonthsPaidAsync(
        BranotoDbContext context, long loanId, DateOnly asOf, CancellationToken cancellationToken)
    {
        // Only expenses for this loan whose category has the INST_PRINCIPAL role count. Distinct
        // year and month pairs make several payments in one month count once.
        return await (
                from txn in context.FinancialTransactions.AsNoTracking()
                join role in context.LoanCategoryRoles.AsNoTracking() on txn.CategoryId equals role.CategoryId
                where txn.LoanId == loanId
                      && txn.Type == "EXPENSE"
                      && txn.TransactionDate <= asOf
                      && role.RoleCode == "INST_PRINCIPAL"
                select new { txn.TransactionDate.Year, txn.TransactionDate.Month })
            .Distinct()
            .CountAsync(cancellationToken);
    }

    /// <summary>
    /// Liczy terminy rat przypadające do <paramref name="asOf"/>. Terminy objęte wakacjami
    /// kredytowymi z <see cref="LoanHoliday.TermEffect"/> = "EXTEND" nie są liczone.
    /// </summary>
    private static int CountInstallmentsPaidByDate(
        DateOnly firstDue, DateOnly asOf, int paymentDay, IReadOnlyList<LoanHoliday> holidays)
    {
        if (firstDue > asOf)
        {
            return 0;
        }

        var paidCount = 0;
        var due = firstDue;

        // The 2000-step bound caps the walk over due dates.
        for (var i = 0; i < 2000; i++)
        {
            if (due > asOf)
            {
                break;
            }

            var active = HolidayForDate(holidays, due);
            // A date counts as paid unless it falls in a holiday whose effect is EXTEND; holidays
            // with any other effect still count.
            if (active is null || !string.Equals(active.TermEffect, "EXTEND", StringComparison.OrdinalIgnoreCase))
            {
                paidCount++;
            }

            due = AddMonthsKeepDay(due, 1, paymentDay);
        }

        return paidCount;
    }

    private static LoanHoliday? HolidayForDate(IReadOnlyList<LoanHoliday> holidays, DateOnly date)
    {
        // Holiday ranges are inclusive at both ends. Because the list is ordered by DateFrom, the
        // earliest-starting holiday wins when ranges overlap.
        return holidays.FirstOrDefault(item => date >= item.DateFrom && date <= item.DateTo);
    }

    /// <summary>Liczy ile rat zostało od najbliższego terminu do daty ostatniej raty.</summary>
    private static int CountRemainingInstallments(DateOnly nextDue, DateOnly maturityDate, int paymentDay)
    {
        if (maturityDate < nextDue)
        {
            return 0;
        }

        var count = 0;
        var cursor = nextDue;
        // Like the paid count, the walk is capped at 2000 steps.
        for (var i = 0; i < 2000; i++)
        {
            if (cursor > maturityDate)
            {
                break;
            }

            count++;
            cursor = AddMonthsKeepDay(cursor, 1, paymentDay);
        }

        return count;
    }

    /// <summary>Zwraca oprocentowanie obowiązujące w danej dacie (ostatni wpis o ValidFrom ≤ date).</summary>
    private static decimal? RateForDate(IReadOnlyList<LoanInterestRate> rates, DateOnly date)
    {
        decimal? result = null;
        // The loop relies on rates being sorted by ValidFrom ascending, so the last match is the
        // latest rate in force. It returns null when every rate starts after the date.
        foreach (var rate in rates)
        {
            if (rate.ValidFrom <= date)
            {
                result = rate.Rate;
            }
        }
        return result;
    }

    /// <summary>Rata stała (annuitetowa): P·(r·(1+r)^n) / ((1+r)^n – 1); przy zerowej stopie P/n.</summary>
    private static decimal AnnuityPayment(decimal principal, int months, decimal? annualRate)
    {
        if (principal <= 0m || months <= 0)
        {
            return 0m;
        }

        // The annual percentage becomes a monthly fraction, and a missing rate counts as zero.
        var monthlyRate = annualRate.GetValueOrDefault() / 100m / 12m;
        if (monthlyRate <= 0.0000001m)
        {
            // Near-zero rates use straight division, e.g. 12000 over 12 months gives 1000.
            return principal / months;
        }

        var factor = Pow(1m + monthlyRate, months);
        // For 12000 over 12 months at 6%, the monthly rate is 0.005, the factor is about 1.061678
        // and the payment is about 1032.80.
        return principal * (monthlyRate * factor) / (factor - 1m);
    }

    /// <summary>Część kapitałowa raty malejącej: P/n.</summary>
    private static decimal DecreasingPrincipal(decimal outstanding, int months)
    {
        if (outstanding <= 0m || months <= 0)
        {
            return 0m;
        }

        // For example, 12000 over 12 months gives 1000 of principal per row.
        return outstanding / months;
    }

    private static decimal Pow(decimal value, int power)
    {
        // The power is applied by repeated multiplication, and a power of zero or below returns 1.
        var result = 1m;
        for (var i = 0; i < power; i++)
        {
            result *= value;
        }
        return result;
    }

    /// <summary>
    /// Pierwszy termin raty (w dniu <paramref name="paymentDay"/>) przypadający po dacie <paramref name="from"/>.
    /// </summary>
    private static DateOnly NextDueDate(DateOnly from, int paymentDay)
    {
        // The payment day is cut to the month length, e.g. day 31 after 10 February 2024 gives 29
        // February.
        var day = Math.Min(paymentDay, DateTime.DaysInMonth(from.Year, from.Month));
        var candidate = new DateOnly(from.Year, from.Month, day);
        // The result is strictly after from, so a date that is itself a due date moves to the next
        // month.
        if (candidate <= from)
        {
            return AddMonthsKeepDay(candidate, 1, paymentDay);
        }

        return candidate;
    }

    /// <summary>Wylicza datę kolejnej raty o N miesięcy dalej, zachowując dzień raty.</summary>
    private static DateOnly AddMonthsKeepDay(DateOnly date, int months, int paymentDay)
    {
        // DateOnly.AddMonths may shorten the day, and paymentDay restores it. With day 31, 31
        // January becomes 29 February 2024 and then 31 March, not 29 March.
        var shifted = date.AddMonths(months);
        var day = Math.Min(paymentDay, DateTime.DaysInMonth(shifted.Year, shifted.Month));
        return new DateOnly(shifted.Year, shifted.Month, day);
    }

    private static decimal Round2(decimal value)
    {
        // Halves round away from zero, e.g. 2.345 becomes 2.35 rather than the banker's 2.34.
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }
}
