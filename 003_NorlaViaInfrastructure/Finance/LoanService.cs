/*
 * Manages loans for the selected organization account: loan records, their interest rates and
 * payment holidays, repayments recorded as expense transactions, and totals paid and outstanding.
 * A payment is an expense transaction whose LoanId points to the loan. The role registered for its
 * category in LoanCategoryRoles decides whether it counts as principal or interest. Saving or
 * deleting a loan keeps those roles in step through SyncCategoryRolesAsync inside one database
 * transaction. Reads gather PaymentRow records with LoadPaymentRowsAsync and total them with
 * SumPaid. Write methods call RequireEdit, and reads other than the schema probe call EnsureScope.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Finance;

/// <summary>Role kategorii wydatków kredytu (<c>pf_loan_category_roles.role_code</c>).</summary>
internal static class LoanRoleCodes
{
    /// <summary>
    /// Four role codes, one per category slot on a loan; SyncCategoryRolesAsync writes them to the
    /// role table and readers such as PrincipalRepayments filter on them.
    /// </summary>
    public const string InstallmentPrincipal = "INST_PRINCIPAL";
    public const string InstallmentInterest = "INST_INTEREST";
    public const string PrepayPrincipal = "PREPAY_PRINCIPAL";
    public const string PrepayInterest = "PREPAY_INTEREST";

    /// <summary>
    /// True for both installment and prepayment principal. Every other code, including both
    /// interest roles, counts as interest in SumPaid.
    /// </summary>
    public static bool IsPrincipal(string role) => role is InstallmentPrincipal or PrepayPrincipal;

    /// <summary>
    /// Separates prepayment roles from installment roles; used both for the display label and for
    /// role precedence in LoadPaymentRowsAsync.
    /// </summary>
    public static bool IsPrepay(string role) => role is PrepayPrincipal or PrepayInterest;
}

/// <summary>
/// Kredyty bieżącego konta organizacji. Spłaty to wydatki z <c>loan_id</c> na kategoriach kredytu;
/// rola kategorii (rata/nadpłata, kapitał/odsetki) mówi, czy zmniejszają saldo kapitału.
/// </summary>
public sealed class LoanService(
    IDbContextFactory<BranotoDbContext> dbContextFactory,
    LoanAmortizationEngine amortizationEngine,
    IAccountScope accountScope,
    IAuthorizationService authorization,
    TimeProvider timeProvider) : ILoanService
{
    /// <summary>
    /// Caps the recent-payments list in GetAsync; ListPaymentsAsync returns every payment.
    /// </summary>
    private const int RecentPaymentCount = 10;

    /// <summary>
    /// Reads one row from each loan table and reports false on any exception, such as a missing
    /// table, instead of propagating it.
    /// </summary>
    public async Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        try
        {
            await context.Loans.AsNoTracking().Take(1).ToListAsync(cancellationToken);
            await context.LoanCategoryRoles.AsNoTracking().Take(1).ToListAsync(cancellationToken);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<LoanFormOptions> GetFormOptionsAsync(CancellationToken cancellationToken = default)
    {
        EnsureScope();
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Only active accounts are offered. Categories are limited to active expense subcategories
        // (ParentId set), so top-level categories cannot be picked.
        var accounts = await context.FinancialAccounts.AsNoTracking()
            .Where(account => account.IsActive)
            .OrderBy(account => account.Name)
            .Select(account => new TransactionLookupOption(account.Id, account.Name, account.Currency))
            .ToListAsync(cancellationToken);
        var categories = await context.FinancialCategories.AsNoTracking()
            .Where(category => category.IsActive && category.ParentId != null && category.Kind == CategoryKinds.Expense)
            .OrderBy(category => category.Name)
            .Select(category => new TransactionLookupOption(category.Id, category.Name, category.Kind))
            .ToListAsync(cancellationToken);
        return new LoanFormOptions(LoanTypes.All, LoanInstallmentTypes.All, accounts, categories);
    }

    public async Task<IReadOnlyList<LoanListItem>> ListAsync(CancellationToken cancellationToken = default)
    {
        EnsureScope();
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var loans = await context.Loans.AsNoTracking()
            .OrderByDescending(loan => loan.IsActive)
            .ThenBy(loan => loan.BankName)
            .ThenBy(loan => loan.Id)
            .ToListAsync(cancellationToken);
        // Loan ids are converted to int? because LoadPaymentRowsAsync matches them against the
        // nullable LoanId of transactions.
        var loanIds = loans.Select(loan => (int?)loan.Id).ToList();
        var payments = await LoadPaymentRowsAsync(context, loanIds, cancellationToken);
        var ids = loans.Select(loan => loan.Id).ToList();
        // Rates for all listed loans come from one query and are split per loan in memory below,
        // rather than querying once per loan.
        var rates = await context.LoanInterestRates.AsNoTracking()
            .Where(rate => ids.Contains(rate.LoanId))
            .ToListAsync(cancellationToken);
        var today = Today();

        return loans.Select(loan =>
        {
            // Payments are filtered per loan in memory, so each loan scans the whole payment list.
            var (principal, interest) = SumPaid(payments.Where(payment => payment.LoanId == loan.Id));
            return new LoanListItem(
                loan.Id,
                loan.ContractNumber,
                loan.ProductName,
                loan.BankName,
                loan.LoanType,
                loan.AmountGranted,
                principal,
                interest,
                Outstanding(loan, principal),
                CurrentRate(rates.Where(rate => rate.LoanId == loan.Id), today),
                loan.TermMonths,
                loan.IsActive,
                loan.MaturityDate);
        }).ToList();
    }

    public async Task<LoanDetail?> GetAsync(long id, CancellationToken cancellationToken = default)
    {
        EnsureScope();
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var loan = await context.Loans.AsNoTracking().FirstOrDefaultAsync(item => item.Id == id, cancellationToken);
        if (loan is null)
        {
            return null;
        }

        var rates = await context.LoanInterestRates.AsNoTracking()
            .Where(rate => rate.LoanId == id)
            .OrderBy(rate => rate.ValidFrom)
            .ToListAsync(cancellationToken);
        var holidays = await context.LoanHolidays.AsNoTracking()
            .Where(holiday => holiday.LoanId == id)
            .OrderBy(holiday => holiday.DateFrom)
            .ToListAsync(cancellationToken);
        // The long id is narrowed to int to match the transaction's LoanId type.
        var payments = await LoadPaymentRowsAsync(context, [(int)id], cancellationToken);
        var (principal, interest) = SumPaid(payments);
        var today = Today();
        // The simulation runs as of today, with the engine's default interest method and no
        // overpayments.
        var simulation = await amortizationEngine.SimulateAsync(id, today, cancellationToken: cancellationToken);

        return new LoanDetail(
            loan.Id, loan.ContractNumber, loan.LoanType, loan.ProductName, loan.BankName,
            loan.AmountGranted, loan.TermMonths, loan.InstallmentType,
            loan.FirstDueDate, loan.MaturityDate, loan.ContractSignedDate,
            loan.PaymentHolidayMonths, loan.IsActive, loan.Note, loan.Commission,
            loan.CategoryInstallmentPrincipalId, loan.CategoryInstallmentInterestId,
            loan.CategoryPrepayPrincipalId, loan.CategoryPrepayInterestId, loan.RepaymentAccountId,
            principal, interest, Outstanding(loan, principal), CurrentRate(rates, today),
            rates.Select(rate => new LoanRateItem(rate.Id, rate.ValidFrom, rate.Rate, rate.Note ?? string.Empty)).ToList(),
            holidays.Select(MapHoliday).ToList(),
            payments.OrderByDescending(payment => payment.TransactionDate).ThenByDescending(payment => payment.Id)
                .Take(RecentPaymentCount).Select(MapPayment).ToList(),
            simulation);
    }

    /// <summary>
    /// Validation runs before the database transaction starts. A positive draft.Id updates an
    /// existing loan; null or non-positive creates one.
    /// </summary>
    public async Task<LoanDetail> SaveAsync(LoanDraft draft, CancellationToken cancellationToken = default)
    {
        var editor = authorization.RequireEdit();
        var organizationAccountId = accountScope.CurrentAccountId
            ?? throw new InvalidOperationException("Brak wybranego konta organizacyjnego.");
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var validated = await ValidateAsync(context, draft, cancellationToken);
        var now = timeProvider.GetUtcNow().UtcDateTime;

        // The transaction covers both SaveChangesAsync calls, so the loan and its category roles
        // commit together or not at all.
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        Loan entity;
        // Roles are captured before the entity's category ids are overwritten. For a new loan the
        // list stays empty, so the sync only adds roles.
        var previousRoles = new List<(int CategoryId, string Role)>();
        if (draft.Id is > 0)
        {
            entity = await RequireLoanAsync(context, draft.Id.Value, cancellationToken);
            previousRoles = CategoryRoles(entity);
        }
        else
        {
            // Only the create branch sets owner, user and CreatedAt; updates keep the stored
            // values. The remaining fields are assigned for both branches below.
            entity = new Loan
            {
                OrganizationAccountId = organizationAccountId,
                UserId = editor.User.Id,
                ContractNumber = validated.ContractNumber,
                LoanType = validated.LoanType,
                ProductName = validated.ProductName,
                BankName = validated.BankName,
                InstallmentType = validated.InstallmentType,
                CreatedAt = now,
            };
            context.Loans.Add(entity);
        }

        entity.ContractNumber = validated.ContractNumber;
        entity.LoanType = validated.LoanType;
        entity.ProductName = validated.ProductName;
        entity.BankName = validated.BankName;
        entity.AmountGranted = validated.AmountGranted;
        entity.TermMonths = validated.TermMonths;
        entity.InstallmentType = validated.InstallmentType;
        entity.FirstDueDate = draft.FirstDueDate;
        entity.MaturityDate = draft.MaturityDate;
        entity.ContractSignedDate = draft.ContractSignedDate;
        // A negative number of holiday months is stored as 0.
        entity.PaymentHolidayMonths = Math.Max(0, draft.PaymentHolidayMonths);
        entity.IsActive = draft.IsActive;
        entity.Note = string.IsNullOrWhiteSpace(draft.Note) ? null : draft.Note.Trim();
        entity.Commission = draft.Commission;
        // A non-positive repayment account id is stored as no account.
        entity.RepaymentAccountId = draft.RepaymentAccountId is > 0 ? draft.RepaymentAccountId : null;
        entity.CategoryInstallmentPrincipalId = validated.InstallmentPrincipalId;
        entity.CategoryInstallmentInterestId = validated.InstallmentInterestId;
        entity.CategoryPrepayPrincipalId = validated.PrepayPrincipalId;
        entity.CategoryPrepayInterestId = validated.PrepayInterestId;
        entity.UpdatedAt = now;
        // The loan must be saved before syncing, because SyncCategoryRolesAsync reads all loans
        // from the database to decide which roles are still in use.
        await context.SaveChangesAsync(cancellationToken);

        await SyncCategoryRolesAsync(context, previousRoles, CategoryRoles(entity), cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        // The result is reloaded through GetAsync so the response carries totals, rates and
        // simulation; the loan was just saved, hence the null-forgiving operator.
        return (await GetAsync(entity.Id, cancellationToken))!;
    }

    public async Task DeleteAsync(long id, CancellationToken cancellationToken = default)
    {
        authorization.RequireEdit();
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // The loan is loaded, and a missing one rejected, before the transaction begins.
        var loan = await RequireLoanAsync(context, id, cancellationToken);
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);

        // Spłaty zostają w transakcjach jako zwykłe wydatki, bez powiązania z kredytem.
        var payments = await context.FinancialTransactions.Where(txn => txn.LoanId == id).ToListAsync(cancellationToken);
        // Loan-linked payments are kept and only unlinked, matching the comment above.
        foreach (var payment in payments)
        {
            payment.LoanId = null;
        }

        context.LoanInterestRates.RemoveRange(await context.LoanInterestRates.Where(rate => rate.LoanId == id).ToListAsync(cancellationToken));
        context.LoanHolidays.RemoveRange(await context.LoanHolidays.Where(holiday => holiday.LoanId == id).ToListAsync(cancellationToken));
        // Roles are taken from the loan before it is removed; they are the previous set for the
        // sync.
        var roles = CategoryRoles(loan);
        context.Loans.Remove(loan);
        // Deleting first keeps this loan out of the still-used set, and an empty current set lets
        // the sync drop every role no other loan uses.
        await context.SaveChangesAsync(cancellationToken);

        await SyncCategoryRolesAsync(context, roles, [], cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    public async Task AddRateAsync(long loanId, LoanRateDraft draft, CancellationToken cancellationToken = default)
    {
        authorization.RequireEdit();
        // Both bounds are inclusive: 0 and 100 are accepted.
        if (draft.Rate is < 0m or > 100m)
        {
            throw new LoanValidationException("rate", "Oprocentowanie musi być między 0 a 100.");
        }

        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        await RequireLoanAsync(context, loanId, cancellationToken);
        // Rates are keyed by loan and ValidFrom. A second entry for the same date overwrites the
        // rate and note instead of adding a row.
        var existing = await context.LoanInterestRates
            .FirstOrDefaultAsync(rate => rate.LoanId == loanId && rate.ValidFrom == draft.ValidFrom, cancellationToken);
        var note = string.IsNullOrWhiteSpace(draft.Note) ? null : draft.Note.Trim();
        if (existing is null)
        {
            context.LoanInterestRates.Add(new LoanInterestRate
            {
                LoanId = loanId,
                ValidFrom = draft.ValidFrom,
                Rate = draft.Rate,
                Note = note,
                CreatedAt = timeProvider.GetUtcNow().UtcDateTime,
            });
        }
        else
        {
            existing.Rate = draft.Rate;
            existing.Note = note;
        }

        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteRateAsync(long loanId, long rateId, CancellationToken cancellationToken = default)
    {
        authorization.RequireEdit();
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        await RequireLoanAsync(context, loanId, cancellationToken);
        // The rate must belong to this loan. An unknown id, or an id from another loan, is ignored
        // without error once the loan itself is found.
        var rate = await context.LoanInterestRates.FirstOrDefaultAsync(item => item.Id == rateId && item.LoanId == loanId, cancellationToken);
        if (rate is not null)
        {
            context.LoanInterestRates.Remove(rate);
            await context.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task AddHolidayAsync(long loanId, LoanHolidayDraft draft, CancellationToken cancellationToken = default)
    {
        authorization.RequireEdit();
        // A one-day holiday (DateTo equal to DateFrom) is allowed. Kind, Scope, InterestTreatment
        // and TermEffect are stored as given, without checks here.
        if (draft.DateTo < draft.DateFrom)
        {
            throw new LoanValidationException("date_to", "Koniec wakacji kredytowych nie może być przed ich początkiem.");
        }

        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        await RequireLoanAsync(context, loanId, cancellationToken);
        context.LoanHolidays.Add(new LoanHoliday
        {
            LoanId = loanId,
            DateFrom = draft.DateFrom,
            DateTo = draft.DateTo,
            Kind = draft.Kind,
            Scope = draft.Scope,
            InterestTreatment = draft.InterestTreatment,
            TermEffect = draft.TermEffect,
            Note = string.IsNullOrWhiteSpace(draft.Note) ? null : draft.Note.Trim(),
            CreatedAt = timeProvider.GetUtcNow().UtcDateTime,
        });
        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteHolidayAsync(long loanId, long holidayId, CancellationToken cancellationToken = default)
    {
        authorization.RequireEdit();
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        await RequireLoanAsync(context, loanId, cancellationToken);
        // As with rates, a holiday id not belonging to this loan is ignored silently.
        var holiday = await context.LoanHolidays.FirstOrDefaultAsync(item => item.Id == holidayId && item.LoanId == loanId, cancellationToken);
        if (holiday is not null)
        {
            context.LoanHolidays.Remove(holiday);
            await context.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Returns null for an unknown loan, unlike the write methods, which throw. Payments are listed
    /// newest first, with ties ordered by descending id.
    /// </summary>
    public async Task<LoanPaymentsResult?> ListPaymentsAsync(long loanId, CancellationToken cancellationToken = default)
    {
        EnsureScope();
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var loan = await context.Loans.AsNoTracking().FirstOrDefaultAsync(item => item.Id == loanId, cancellationToken);
        if (loan is null)
        {
            return null;
        }

        var payments = await LoadPaymentRowsAsync(context, [(int)loanId], cancellationToken);
        var (principal, interest) = SumPaid(payments);
        return new LoanPaymentsResult(
            loan.Id,
            loan.BankName,
            loan.ProductName,
            loan.ContractNumber,
            principal,
            interest,
            payments.OrderByDescending(payment => payment.TransactionDate).ThenByDescending(payment => payment.Id)
                .Select(MapPayment).ToList());
    }

    /// <summary>
    /// Spłata: wydatek kapitałowy i/lub odsetkowy z konta spłaty, na kategoriach kredytu
    /// (PLAN — kategorie raty, PREPAY — kategorie nadpłaty).
    /// </summary>
    public async Task SavePaymentAsync(LoanPaymentDraft draft, CancellationToken cancellationToken = default)
    {
        var editor = authorization.RequireEdit();
        var organizationAccountId = accountScope.CurrentAccountId
            ?? throw new InvalidOperationException("Brak wybranego konta organizacyjnego.");
        // Each part must be non-negative and their sum positive. Principal 800 with interest 0 is
        // valid and creates one transaction; 0 and 0 is rejected.
        if (draft.PrincipalAmount < 0m || draft.InterestAmount < 0m || draft.PrincipalAmount + draft.InterestAmount <= 0m)
        {
            throw new LoanValidationException("amount", "Podaj kwotę kapitału i/lub odsetek.");
        }

        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var loan = await RequireLoanAsync(context, draft.LoanId, cancellationToken);
        var account = await context.FinancialAccounts.AsNoTracking()
            .FirstOrDefaultAsync(item => item.Id == draft.FinancialAccountId, cancellationToken)
            ?? throw new LoanValidationException("pf_account_id", "Wybierz konto spłaty.");

        // Any PaymentKind other than PREPAY, compared case-insensitively and including null, uses
        // the installment categories.
        var prepay = string.Equals(draft.PaymentKind, "PREPAY", StringComparison.OrdinalIgnoreCase);
        var principalCategoryId = prepay ? loan.CategoryPrepayPrincipalId : loan.CategoryInstallmentPrincipalId;
        var interestCategoryId = prepay ? loan.CategoryPrepayInterestId : loan.CategoryInstallmentInterestId;
        var now = timeProvider.GetUtcNow().UtcDateTime;
        var parts = new List<(decimal Amount, int? CategoryId, string Field, string Label)>
        {
            (draft.PrincipalAmount, principalCategoryId, prepay ? "category_prepay_principal_id" : "category_installment_principal_id", "kapitału"),
            (draft.InterestAmount, interestCategoryId, prepay ? "category_prepay_interest_id" : "category_installment_interest_id", "odsetek"),
        };
        // Only positive parts produce a transaction. A part with an amount but no category throws
        // before SaveChangesAsync, so nothing from this call is saved even if the other part was
        // already added.
        foreach (var (amount, categoryId, field, label) in parts.Where(part => part.Amount > 0m))
        {
            if (categoryId is not > 0)
            {
                throw new LoanValidationException(field, $"Kredyt nie ma kategorii {label} dla tego rodzaju spłaty — uzupełnij ją w kredycie.");
            }

            // Currency comes from the repayment account, and the payee falls back to the bank name
            // when blank.
            context.FinancialTransactions.Add(new FinancialTransaction
            {
                OrganizationAccountId = organizationAccountId,
                UserId = editor.User.Id,
                FinancialAccountId = account.Id,
                TransactionDate = draft.TransactionDate,
                Type = TransactionTypes.Expense,
                Amount = amount,
                Currency = account.Currency,
                CategoryId = categoryId,
                LoanId = (int)loan.Id,
                Payee = string.IsNullOrWhiteSpace(draft.Payee) ? loan.BankName : draft.Payee.Trim(),
                Description = string.IsNullOrWhiteSpace(draft.Description) ? null : draft.Description.Trim(),
                CreatedAt = now,
                UpdatedAt = now,
            });
        }

        // One save writes the principal and interest rows together.
        await context.SaveChangesAsync(cancellationToken);
    }

    public Task<LoanSimulation> SimulateAsync(
        long loanId,
        DateOnly asOf,
        string interestMethod = "MONTHLY",
        IReadOnlyList<LoanOverpaymentInput>? overpayments = null,
        CancellationToken cancellationToken = default)
    {
        // Only the account scope is checked here; loan lookup and the calculation are left to the
        // amortization engine.
        EnsureScope();
        return amortizationEngine.SimulateAsync(loanId, asOf, interestMethod, overpayments, cancellationToken);
    }

    /// <summary>
    /// Text fields are trimmed before the empty checks, so a name made only of spaces is rejected.
    /// Checks run in a fixed order and the first failure is reported.
    /// </summary>
    private static async Task<ValidatedLoan> ValidateAsync(BranotoDbContext context, LoanDraft draft, CancellationToken cancellationToken)
    {
        var productName = draft.ProductName?.Trim() ?? string.Empty;
        if (productName.Length == 0)
        {
            throw new LoanValidationException("product_name", "Wymagana nazwa produktu.");
        }

        var bankName = draft.BankName?.Trim() ?? string.Empty;
        if (bankName.Length == 0)
        {
            throw new LoanValidationException("bank_name", "Wymagana nazwa banku.");
        }

        var contractNumber = draft.ContractNumber?.Trim() ?? string.Empty;
        if (contractNumber.Length == 0)
        {
            throw new LoanValidationException("contract_number", "Wymagany numer umowy.");
        }

        if (draft.AmountGranted <= 0m)
        {
            throw new LoanValidationException("amount_granted", "Kwota musi być większa od zera.");
        }

        // Both ends are inclusive, so 1 to 1200 months are accepted.
        if (draft.TermMonths is <= 0 or > 1200)
        {
            throw new LoanValidationException("term_months", "Okres kredytu musi być między 1 a 1200 miesięcy.");
        }

        // The type matches case-insensitively, but the stored value is the spelling from
        // LoanTypes.All.
        var loanType = LoanTypes.All.FirstOrDefault(type => string.Equals(type, draft.LoanType?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new LoanValidationException("loan_type", "Nieprawidłowy rodzaj kredytu.");
        var installmentType = (draft.InstallmentType ?? string.Empty).Trim().ToUpperInvariant();
        // An unknown or empty installment type falls back to Equal instead of raising an error.
        if (!LoanInstallmentTypes.All.Contains(installmentType))
        {
            installmentType = LoanInstallmentTypes.Equal;
        }

        // The repayment account is checked only when a positive id is given. Category ids are not
        // checked for existence; non-positive ones become null below.
        if (draft.RepaymentAccountId is > 0
            && !await context.FinancialAccounts.AnyAsync(account => account.Id == draft.RepaymentAccountId.Value, cancellationToken))
        {
            throw new LoanValidationException("repayment_account_id", "Nie znaleziono konta spłaty.");
        }

        return new ValidatedLoan(
            contractNumber,
            loanType,
            productName,
            bankName,
            draft.AmountGranted,
            draft.TermMonths,
            installmentType,
            draft.CategoryInstallmentPrincipalId is > 0 ? draft.CategoryInstallmentPrincipalId : null,
            draft.CategoryInstallmentInterestId is > 0 ? draft.CategoryInstallmentInterestId : null,
            draft.CategoryPrepayPrincipalId is > 0 ? draft.CategoryPrepayPrincipalId : null,
            draft.CategoryPrepayInterestId is > 0 ? draft.CategoryPrepayInterestId : null);
    }

    /// <summary>
    /// Pairs each filled category slot with its role and skips empty or non-positive slots. The
    /// same category in two slots yields two pairs.
    /// </summary>
    private static List<(int CategoryId, string Role)> CategoryRoles(Loan loan)
    {
        var roles = new List<(int CategoryId, string Role)>();
        void Add(int? categoryId, string role)
        {
            if (categoryId is > 0)
            {
                roles.Add((categoryId.Value, role));
            }
        }

        Add(loan.CategoryInstallmentPrincipalId, LoanRoleCodes.InstallmentPrincipal);
        Add(loan.CategoryInstallmentInterestId, LoanRoleCodes.InstallmentInterest);
        Add(loan.CategoryPrepayPrincipalId, LoanRoleCodes.PrepayPrincipal);
        Add(loan.CategoryPrepayInterestId, LoanRoleCodes.PrepayInterest);
        return roles;
    }

    /// <summary>Dodaje role nowych kategorii kredytu i usuwa role, których nie używa już żaden kredyt.</summary>
    private static async Task SyncCategoryRolesAsync(
        BranotoDbContext context,
        IReadOnlyList<(int CategoryId, string Role)> previous,
        IReadOnlyList<(int CategoryId, string Role)> current,
        CancellationToken cancellationToken)
    {
        // Distinct matters because AnyAsync checks only the database, not pending additions, so a
        // repeated pair would otherwise be added twice in one pass.
        foreach (var (categoryId, role) in current.Distinct())
        {
            if (!await context.LoanCategoryRoles.AnyAsync(item => item.CategoryId == categoryId && item.RoleCode == role, cancellationToken))
            {
                context.LoanCategoryRoles.Add(new LoanCategoryRole { CategoryId = categoryId, RoleCode = role });
            }
        }

        // IgnoreQueryFilters bypasses any global filters on Loans, so a role is kept while any
        // stored loan, even one outside the current view, still uses it.
        var loans = await context.Loans.IgnoreQueryFilters().AsNoTracking().ToListAsync(cancellationToken);
        var stillUsed = loans.SelectMany(CategoryRoles).ToHashSet();
        // A previous pair is removed only when it is not in the current set and no saved loan
        // still references it.
        foreach (var (categoryId, role) in previous.Distinct().Where(pair => !current.Contains(pair) && !stillUsed.Contains(pair)))
        {
            var entity = await context.LoanCategoryRoles.FirstOrDefaultAsync(item => item.CategoryId == categoryId && item.RoleCode == role, cancellationToken);
            if (entity is not null)
            {
                context.LoanCategoryRoles.Remove(entity);
            }
        }
    }

    /// <summary>Wydatki powiązane z kredytami wraz z rolą kategorii (bez roli — pozycja bez podziału kapitał/odsetki).</summary>
    private static async Task<List<PaymentRow>> LoadPaymentRowsAsync(
        BranotoDbContext context, IReadOnlyCollection<int?> loanIds, CancellationToken cancellationToken)
    {
        // Loan-linked expenses are loaded first; roles, category names and account names are then
        // fetched in one query each and joined in memory.
        var transactions = await context.FinancialTransactions.AsNoTracking()
            .Where(txn => txn.Type == TransactionTypes.Expense && loanIds.Contains(txn.LoanId))
            .ToListAsync(cancellationToken);
        var categoryIds = transactions.Where(txn => txn.CategoryId != null).Select(txn => txn.CategoryId!.Value).Distinct().ToList();
        var roles = (await context.LoanCategoryRoles.AsNoTracking()
                .Where(role => categoryIds.Contains(role.CategoryId))
                .ToListAsync(cancellationToken))
            .ToLookup(role => role.CategoryId, role => role.RoleCode);
        var categories = await context.FinancialCategories.AsNoTracking()
            .Where(category => categoryIds.Contains(category.Id))
            .ToDictionaryAsync(category => category.Id, category => category.Name, cancellationToken);
        // Account ids are narrowed to int for the query, and the dictionary is keyed by long to
        // match the transaction's FinancialAccountId.
        var accountIds = transactions.Where(txn => txn.FinancialAccountId != null).Select(txn => (int)txn.FinancialAccountId!.Value).Distinct().ToList();
        var accounts = await context.FinancialAccounts.AsNoTracking()
            .Where(account => accountIds.Contains(account.Id))
            .ToDictionaryAsync(account => (long)account.Id, account => account.Name, cancellationToken);

        return transactions.Select(txn =>
        {
            // For example, a category holding both INST_INTEREST and PREPAY_PRINCIPAL resolves to
            // INST_INTEREST, because installment roles sort before prepayment roles.
            var loan = (long)txn.LoanId!.Value;
            // Przy kilku rolach jednej kategorii rozstrzyga rata przed nadpłatą, kapitał przed odsetkami.
            var role = txn.CategoryId is { } categoryId
                ? roles[categoryId].OrderBy(code => LoanRoleCodes.IsPrepay(code)).ThenBy(code => !LoanRoleCodes.IsPrincipal(code)).FirstOrDefault()
                : null;
            // A missing account or category name becomes an empty string, and a category without
            // any loan role leaves Role null.
            return new PaymentRow(
                txn.Id,
                loan,
                txn.TransactionDate,
                txn.Amount,
                txn.Currency,
                txn.FinancialAccountId is { } accountId ? accounts.GetValueOrDefault(accountId, string.Empty) : string.Empty,
                txn.CategoryId is { } id ? categories.GetValueOrDefault(id, string.Empty) : string.Empty,
                role,
                txn.Payee,
                txn.Description);
        }).ToList();
    }

    /// <summary>
    /// Rows without a role are skipped, so a loan-linked expense on a category without a loan role
    /// counts toward neither total. Any non-principal role counts as interest, and rounding happens
    /// once on each sum.
    /// </summary>
    private static (decimal Principal, decimal Interest) SumPaid(IEnumerable<PaymentRow> payments)
    {
        decimal principal = 0m;
        decimal interest = 0m;
        foreach (var payment in payments)
        {
            if (payment.Role is null)
            {
                continue;
            }

            if (LoanRoleCodes.IsPrincipal(payment.Role))
            {
                principal += payment.Amount;
            }
            else
            {
                interest += payment.Amount;
            }
        }

        return (Round2(principal), Round2(interest));
    }

    /// <summary>
    /// Both labels are empty for a row without a role; otherwise the role gives prepayment or
    /// installment, and principal or interest.
    /// </summary>
    private static LoanPaymentItem MapPayment(PaymentRow payment) => new(
        payment.Id,
        payment.TransactionDate,
        payment.Amount,
        payment.Currency,
        payment.AccountName,
        payment.CategoryName,
        payment.Role is null ? string.Empty : LoanRoleCodes.IsPrepay(payment.Role) ? "Nadpłata" : "Rata",
        payment.Role is null ? string.Empty : LoanRoleCodes.IsPrincipal(payment.Role) ? "Kapitał" : "Odsetki",
        payment.Payee,
        payment.Description);

    private static LoanHolidayItem MapHoliday(LoanHoliday holiday) => new(
        holiday.Id, holiday.DateFrom, holiday.DateTo, holiday.Kind, holiday.Scope, holiday.InterestTreatment, holiday.TermEffect, holiday.Note);

    /// <summary>
    /// The balance is floored at zero: 300000 granted with 310000 principal paid gives 0, not a
    /// negative balance.
    /// </summary>
    private static decimal Outstanding(Loan loan, decimal principalPaid) => Round2(Math.Max(0m, loan.AmountGranted - principalPaid));

    /// <summary>Oprocentowanie obowiązujące dziś (ostatni wpis o ValidFrom ≤ dziś); przed pierwszym wpisem — pierwszy.</summary>
    private static decimal? CurrentRate(IEnumerable<LoanInterestRate> rates, DateOnly today)
    {
        // With an earlier and a later entry, a date between them gives the earlier rate and a date
        // before both still gives the earliest. No entries give null.
        var ordered = rates.OrderBy(rate => rate.ValidFrom).ToList();
        return ordered.LastOrDefault(rate => rate.ValidFrom <= today)?.Rate ?? ordered.FirstOrDefault()?.Rate;
    }

    /// <summary>
    /// The loan is tracked, so callers can modify or remove the returned entity and save it.
    /// </summary>
    private static async Task<Loan> RequireLoanAsync(BranotoDbContext context, long id, CancellationToken cancellationToken) =>
        await context.Loans.FirstOrDefaultAsync(loan => loan.Id == id, cancellationToken)
        ?? throw new LoanValidationException("id", "Nie znaleziono kredytu.");

    /// <summary>
    /// The date comes from local time, while the stored timestamps use UTC.
    /// </summary>
    private DateOnly Today() => DateOnly.FromDateTime(timeProvider.GetLocalNow().DateTime);

    private void EnsureScope()
    {
        if (accountScope.CurrentAccountId is null)
        {
            throw new InvalidOperationException("Brak wybranego konta organizacyjnego.");
        }
    }

    /// <summary>
    /// Halves round away from zero, for example 2.345 becomes 2.35.
    /// </summary>
    private static decimal Round2(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// One loan-linked expense as read for display and totals; Role is the single resolved role
    /// code or null.
    /// </summary>
    private sealed record PaymentRow(
        long Id,
        long LoanId,
        DateOnly TransactionDate,
        decimal Amount,
        string Currency,
        string AccountName,
        string CategoryName,
        string? Role,
        string? Payee,
        string? Description);

    /// <summary>
    /// Trimmed and normalised loan fields, with non-positive category ids already turned into null.
    /// </summary>
    private sealed record ValidatedLoan(
        string ContractNumber,
        string LoanType,
        string ProductName,
        string BankName,
        decimal AmountGranted,
        int TermMonths,
        string InstallmentType,
        int? InstallmentPrincipalId,
        int? InstallmentInterestId,
        int? PrepayPrincipalId,
        int? PrepayInterestId);
}
