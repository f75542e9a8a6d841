/*
 * Imports bank statement rows from an .xlsx file into one financial account in two steps, a
 * preview and a commit. PreviewAsync parses the file and loads the account's existing transactions
 * within a date window around the parsed dates. It marks each row "new" or "likely_existing" by
 * matching on type, amount, date and text similarity, and it writes nothing. CommitAsync takes
 * that preview back with the chosen rows, the rows to overwrite and a per-row assignment, and
 * checks every assignment before it opens a database transaction. It then inserts new rows,
 * rewrites matched ones, and syncs portfolio cash flows and metrics, rolling back if anything
 * fails. GetFormOptionsAsync supplies the accounts, categories and portfolios that the assignments
 * refer to, and each operation takes fresh contexts from the factory, so no tracked entities carry
 * over between calls.
 */
using System.IO;
using NorlaVia.Application.Finance;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Invest;
using NorlaVia.Infrastructure.Persistence;
using BranotoDbContext = NorlaVia.Infrastructure.Persistence.BranotoDbContext;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Finance;

public sealed class BankImportService : IBankImportService
{
    /// <summary>
    /// Checked in ParseFile against FileInfo.Length before the workbook is opened, so an oversized
    /// file is rejected without being read; the error text quotes 6 MB.
    /// </summary>
    private const long MaxFileBytes = 6_000_000;
    /// <summary>
    /// Used in two places. It widens the range of existing transactions loaded for matching by
    /// three days on each side, and it is the largest day gap allowed for a "medium" match. For
    /// example, statement dates from the 10th to the 20th load existing transactions from the 7th
    /// to the 23rd.
    /// </summary>
    private const int DateWindowDays = 3;

    /// <summary>
    /// Reason texts attached to rows that CommitAsync skips. A row is skipped when a new row
    /// already exists in the database, when a second overwrite targets the same matched
    /// transaction, or when the matched transaction can no longer be found for the import account.
    /// </summary>
    internal const string SkipReasonDuplicate = "Transakcja już istnieje w systemie.";
    internal const string SkipReasonOverwriteAlreadyUsed =
        "Ta sama transakcja została już nadpisana w tym imporcie.";
    internal const string SkipReasonOverwriteMissing =
        "Nie znaleziono transakcji do nadpisania.";

    /// <summary>
    /// Dependencies are set once in the constructor and are only read afterwards; the context
    /// factory is used per operation rather than holding one long-lived context.
    /// </summary>
    private IDbContextFactory<BranotoDbContext> dbContextFactory;
    private IAccountScope accountScope;
    private IUserSession userSession;
    private TimeProvider timeProvider;
    private IAuthorizationService authorization;
    private ITransactionStore transactionStore;

    public BankImportService(
        IDbContextFactory<BranotoDbContext> dbContextFactory,
        IAccountScope accountScope,
        IUserSession userSession,
        TimeProvider timeProvider,
        IAuthorizationService authorization,
        ITransactionStore transactionStore)
    {
        this.dbContextFactory = dbContextFactory;
        this.accountScope = accountScope;
        this.userSession = userSession;
        this.timeProvider = timeProvider;
        this.authorization = authorization;
        this.transactionStore = transactionStore;
    }

    /// <summary>
    /// Requires a logged-in user and a selected organization account, and throws
    /// InvalidOperationException otherwise. Accounts and categories are filtered only by IsActive,
    /// while portfolios are limited to the current organization account. Only categories with a
    /// parent are offered, so top-level categories never appear as choices.
    /// </summary>
    public async Task<BankImportFormOptions> GetFormOptionsAsync(CancellationToken cancellationToken = default)
    {
        EnsureSession();
        long organizationAccountId = accountScope.CurrentAccountId
            ?? throw new InvalidOperationException("Brak wybranego konta organizacyjnego.");

        // One read-only context serves all three queries; AsNoTracking fits because the results
        // are only projected into option records.
        await using BranotoDbContext context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        List<BankImportAccountOption> accounts = await context.FinancialAccounts
            .AsNoTracking()
            .Where(account => account.IsActive)
            .OrderBy(account => account.Name)
            .Select(account => new BankImportAccountOption(account.Id, account.Name, account.Currency))
            .ToListAsync(cancellationToken);

        List<BankImportCategoryOption> categories = await context.FinancialCategories
            .AsNoTracking()
            .Where(category => category.IsActive && category.ParentId != null)
            .OrderBy(category => category.Name)
            .Select(category => new BankImportCategoryOption(category.Id, category.Name, category.Kind))
            .ToListAsync(cancellationToken);

        List<BankImportPortfolioOption> portfolios = await context.InvestPortfolios
            .AsNoTracking()
            .Where(portfolio => portfolio.OrganizationAccountId == organizationAccountId)
            .OrderBy(portfolio => portfolio.Name)
            .Select(portfolio => new BankImportPortfolioOption(portfolio.Id, portfolio.Name))
            .ToListAsync(cancellationToken);

        return new BankImportFormOptions(accounts, categories, portfolios);
    }

    /// <summary>
    /// Checks the session and the account before touching the file, so a bad account fails fast.
    /// ParseFile throws BankImportException for any file problem before existing data is loaded.
    /// The returned preview gets a fresh GUID, the normalized account currency and the file name
    /// cut to 255 characters.
    /// </summary>
    public async Task<BankImportPreview> PreviewAsync(
        int financialAccountId,
        string filePath,
        CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await AssertPfAccountAsync(financialAccountId, cancellationToken);

        // ParseFile never returns an empty list, which LoadExistingTransactionsAsync relies on for
        // its Min and Max over the dates.
        List<BankImportParsedRow> parsedRows = ParseFile(filePath);
        string currency = await GetAccountCurrencyAsync(financialAccountId, cancellationToken);

        // Groups existing transactions by type and amount, so each parsed row only compares
        // against candidates with the same key instead of the whole window.
        Dictionary<string, List<ExistingTxn>> existingIndex = IndexExistingTransactions(
            await LoadExistingTransactionsAsync(financialAccountId, parsedRows, cancellationToken));

        List<BankImportPreviewRow> previewRows = [];
        int likelyExistingRows = 0;
        int newRows = 0;
        int replacedRows = 0;
        // Shared across the loop so each existing transaction can back at most one parsed row. If
        // a statement holds two identical rows and the database holds one, the first row becomes
        // likely_existing and the second stays new.
        HashSet<long> claimedMatches = [];

        foreach (BankImportParsedRow parsed in parsedRows)
        {
            MatchInfo match = MatchExisting(existingIndex, parsed, claimedMatches);
            string rowStatus = match.Status;

            // MatchInfo only produces "likely_existing" or "new", so every row is counted in
            // exactly one of these two totals.
            if (rowStatus == "likely_existing")
                likelyExistingRows++;
            else
                newRows++;

            // The preview row stores this snippet as its description. CommitAsync writes that
            // preview value into transactions and uses it in its duplicate check, so imported
            // descriptions keep at most 180 characters.
            string descriptionSnippet = parsed.Description.Length <= 180
                ? parsed.Description
                : parsed.Description[..180];

            // The row key, number, date, type and amount pass through from the parser unchanged.
            // CommitAsync later keys selections, overwrites and assignments by RowKey.
            previewRows.Add(new BankImportPreviewRow(
                parsed.RowKey,
                parsed.RowNo,
                parsed.TransactionDate,
                parsed.Type,
                parsed.Amount,
                parsed.Payee,
                descriptionSnippet,
                parsed.BankType,
                rowStatus,
                match.Confidence,
                match.Reason,
                match.TransactionId,
                SelectedByDefault: rowStatus == "new"));
        }

        // The preview carries the import account id and the currency, and CommitAsync reads the
        // account id back from it. The currency actually used on commit is looked up again from
        // the database.
        return new BankImportPreview(
            Guid.NewGuid().ToString("D"),
            financialAccountId,
            currency,
            Truncate(Path.GetFileName(filePath), 255),
            new BankImportPreviewStats(parsedRows.Count, newRows, likelyExistingRows, replacedRows),
            previewRows);
    }

    /// <summary>
    /// Works from the preview the caller sends back; the file is not parsed or matched again. Edit
    /// permission comes from authorization.RequireEdit. All validation, including the contribution
    /// limits, runs before the database transaction starts, so rejected input leaves the data
    /// untouched.
    /// </summary>
    public async Task<BankImportCommitResult> CommitAsync(
        BankImportPreview preview,
        IReadOnlyList<string> selectedRowKeys,
        IReadOnlyList<BankImportAssignment> assignments,
        IReadOnlyList<string>? overwriteRowKeys = null,
        CancellationToken cancellationToken = default)
    {
        AuthorizedEditor editor = authorization.RequireEdit();
        AuthenticatedUser user = editor.User;
        long accountId = accountScope.CurrentAccountId
            ?? throw new InvalidOperationException("Brak wybranego konta organizacyjnego.");

        await AssertPfAccountAsync(preview.FinancialAccountId, cancellationToken);

        // Keys compare case-insensitively, matching the dictionaries built below.
        HashSet<string> selectedKeys = selectedRowKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        HashSet<string> overwriteKeys = (overwriteRowKeys ?? [])
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A row is created only if it is both selected and still "new". Selecting a
        // likely_existing row without listing it for overwrite has no effect. Because the statuses
        // differ, the create and overwrite lists can never share a row.
        List<BankImportPreviewRow> createRows = preview.Rows
            .Where(row => selectedKeys.Contains(row.RowKey) && row.MatchStatus == "new")
            .ToList();

        // An overwrite needs a likely_existing row with a positive matched id. Keys pointing at
        // new rows are ignored here.
        List<BankImportPreviewRow> overwriteRows = preview.Rows
            .Where(row => overwriteKeys.Contains(row.RowKey)
                && row.MatchStatus == "likely_existing"
                && row.MatchedTransactionId is > 0)
            .ToList();

        // Fails when nothing actionable remains after filtering, even if some keys were passed in.
        if (createRows.Count == 0 && overwriteRows.Count == 0)
        {
            throw new BankImportException(
                "rows",
                "Zaznacz co najmniej jedną nową transakcję do importu lub nadpisanie duplikatu.");
        }

        // When several assignments share a row key (case-insensitively), the last one wins. For
        // example, two entries for "r5" resolve to the second.
        Dictionary<string, BankImportAssignment> assignmentByRow = assignments
            .GroupBy(item => item.RowKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);

        await using BranotoDbContext context = await dbContextFactory.CreateDbContextAsync(cancellationToken);

        // Only active categories are loaded, so an assignment naming an inactive category fails as
        // not found in ResolveAssignment.
        Dictionary<int, FinancialCategory> categories = await context.FinancialCategories
            .AsNoTracking()
            .Where(category => category.IsActive)
            .ToDictionaryAsync(category => category.Id, cancellationToken);

        // Currencies of all active accounts are normalized the same way as in
        // GetAccountCurrencyAsync: blank becomes PLN, and anything else is trimmed and
        // upper-cased. The ids are widened to long to match the long account ids used below.
        Dictionary<long, string> accountCurrencies = await context.FinancialAccounts
            .AsNoTracking()
            .Where(account => account.IsActive)
            .ToDictionaryAsync(
                account => (long)account.Id,
                account => string.IsNullOrWhiteSpace(account.Currency)
                    ? "PLN"
                    : account.Currency.Trim().ToUpperInvariant(),
                cancellationToken);

        // Only portfolios of the current organization account count as valid transfer targets.
        HashSet<int> validPortfolioIds = (await context.InvestPortfolios
            .AsNoTracking()
            .Where(portfolio => portfolio.OrganizationAccountId == accountId)
            .Select(portfolio => portfolio.Id)
            .ToListAsync(cancellationToken))
            .ToHashSet();

        long importAccountId = preview.FinancialAccountId;
        // Checks the import account again among active accounts. Its normalized currency becomes
        // the currency of every transaction created or overwritten below.
        if (!accountCurrencies.TryGetValue(importAccountId, out string? importCurrency))
            throw new BankImportException("pf_account_id", "Nie znaleziono aktywnego konta PF.");

        // Resolves every row before any write. One missing or invalid assignment aborts the whole
        // commit with an error keyed "assignments.<rowKey>..." and leaves nothing changed.
        List<BankImportPreviewRow> allCommitRows = createRows.Concat(overwriteRows).ToList();
        Dictionary<string, ResolvedImport> mappedByRow = new(StringComparer.OrdinalIgnoreCase);
        foreach (BankImportPreviewRow row in allCommitRows)
        {
            if (!assignmentByRow.TryGetValue(row.RowKey, out BankImportAssignment? assignment))
                throw new BankImportException($"assignments.{row.RowKey}", "Brak przypisania dla importowanej transakcji.");

            mappedByRow[row.RowKey] = ResolveAssignment(
                row,
                assignment,
                importAccountId,
                importCurrency,
                accountCurrencies,
                validPortfolioIds,
                categories);
        }

        // Checks contribution limits per row while still outside the transaction. For overwrites,
        // the matched transaction is excluded so its own current amount is not counted; new rows
        // pass a null id.
        foreach (BankImportPreviewRow row in allCommitRows)
        {
            ResolvedImport mapped = mappedByRow[row.RowKey];
            if (mapped.DestinationPortfolioId is > 0)
            {
                try
                {
                    await transactionStore.AssertContributionLimitAsync(
                        accountId,
                        mapped.DestinationPortfolioId.Value,
                        row.TransactionDate,
                        row.Amount,
                        excludeTransactionId: row.MatchedTransactionId,
                        cancellationToken: cancellationToken);
                }
                catch (TransactionValidationException ex)
                {
                    // Re-raises the store's validation message under the row's portfolio field
                    // key, so the caller can attach it to that input.
                    throw new BankImportException(
                        $"assignments.{row.RowKey}.to_portfolio_id",
                        ex.Message);
                }
            }
        }

        // One timestamp is used for every CreatedAt and UpdatedAt in this commit and for the
        // cashflow and metrics sync.
        DateTimeOffset now = timeProvider.GetUtcNow();
        DateTime nowUtc = now.UtcDateTime;
        var importedCount = 0;
        var replacedCount = 0;
        var skippedItems = new List<BankImportSkippedItem>();
        // The first set tracks matched ids already overwritten in this commit. The list and set
        // after it collect transactions and portfolios that need cashflow sync and metric refresh
        // after saving.
        HashSet<long> usedOverwriteTargets = [];
        List<FinancialTransaction> portfolioTransactions = [];
        HashSet<int> investPortfolioIds = [];

        // Both saves, the cashflow sync and the metric refresh run inside this transaction. The
        // catch block rolls back and rethrows, so a failure at any step undoes the rows already
        // added.
        await using var dbTransaction = await context.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            foreach (BankImportPreviewRow row in createRows)
            {
                ResolvedImport mapped = mappedByRow[row.RowKey];
                // Re-checks for an exact duplicate at commit time, because data may have changed
                // since the preview. The query goes to the database, so rows added earlier in this
                // loop but not yet saved are not counted.
                bool duplicateExists = await ExistsDuplicateAsync(
                    context,
                    importAccountId,
                    mapped,
                    row,
                    cancellationToken);

                if (duplicateExists)
                {
                    skippedItems.Add(ToSkippedItem(row, importCurrency, SkipReasonDuplicate));
                    continue;
                }

                // New rows take date, amount, payee and description from the preview and accounts,
                // type and category from the resolved assignment. The "import:bank" tag marks them
                // as imported.
                var transaction = new FinancialTransaction
                {
                    FinancialAccountId = mapped.SourceAccountId,
                    DestinationFinancialAccountId = mapped.DestinationAccountId,
                    DestinationPortfolioId = mapped.DestinationPortfolioId,
                    TransactionDate = row.TransactionDate,
                    Type = mapped.Type,
                    Amount = row.Amount,
                    Currency = importCurrency,
                    Payee = row.Payee,
                    Description = row.Description,
                    Tags = "import:bank",
                    CategoryId = mapped.CategoryId,
                    OrganizationAccountId = accountId,
                    UserId = user.Id,
                    CreatedAt = nowUtc,
                    UpdatedAt = nowUtc,
                };

                // Runs on each new transaction before it is added to the context, and again on
                // each overwritten one below.
                await LoanRepaymentSync.SyncTransactionAsync(context, transaction, cancellationToken);
                context.FinancialTransactions.Add(transaction);

                // Only transfers into a portfolio are collected for the cashflow sync that runs
                // after the first save.
                if (mapped.DestinationPortfolioId is > 0)
                {
                    portfolioTransactions.Add(transaction);
                    investPortfolioIds.Add(mapped.DestinationPortfolioId.Value);
                }

                importedCount++;
            }

            foreach (BankImportPreviewRow row in overwriteRows)
            {
                // HashSet.Add returns false on a repeat, so a second overwrite row pointing at the
                // same transaction is skipped rather than applied twice.
                if (!usedOverwriteTargets.Add(row.MatchedTransactionId!.Value))
                {
                    skippedItems.Add(ToSkippedItem(row, importCurrency, SkipReasonOverwriteAlreadyUsed));
                    continue;
                }

                // Loaded with tracking so the assignments below are saved. The transaction must
                // still involve the import account as source or destination; otherwise the row is
                // skipped as missing.
                FinancialTransaction? existing = await context.FinancialTransactions
                    .FirstOrDefaultAsync(
                        txn => txn.Id == row.MatchedTransactionId!.Value
                            && (txn.FinancialAccountId == importAccountId
                                || txn.DestinationFinancialAccountId == importAccountId),
                        cancellationToken);

                if (existing == null)
                {
                    skippedItems.Add(ToSkippedItem(row, importCurrency, SkipReasonOverwriteMissing));
                    continue;
                }

                ResolvedImport mapped = mappedByRow[row.RowKey];
                // Kept before the fields are overwritten, so a transfer moving away from a
                // portfolio still refreshes the old portfolio's cash flow and metrics.
                int? priorPortfolioId = existing.DestinationPortfolioId;

                // Every imported field replaces the stored one. CreatedAt, UserId and
                // OrganizationAccountId keep their original values.
                existing.FinancialAccountId = mapped.SourceAccountId;
                existing.DestinationFinancialAccountId = mapped.DestinationAccountId;
                existing.DestinationPortfolioId = mapped.DestinationPortfolioId;
                existing.TransactionDate = row.TransactionDate;
                existing.Type = mapped.Type;
                existing.Amount = row.Amount;
                existing.Currency = importCurrency;
                existing.Payee = row.Payee;
                existing.Description = row.Description;
                existing.CategoryId = mapped.CategoryId;
                // The FX fields are cleared because the resolved transfer always has matching
                // currencies, so a rate or destination amount from before no longer applies.
                existing.FxRate = null;
                existing.DestinationAmount = null;
                existing.DestinationCurrency = null;
                existing.UpdatedAt = nowUtc;

                // Appends the tag only when it is missing, using a case-insensitive substring
                // test. For example, "manual" becomes "manual,import:bank", while "Import:Bank" is
                // left unchanged.
                if (string.IsNullOrWhiteSpace(existing.Tags)
                    || !existing.Tags.Contains("import:bank", StringComparison.OrdinalIgnoreCase))
                {
                    existing.Tags = string.IsNullOrWhiteSpace(existing.Tags)
                        ? "import:bank"
                        : $"{existing.Tags},import:bank";
                }

                await LoanRepaymentSync.SyncTransactionAsync(context, existing, cancellationToken);

                // Included when either the new or the old portfolio is set. For example, a
                // transfer retargeted from portfolio 4 to a bank account still queues portfolio 4
                // for refresh.
                if (mapped.DestinationPortfolioId is > 0 || priorPortfolioId is > 0)
                {
                    portfolioTransactions.Add(existing);
                    if (priorPortfolioId is > 0)
                        investPortfolioIds.Add(priorPortfolioId.Value);
                    if (mapped.DestinationPortfolioId is > 0)
                        investPortfolioIds.Add(mapped.DestinationPortfolioId.Value);
                }

                replacedCount++;
            }

            // The first save persists all inserts and updates, so the cashflow sync below works on
            // saved transactions.
            await context.SaveChangesAsync(cancellationToken);

            // Each collected transaction is synced on its own, in the order the rows were
            // processed.
            foreach (FinancialTransaction transaction in portfolioTransactions)
            {
                await InvestCashflowSync.SyncPfTransferAsync(context, transaction, nowUtc, cancellationToken);
            }

            // The second save and the metric refresh happen only when a portfolio was involved;
            // plain imports finish after one save.
            if (portfolioTransactions.Count > 0)
            {
                await context.SaveChangesAsync(cancellationToken);
                await RefreshInvestPortfolioMetricsAsync(
                    context,
                    investPortfolioIds,
                    nowUtc,
                    cancellationToken);
            }

            await dbTransaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await dbTransaction.RollbackAsync(cancellationToken);
            throw;
        }

        // The skipped count equals the number of entries in the list, so it always agrees with the
        // returned details.
        return new BankImportCommitResult(importedCount, skippedItems.Count, replacedCount)
        {
            SkippedItems = skippedItems,
        };
    }

    /// <summary>
    /// Transfers go to ResolveTransferAssignment. Other rows need a positive id of an active
    /// category whose Kind equals the row type, compared case-insensitively. For example, an
    /// EXPENSE row with an "income" category is rejected. The row's own type is kept unchanged.
    /// </summary>
    private static ResolvedImport ResolveAssignment(
        BankImportPreviewRow row,
        BankImportAssignment assignment,
        long importAccountId,
        string importCurrency,
        IReadOnlyDictionary<long, string> accountCurrencies,
        IReadOnlySet<int> validPortfolioIds,
        IReadOnlyDictionary<int, FinancialCategory> categories)
    {
        if (assignment.IsTransfer)
        {
            return ResolveTransferAssignment(
                row,
                assignment,
                importAccountId,
                importCurrency,
                accountCurrencies,
                validPortfolioIds);
        }

        if (assignment.CategoryId is null or <= 0)
        {
            throw new BankImportException(
                $"assignments.{row.RowKey}.category_id",
                "Wymagana kategoria dla każdej importowanej transakcji.");
        }

        // Categories holds only active ones, so an inactive or unknown id both end here.
        if (!categories.TryGetValue(assignment.CategoryId.Value, out FinancialCategory? category))
        {
            throw new BankImportException(
                $"assignments.{row.RowKey}.category_id",
                "Nie znaleziono kategorii.");
        }

        if (!string.Equals(category.Kind, row.Type, StringComparison.OrdinalIgnoreCase))
        {
            throw new BankImportException(
                $"assignments.{row.RowKey}.category_id",
                "Kategoria nie pasuje do typu transakcji.");
        }

        return new ResolvedImport(
            row.Type,
            SourceAccountId: importAccountId,
            DestinationAccountId: null,
            DestinationPortfolioId: null,
            CategoryId: assignment.CategoryId.Value);
    }

    /// <summary>
    /// For an EXPENSE row, money leaves the import account for exactly one target, either another
    /// account or a portfolio. For an INCOME row, the account given in
    /// DestinationFinancialAccountId becomes the source and the import account the destination.
    /// Other row types cannot be transfers, and ids of zero or below count as not given.
    /// </summary>
    private static ResolvedImport ResolveTransferAssignment(
        BankImportPreviewRow row,
        BankImportAssignment assignment,
        long importAccountId,
        string importCurrency,
        IReadOnlyDictionary<long, string> accountCurrencies,
        IReadOnlySet<int> validPortfolioIds)
    {
        long? destinationAccountId = assignment.DestinationFinancialAccountId is > 0
            ? assignment.DestinationFinancialAccountId
            : null;

        int? destinationPortfolioId = assignment.DestinationPortfolioId is > 0
            ? assignment.DestinationPortfolioId
            : null;

        if (string.Equals(row.Type, "EXPENSE", StringComparison.OrdinalIgnoreCase))
        {
            if (!destinationAccountId.HasValue && !destinationPortfolioId.HasValue)
            {
                throw new BankImportException(
                    $"assignments.{row.RowKey}.destination",
                    "Wymagane konto docelowe lub portfel dla transferu.");
            }

            // Giving both an account and a portfolio is rejected, so an outgoing transfer has a
            // single target.
            if (destinationAccountId.HasValue && destinationPortfolioId.HasValue)
            {
                throw new BankImportException(
                    $"assignments.{row.RowKey}.destination",
                    "Wybierz konto docelowe albo portfel inwestycyjny.");
            }

            // A transfer from the import account to itself is rejected.
            if (destinationAccountId.HasValue && destinationAccountId.Value == importAccountId)
            {
                throw new BankImportException(
                    $"assignments.{row.RowKey}.destination",
                    "Konto docelowe nie może być kontem importu.");
            }

            if (destinationAccountId.HasValue)
            {
                // The target must be an active account, since accountCurrencies holds only active
                // ones, and it must share the import currency. A portfolio target gets no currency
                // check.
                if (!accountCurrencies.TryGetValue(destinationAccountId.Value, out string? destCurrency))
                {
                    throw new BankImportException(
                        $"assignments.{row.RowKey}.destination",
                        "Nie znaleziono konta docelowego.");
                }

                AssertSameCurrency(row.RowKey, importCurrency, destCurrency);
            }

            // The portfolio must belong to the current organization account, per
            // validPortfolioIds.
            if (destinationPortfolioId.HasValue && !validPortfolioIds.Contains(destinationPortfolioId.Value))
            {
                throw new BankImportException(
                    $"assignments.{row.RowKey}.to_portfolio_id",
                    "Nie znaleziono portfela docelowego.");
            }

            // The type becomes "TRANSFER" and the category is cleared, whatever category the
            // assignment carried.
            return new ResolvedImport(
                "TRANSFER",
                SourceAccountId: importAccountId,
                DestinationAccountId: destinationAccountId,
                DestinationPortfolioId: destinationPortfolioId,
                CategoryId: null);
        }

        if (string.Equals(row.Type, "INCOME", StringComparison.OrdinalIgnoreCase))
        {
            // Incoming money can only come from an account, so a portfolio here is an error.
            if (destinationPortfolioId.HasValue)
            {
                throw new BankImportException(
                    $"assignments.{row.RowKey}.destination",
                    "Dla uznania wybierz konto źródłowe (nie portfel).");
            }

            if (!destinationAccountId.HasValue)
            {
                throw new BankImportException(
                    $"assignments.{row.RowKey}.destination",
                    "Wymagane konto źródłowe dla transferu przychodzącego.");
            }

            if (destinationAccountId.Value == importAccountId)
            {
                throw new BankImportException(
                    $"assignments.{row.RowKey}.destination",
                    "Konto źródłowe nie może być kontem importu.");
            }

            if (!accountCurrencies.TryGetValue(destinationAccountId.Value, out string? sourceCurrency))
            {
                throw new BankImportException(
                    $"assignments.{row.RowKey}.destination",
                    "Nie znaleziono konta źródłowego.");
            }

            AssertSameCurrency(row.RowKey, importCurrency, sourceCurrency);

            // The roles are swapped here: the chosen account becomes the source and the import
            // account the destination. ExistsDuplicateAsync detects this shape to pick its query.
            return new ResolvedImport(
                "TRANSFER",
                SourceAccountId: destinationAccountId.Value,
                DestinationAccountId: importAccountId,
                DestinationPortfolioId: null,
                CategoryId: null);
        }

        // Reached for any row type other than EXPENSE or INCOME, compared case-insensitively.
        throw new BankImportException(
            $"assignments.{row.RowKey}.type",
            "Transfer można oznaczyć tylko dla przychodu lub wydatku.");
    }

    /// <summary>
    /// Both values come from accountCurrencies, which are already trimmed and upper-cased, so the
    /// ignore-case compare is only a safeguard. Different currencies must be handled in the
    /// transaction editor instead.
    /// </summary>
    private static void AssertSameCurrency(string rowKey, string left, string right)
    {
        if (!string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
        {
            throw new BankImportException(
                $"assignments.{rowKey}.currency",
                "Waluty kont muszą być zgodne (kurs FX ustaw w edytorze transakcji).");
        }
    }

    /// <summary>
    /// Looks for an exact match, unlike the fuzzy preview match: same date, type, amount and
    /// description, with payee not compared. Incoming transfers are matched on source and
    /// destination together; every other shape is matched on the source account, which is the
    /// import account for expenses, income and outgoing transfers.
    /// </summary>
    private static async Task<bool> ExistsDuplicateAsync(
        BranotoDbContext context,
        long importAccountId,
        ResolvedImport mapped,
        BankImportPreviewRow row,
        CancellationToken cancellationToken)
    {
        // True only for the incoming transfer shape built in ResolveTransferAssignment, where the
        // import account is the destination and another account is the source.
        if (mapped.Type == "TRANSFER" && mapped.DestinationAccountId == importAccountId
            && mapped.SourceAccountId != importAccountId)
        {
            return await context.FinancialTransactions.AnyAsync(
                txn => txn.FinancialAccountId == mapped.SourceAccountId
                    && txn.DestinationFinancialAccountId == importAccountId
                    && txn.TransactionDate == row.TransactionDate
                    && txn.Type == "TRANSFER"
                    && txn.Amount == row.Amount
                    && txn.Description == row.Description,
                cancellationToken);
        }

        // Outgoing transfers also land here, so their destination account or portfolio plays no
        // part in the duplicate test.
        return await context.FinancialTransactions.AnyAsync(
            txn => txn.FinancialAccountId == mapped.SourceAccountId
                && txn.TransactionDate == row.TransactionDate
                && txn.Type == mapped.Type
                && txn.Amount == row.Amount
                && txn.Description == row.Description,
            cancellationToken);
    }

    /// <summary>
    /// Distinct lets a portfolio id appearing more than once be refreshed only once. Ids with no
    /// portfolio row left are skipped silently.
    /// </summary>
    private static async Task RefreshInvestPortfolioMetricsAsync(
        BranotoDbContext context,
        IEnumerable<int> portfolioIds,
        DateTime now,
        CancellationToken cancellationToken)
    {
        foreach (int portfolioId in portfolioIds.Distinct())
        {
            InvestPortfolio? portfolio = await context.InvestPortfolios
                .FirstOrDefaultAsync(x => x.Id == portfolioId, cancellationToken);

            if (portfolio != null)
                await PortfolioMetricsEngine.RefreshPortfolioAsync(context, portfolio, now, cancellationToken);
        }
    }

    /// <summary>
    /// Copies the row's display fields with the import currency and the reason, for reporting
    /// skipped rows back to the caller.
    /// </summary>
    private static BankImportSkippedItem ToSkippedItem(
        BankImportPreviewRow row,
        string currency,
        string reason) =>
        new(row.RowNo, row.TransactionDate, row.Amount, currency, row.Payee, row.Description, reason);

    /// <summary>
    /// Checks run in a fixed order: the path exists, the extension is .xlsx, the size is under the
    /// limit, and only then is the workbook read. An IOException gets a message asking to close the
    /// file in another program, and any other reader failure becomes a generic error. The exception
    /// filter lets a BankImportException pass through unchanged.
    /// </summary>
    private static List<BankImportParsedRow> ParseFile(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            throw new BankImportException("file", "Nie udało się odczytać pliku.");

        if (!string.Equals(Path.GetExtension(filePath), ".xlsx", StringComparison.OrdinalIgnoreCase))
            throw new BankImportException("file", "Obsługiwany format: .xlsx (wyciąg bankowy).");

        var info = new FileInfo(filePath);
        if (info.Length > MaxFileBytes)
            throw new BankImportException("file", "Plik za duży (max 6 MB).");

        IReadOnlyList<IReadOnlyList<string>> rows;
        try
        {
            rows = SimpleXlsxReader.ReadRows(filePath);
        }
        catch (IOException)
        {
            throw new BankImportException(
                "file",
                "Nie udało się odczytać pliku XLSX — zamknij go w Excelu (lub innym programie) i spróbuj ponownie.");
        }
        catch (Exception exception) when (exception is not BankImportException)
        {
            throw new BankImportException("file", "Nie udało się wczytać pliku XLSX.");
        }

        // At least two sheet rows are needed: one to hold a header and one for data.
        if (rows.Count < 2)
            throw new BankImportException("file", "Plik wygląda na pusty / bez danych.");

        // A negative index means no supported header layout was found; the message lists the two
        // recognized statement formats.
        int headerIndex = BankStatementRowParser.FindHeaderRow(rows);
        if (headerIndex < 0)
        {
            throw new BankImportException(
                "file",
                "Nie rozpoznano formatu wyciągu. Obsługiwane: Millennium (Data transakcji, Opis, Obciążenia/Uznania) "
                + "oraz PKO BP (Data operacji, Kwota, Opis transakcji).");
        }

        Dictionary<string, int?> columnMap = BankStatementRowParser.MapHeaders(rows[headerIndex]);
        List<BankImportParsedRow> parsed = [];

        // Rows after the header are parsed with a 1-based row number. For example, a header at
        // index 3 makes the first data row number 5. Empty rows are skipped, and rows the parser
        // returns as null are dropped.
        for (var index = headerIndex + 1; index < rows.Count; index++)
        {
            IReadOnlyList<string> row = rows[index];
            if (row.Count == 0)
                continue;

            BankImportParsedRow? transaction = BankStatementRowParser.ParseRow(row, columnMap, index + 1);
            if (transaction != null)
                parsed.Add(transaction);
        }

        // Throwing here ensures callers never receive an empty list.
        if (parsed.Count == 0)
            throw new BankImportException("file", "Nie znaleziono transakcji do importu w pliku.");

        return parsed;
    }

    /// <summary>
    /// Loads only transactions whose source account is the import account, so incoming transfers
    /// recorded on another account are never candidates. Results come newest first, and that order
    /// decides which candidate wins in MatchExisting's FirstOrDefault.
    /// </summary>
    private async Task<List<ExistingTxn>> LoadExistingTransactionsAsync(
        int financialAccountId,
        IReadOnlyList<BankImportParsedRow> parsedRows,
        CancellationToken cancellationToken)
    {
        // Widens the parsed date range by DateWindowDays, so candidates for the loose ±3-day match
        // at either edge are included.
        DateOnly minDate = parsedRows.Min(row => row.TransactionDate).AddDays(-DateWindowDays);
        DateOnly maxDate = parsedRows.Max(row => row.TransactionDate).AddDays(DateWindowDays);

        await using BranotoDbContext context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await context.FinancialTransactions
            .AsNoTracking()
            .Where(txn => txn.FinancialAccountId == financialAccountId
                && txn.TransactionDate >= minDate
                && txn.TransactionDate <= maxDate)
            .OrderByDescending(txn => txn.TransactionDate)
            .Select(txn => new ExistingTxn(
                txn.Id,
                txn.TransactionDate,
                txn.Type,
                txn.Amount,
                txn.Payee,
                txn.Description))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Buckets keep the load order, newest date first, so matching within a bucket prefers more
    /// recent transactions.
    /// </summary>
    private static Dictionary<string, List<ExistingTxn>> IndexExistingTransactions(
        IEnumerable<ExistingTxn> existing)
    {
        var index = new Dictionary<string, List<ExistingTxn>>(StringComparer.OrdinalIgnoreCase);

        foreach (ExistingTxn txn in existing)
        {
            string key = BuildAmountKey(txn.Type, txn.Amount);
            if (!index.TryGetValue(key, out List<ExistingTxn>? bucket))
            {
                bucket = [];
                index[key] = bucket;
            }

            bucket.Add(txn);
        }

        return index;
    }

    /// <summary>
    /// A row matches only candidates with the same type and amount key that no earlier row has
    /// claimed. It first tries the same date with similarity of at least 0.55 (high confidence),
    /// then any date within three days with similarity of at least 0.5 (medium). A same-date
    /// candidate scoring between 0.5 and 0.55 can still match in the second pass. The winner is
    /// claimed so later rows cannot reuse it.
    /// </summary>
    private static MatchInfo MatchExisting(
        IReadOnlyDictionary<string, List<ExistingTxn>> existingIndex,
        BankImportParsedRow row,
        HashSet<long> claimedMatches)
    {
        string key = BuildAmountKey(row.Type, row.Amount);
        if (!existingIndex.TryGetValue(key, out List<ExistingTxn>? candidates) || candidates.Count == 0)
            return MatchInfo.New();

        List<ExistingTxn> available = candidates
            .Where(txn => !claimedMatches.Contains(txn.Id))
            .ToList();

        if (available.Count == 0)
            return MatchInfo.New();

        ExistingTxn? exact = available.FirstOrDefault(txn =>
            txn.TransactionDate == row.TransactionDate
            && DescriptionSimilarity(
                   txn.Description,
                   txn.Payee,
                   row.Description,
                   row.Payee) >= 0.55);

        if (exact != null)
        {
            claimedMatches.Add(exact.Id);
            return MatchInfo.Likely(exact, "high", "Ta sama data, kwota i podobny opis.");
        }

        ExistingTxn? loose = available.FirstOrDefault(txn =>
            Math.Abs(txn.TransactionDate.DayNumber - row.TransactionDate.DayNumber) <= DateWindowDays
            && DescriptionSimilarity(
                   txn.Description,
                   txn.Payee,
                   row.Description,
                   row.Payee) >= 0.5);

        if (loose != null)
        {
            claimedMatches.Add(loose.Id);
            return MatchInfo.Likely(loose, "medium", "Ta sama kwota i bliska data z podobnym opisem.");
        }

        return MatchInfo.New();
    }

    /// <summary>
    /// Normalizes all four texts, then scores payee and description separately. When both scores
    /// are positive, payee weighs three quarters: payee 1.0 and description 0.4 give 0.75 + 0.1 =
    /// 0.85. If either score is zero, the larger one is used, so description 0.6 alone gives 0.6.
    /// </summary>
    private static double DescriptionSimilarity(
        string? existingDescription,
        string? existingPayee,
        string? importDescription,
        string? importPayee)
    {
        string existingPayeeNorm = BankStatementRowParser.NormalizeMatchText(existingPayee);
        string importPayeeNorm = BankStatementRowParser.NormalizeMatchText(importPayee);
        string existingDescNorm = BankStatementRowParser.NormalizeMatchText(existingDescription);
        string importDescNorm = BankStatementRowParser.NormalizeMatchText(importDescription);

        double payeeSim = TextPairSimilarity(existingPayeeNorm, importPayeeNorm);
        double descSim = TextPairSimilarity(existingDescNorm, importDescNorm);

        if (payeeSim > 0 && descSim > 0)
            return payeeSim * 0.75 + descSim * 0.25;

        return Math.Max(payeeSim, descSim);
    }

    /// <summary>
    /// Empty text scores 0 and equal text scores 1. When one text contains the other, the score is
    /// a fixed 0.85, whatever the length difference. Anything else falls back to the
    /// character-overlap ratio.
    /// </summary>
    private static double TextPairSimilarity(string left, string right)
    {
        if (left.Length == 0 || right.Length == 0)
            return 0;

        if (left == right)
            return 1;

        if (left.Contains(right, StringComparison.Ordinal)
            || right.Contains(left, StringComparison.Ordinal))
        {
            return 0.85;
        }

        return SimilarTextRatio(left, right);
    }

    /// <summary>
    /// Twice the shared character count over the combined length. For "abcd" and "abxd",
    /// SimilarText finds 3 shared characters, so the ratio is 6 / 8 = 0.75.
    /// </summary>
    private static double SimilarTextRatio(string left, string right)
    {
        if (left.Length == 0 && right.Length == 0)
            return 1;

        var similarCharacters = SimilarText(left, right);
        return 2.0 * similarCharacters / (left.Length + right.Length);
    }

    /// <summary>
    /// Finds the longest common substring, taking the first one found when lengths tie because of
    /// the strict greater-than. It then recurses on the parts to its left and right and adds their
    /// counts. For "abcd" and "abxd": "ab" gives 2, the right parts "cd" and "xd" give 1 for "d",
    /// and the total is 3. Each level's scan grows with the product of both lengths times the match
    /// length.
    /// </summary>
    private static int SimilarText(string first, string second)
    {
        var bestLength = 0;
        var bestFirstOffset = 0;
        var bestSecondOffset = 0;
        var firstLength = first.Length;
        var secondLength = second.Length;

        for (var firstOffset = 0; firstOffset < firstLength; firstOffset++)
        {
            for (var secondOffset = 0; secondOffset < secondLength; secondOffset++)
            {
                var length = 0;
                while (firstOffset + length < firstLength
                    && secondOffset + length < secondLength
                    && first[firstOffset + length] == second[secondOffset + length])
                {
                    length++;
                }

                if (length > bestLength)
                {
                    bestLength = length;
                    bestFirstOffset = firstOffset;
                    bestSecondOffset = secondOffset;
                }
            }
        }

        var matches = bestLength;
        // No shared character means no split point, so the recursion stops here.
        if (matches <= 0)
            return matches;

        // The left side is searched only when both strings have a prefix before the match;
        // otherwise one side would be empty.
        if (bestFirstOffset > 0 && bestSecondOffset > 0)
        {
            matches += SimilarText(
                first[..bestFirstOffset],
                second[..bestSecondOffset]);
        }

        // The right side likewise needs text left over in both strings after the matched run.
        if (bestFirstOffset + bestLength < firstLength
            && bestSecondOffset + bestLength < secondLength)
        {
            matches += SimilarText(
                first[(bestFirstOffset + bestLength)..],
                second[(bestSecondOffset + bestLength)..]);
        }

        return matches;
    }

    /// <summary>
    /// Passes only when an account with this id exists and is active; otherwise it throws the same
    /// error that CommitAsync raises for the import account.
    /// </summary>
    private async Task AssertPfAccountAsync(int financialAccountId, CancellationToken cancellationToken)
    {
        await using BranotoDbContext context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        bool exists = await context.FinancialAccounts
            .AsNoTracking()
            .AnyAsync(account => account.Id == financialAccountId && account.IsActive, cancellationToken);

        if (!exists)
            throw new BankImportException("pf_account_id", "Nie znaleziono aktywnego konta PF.");
    }

    /// <summary>
    /// Does not filter on IsActive, so callers check the account first. A missing or blank currency
    /// becomes PLN, and anything else is trimmed and upper-cased, matching the normalization in
    /// CommitAsync.
    /// </summary>
    private async Task<string> GetAccountCurrencyAsync(int financialAccountId, CancellationToken cancellationToken)
    {
        await using BranotoDbContext context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        string? currency = await context.FinancialAccounts
            .AsNoTracking()
            .Where(account => account.Id == financialAccountId)
            .Select(account => account.Currency)
            .FirstOrDefaultAsync(cancellationToken);

        return string.IsNullOrWhiteSpace(currency) ? "PLN" : currency.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Throws when nobody is logged in; the returned user is not used by the callers in this class.
    /// </summary>
    private AuthenticatedUser EnsureSession() =>
        userSession.CurrentUser ?? throw new InvalidOperationException("Wymagane zalogowanie.");

    /// <summary>
    /// Builds a culture-independent key from the upper-cased type and the amount with two decimals.
    /// For example, ("expense", 12.5m) gives "EXPENSE|12.50", so amounts that differ only beyond
    /// the second decimal share a key.
    /// </summary>
    private static string BuildAmountKey(string type, decimal amount) =>
        $"{type.ToUpperInvariant()}|{amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}";

    private static string Truncate(string value, int maxLength) =>
        value.Length <= maxLength ? value : value[..maxLength];

    /// <summary>
    /// The outcome of a checked assignment. For incoming transfers SourceAccountId is the other
    /// account, not the import account.
    /// </summary>
    private sealed record ResolvedImport(
        string Type,
        long SourceAccountId,
        long? DestinationAccountId,
        int? DestinationPortfolioId,
        int? CategoryId);

    /// <summary>
    /// Read-only projection of a stored transaction, holding only the fields matching needs plus
    /// the id that a match reports back.
    /// </summary>
    private sealed record ExistingTxn(
        long Id,
        DateOnly TransactionDate,
        string Type,
        decimal Amount,
        string? Payee,
        string? Description);

    /// <summary>
    /// The status strings are compared literally in PreviewAsync and CommitAsync, so they must stay
    /// "new" and "likely_existing".
    /// </summary>
    private sealed record MatchInfo(
        string Status,
        string? Confidence,
        string? Reason,
        long? TransactionId)
    {
        public static MatchInfo New() => new("new", null, null, null);

        public static MatchInfo Likely(ExistingTxn txn, string confidence, string reason) =>
            new("likely_existing", confidence, reason, txn.Id);
    }
}
