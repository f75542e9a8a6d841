/*
 * Exercises the loan service end to end in a signed-in test app. A shared helper creates a 12 000
 * loan over 12 installments with a starting rate. The tests record payments and holidays, simulate
 * the schedule, compare overpayment modes and check validation errors. Payments are expected to
 * post transactions on the linked bank account, so balances and transaction descriptions are
 * asserted alongside the loan figures.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Finance;

public sealed class LoansTests
{
    /// <summary>
    /// Simulation date for the shared loan: after the rate start in December 2026, before the first
    /// installment on 15 January 2027.
    /// </summary>
    private static readonly DateOnly AsOf = new(2026, 12, 20);

    [Fact]
    public async Task A_loan_is_kept_with_rates_holidays_and_payments_that_lower_the_outstanding_principal()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var (loans, loanId, bank) = await LoanAsync(app, "EQUAL");

        await loans.AddHolidayAsync(loanId, new LoanHolidayDraft(new(2027, 8, 1), new(2027, 9, 30), "Wakacje kredytowe"));
        // A plan payment of 946.19 principal and 120 interest, then a 1000 prepayment: 1946.19
        // principal paid leaves 12000 − 1946.19 = 10053.81 outstanding, and the bank's 5000 drops
        // by 2066.19.
        await loans.SavePaymentAsync(new LoanPaymentDraft(loanId, new(2026, 12, 1), bank, "PLAN", 946.19m, 120m, "", "Rata 1"));
        await loans.SavePaymentAsync(new LoanPaymentDraft(loanId, new(2026, 12, 2), bank, "PREPAY", 1000m, 0m, "", "Nadpłata"));
        var detail = (await loans.GetAsync(loanId))!;
        var history = (await loans.ListPaymentsAsync(loanId))!;
        var listed = Assert.Single(await loans.ListAsync());
        var schedule = await loans.SimulateAsync(loanId, AsOf);
        // The holiday covers August and September 2027, so the August row is all zeros and the 12
        // installments stretch to 14 months, ending 15 February 2028.
        var august = schedule.Schedule.Single(row => row.DueDate == new DateOnly(2027, 8, 15));

        Assert.Equal((1946.19m, 120m, 10053.81m, 12m), (listed.PrincipalPaid, listed.InterestPaid, listed.Outstanding, listed.CurrentRate));
        // Each payment is split into principal and interest components; ordering by type then
        // component makes the comparison independent of list order.
        Assert.Equal([("Nadpłata", "Kapitał", 1000m), ("Rata", "Kapitał", 946.19m), ("Rata", "Odsetki", 120m)],
            history.Items.Select(item => (item.PaymentType, item.Component, item.Amount)).OrderBy(item => item.Item1).ThenBy(item => item.Item2));
        Assert.Equal(("Wakacje kredytowe", 1), (Assert.Single(detail.Holidays).Note, detail.Rates.Count));
        Assert.Equal(10053.81m, detail.Simulation.OutstandingStart);
        Assert.Equal((0m, 0m, 0m, 14, new DateOnly(2028, 2, 15)), (august.Installment, august.Principal, august.Interest, schedule.Months, schedule.EndDate));
        Assert.Equal(5000m - 2066.19m, await app.Get<IAccountBalanceService>().GetBalanceAsync(bank));
        Assert.Equal("Rata 1", (await app.Get<ITransactionService>().ListAsync(new TransactionListFilters(Year: 2026, Month: 12)))
            .Items.First(item => item.Amount == 120m).Description);
    }

    /// <summary>
    /// 12% a year is 1% a month, so the first interest is 12000 × 1% = 120. EQUAL gives a fixed
    /// 1066.19. DECREASING repays 1000 principal a month: 1120 first, and total interest 120 + 110
    /// + … + 10 = 780. A zero rate leaves 1000 a month with no interest.
    /// </summary>
    [Theory]
    [InlineData("EQUAL", 0, 12, 1066.19, 120, 794.23)]
    [InlineData("DECREASING", 0, 12, 1120, 120, 780)]
    [InlineData("EQUAL", 12, 12, 1000, 0, 0)]
    public async Task The_schedule_follows_the_installment_type(string installmentType, int noRate, int months, decimal firstInstallment, decimal firstInterest, decimal totalInterest)
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        // noRate acts as a flag: 0 keeps the 12% rate, any other value saves a 0% rate.
        var (loans, loanId, _) = await LoanAsync(app, installmentType, rate: noRate == 0 ? 12m : 0m);

        var schedule = await loans.SimulateAsync(loanId, AsOf);

        var first = schedule.Schedule[0];
        Assert.Equal((months, new DateOnly(2027, 1, 15), new DateOnly(2027, 12, 15)), (schedule.Months, first.DueDate, schedule.EndDate));
        Assert.Equal((firstInstallment, firstInterest), (first.Installment, first.Interest));
        // Principal plus overpayment must add up to the 12000 granted, and the last row must close
        // at zero.
        Assert.Equal((totalInterest, 12000m), (schedule.TotalInterest, schedule.TotalPrincipal + schedule.TotalOverpayment));
        Assert.Equal(0m, schedule.Schedule[^1].Closing);
    }

    [Theory]
    [InlineData("2036-12-11")]
    [InlineData(null)]
    public async Task A_new_loan_whose_first_installment_is_ahead_is_scheduled_from_it(string? maturity)
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var loans = app.Get<ILoanService>();
        // A 120 000 loan over 120 months, with or without a maturity date; simulating on the 10
        // December signing date starts the schedule at the first due date, 11 January 2027.
        var saved = await loans.SaveAsync(Draft(null, null, null, null) with
        {
            AmountGranted = 120_000m, TermMonths = 120, FirstDueDate = new(2027, 1, 11),
            MaturityDate = maturity is null ? null : DateOnly.Parse(maturity), ContractSignedDate = new(2026, 12, 10),
        });
        await loans.AddRateAsync(saved.Id, new LoanRateDraft(new(2027, 1, 11), 7.2m, ""));

        var schedule = await loans.SimulateAsync(saved.Id, new DateOnly(2026, 12, 10));

        var first = schedule.Schedule[0];
        // 120000 × 7.2% / 12 = 720 interest in the first installment.
        Assert.Equal((120, new DateOnly(2027, 1, 11), 1_405.70m, 720m), (schedule.Schedule.Count, first.DueDate, first.Installment, first.Interest));
        Assert.Equal(48_684.30m, schedule.TotalInterest);
    }

    [Theory]
    [InlineData("REDUCE_TERM")]
    [InlineData("REDUCE_PAYMENT")]
    public async Task An_overpayment_cuts_the_interest_by_shortening_the_term_or_lowering_the_installment(string mode)
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var (loans, loanId, _) = await LoanAsync(app, "EQUAL");

        var baseline = await loans.SimulateAsync(loanId, AsOf);
        // Same loan with a 5000 overpayment on 10 March 2027 in the given mode; it is expected in
        // the 15 March row.
        var scenario = await loans.SimulateAsync(loanId, AsOf, "MONTHLY", [new LoanOverpaymentInput(new(2027, 3, 10), 5000m, mode)]);

        var march = scenario.Schedule.Single(row => row.DueDate == new DateOnly(2027, 3, 15));
        var april = scenario.Schedule.Single(row => row.DueDate == new DateOnly(2027, 4, 15));
        Assert.Equal(5000m, march.Overpayment);
        Assert.True(scenario.TotalInterest < baseline.TotalInterest);
        // Shortening the term keeps the 1066.19 installment and ends sooner; lowering the
        // installment keeps all 12 months.
        if (mode == "REDUCE_TERM")
        {
            Assert.Equal((1066.19m, true), (april.Installment, scenario.Months < baseline.Months));
        }
        else
        {
            Assert.Equal((12, true), (scenario.Months, april.Installment < 1066.19m));
        }
    }

    [Theory]
    [InlineData("product_name")]
    [InlineData("term_months")]
    [InlineData("category_prepay_principal_id")]
    public async Task Invalid_loans_and_payments_are_refused_with_the_field(string field)
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        // Without prepayment categories a PREPAY payment is refused on
        // category_prepay_principal_id; the other cases use a blank product name and a zero term.
        var (loans, loanId, bank) = await LoanAsync(app, "EQUAL", prepayCategories: false);
        var draft = Draft(null, null, null, null);

        var error = await Assert.ThrowsAsync<LoanValidationException>(() => field switch
        {
            "product_name" => loans.SaveAsync(draft with { ProductName = " " }),
            "term_months" => loans.SaveAsync(draft with { TermMonths = 0 }),
            _ => loans.SavePaymentAsync(new LoanPaymentDraft(loanId, AsOf, bank, "PREPAY", 500m, 0m, "", "")),
        });

        Assert.Equal(field, error.Field);
    }

    /// <summary>Kredyt 12 000 zł na 12 rat od 15.01.2027, oprocentowanie od 01.12.2026, z kategoriami rat i nadpłat.</summary>
    private static async Task<(ILoanService Loans, long LoanId, int Bank)> LoanAsync(TestApp app, string installmentType, decimal rate = 12m, bool prepayCategories = true)
    {
        var bank = await app.AccountAsync("Konto", 5000m);
        var principal = await app.CategoryAsync(CategoryKinds.Expense, "Rata kapitałowa");
        var interest = await app.CategoryAsync(CategoryKinds.Expense, "Odsetki");
        var prepay = prepayCategories ? await app.CategoryAsync(CategoryKinds.Expense, "Nadpłata") : (int?)null;
        var loans = app.Get<ILoanService>();
        // The installment type is overridden on the base draft, and the rate is added after
        // saving, effective 1 December 2026.
        var saved = await loans.SaveAsync(Draft(principal, interest, prepay, bank) with { InstallmentType = installmentType });
        await loans.AddRateAsync(saved.Id, new LoanRateDraft(new(2026, 12, 1), rate, "Stopa startowa"));
        return (loans, saved.Id, bank);
    }

    /// <summary>
    /// Base draft for 12000 over 12 months, EQUAL; tests change fields with with-expressions and
    /// pass null ids where nothing is linked.
    /// </summary>
    private static LoanDraft Draft(int? principal, int? interest, int? prepay, int? account) => new(
        null, "UM/2026/1", LoanTypes.Cash, "Kredyt gotówkowy", "Bank Testowy", 12000m, 12, "EQUAL",
        new(2027, 1, 15), new(2027, 12, 15), new(2026, 12, 1), 0, true, "", null, account,
        principal, interest, prepay, interest);
}
