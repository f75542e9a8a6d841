/*
 * Keeps the current user's assets (real estate, vehicles, cash and other types) and combines them
 * with investment portfolios into a wealth overview with totals, a loan-to-value ratio and a
 * category breakdown. GetOverviewAsync loads the assets and values each one. A cash asset's value
 * comes from the balances of its linked financial accounts, converted into the asset's currency.
 * Any other asset's value is its estimate minus the outstanding amount of its loan. Eligible
 * portfolios are then appended when the user has "invest" access. SaveAsync runs ValidateAsync,
 * which blanks the fields that don't belong to the asset type, writes the entity and replaces its
 * account links in one transaction, then reads the result back through GetAsync. Each public
 * method opens and disposes its own context from the factory, so no tracked entities are kept
 * between calls.
 */
using NorlaVia.Application.Assets;
using NorlaVia.Application.Finance;
using NorlaVia.Application.Invest;
using NorlaVia.Application.Planner;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Assets;

public sealed class AssetService : IAssetService
{
    /// <summary>
    /// Portfolio account types that count towards wealth. Lookups ignore case, though callers
    /// upper-case first anyway. Both the hyphen and underscore spellings of IKZE-JDG are listed so
    /// either stored form matches. Portfolios of any other type are left out of the overview.
    /// </summary>
    private static readonly HashSet<string> WealthPortfolioTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "IKE",
        "IKZE",
        "IKZE-JDG",
        "IKZE_JDG",
        "PPK",
        "OBLIGACJE",
    };

    /// <summary>
    /// A factory rather than one context: each method creates its own short-lived context, so
    /// nothing tracked leaks between calls.
    /// </summary>
    private readonly IDbContextFactory<BranotoDbContext> _dbContextFactory;
    private readonly IAccountBalanceService _balanceService;
    private readonly INbpRatesService _nbpRatesService;
    private readonly ILoanService _loanService;
    private readonly IPermissionService _permissionService;
    private readonly IAccountScope _accountScope;
    private readonly IUserSession _userSession;
    private readonly TimeProvider _timeProvider;
    private readonly IAuthorizationService _authorization;

    public AssetService(
        IDbContextFactory<BranotoDbContext> dbContextFactory,
        IAccountBalanceService balanceService,
        INbpRatesService nbpRatesService,
        ILoanService loanService,
        IPermissionService permissionService,
        IAccountScope accountScope,
        IUserSession userSession,
        TimeProvider timeProvider,
        IAuthorizationService authorization)
    {
        _dbContextFactory = dbContextFactory;
        _balanceService = balanceService;
        _nbpRatesService = nbpRatesService;
        _loanService = loanService;
        _permissionService = permissionService;
        _accountScope = accountScope;
        _userSession = userSession;
        _timeProvider = timeProvider;
        _authorization = authorization;
    }

    /// <summary>
    /// Probes both asset tables with a one-row count. Any exception, such as a missing table,
    /// becomes false instead of propagating. It opens a separate context, so callers that already
    /// hold one open a second.
    /// </summary>
    public async Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        try
        {
            // Take(1) keeps the probe cheap. The count is discarded; only whether the query runs
            // matters.
            _ = await context.Assets.AsNoTracking().Take(1).CountAsync(cancellationToken);
            _ = await context.AssetPfAccounts.AsNoTracking().Take(1).CountAsync(cancellationToken);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Throws AssetValidationException with key "schema" when the asset tables don't answer, and
    /// InvalidOperationException when there is no user session. Otherwise it values every asset,
    /// adds eligible portfolios, and totals everything.
    /// </summary>
    public async Task<WealthOverview> GetOverviewAsync(CancellationToken cancellationToken = default)
    {
        EnsureSession();
        if (!await IsSchemaReadyAsync(cancellationToken))
        {
            throw new AssetValidationException("schema", "Brak tabel majątku w bazie (assets / asset_pf_accounts).");
        }

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // Id is the last tie-breaker so the order is deterministic. The list is re-sorted by net
        // value later, so this order survives only among items with equal net value.
        var assets = await context.Assets.AsNoTracking()
            .OrderBy(asset => asset.SortOrder)
            .ThenBy(asset => asset.Name)
            .ThenBy(asset => asset.Id)
            .ToListAsync(cancellationToken);

        // Only cash assets need linked-account lookups, because their value comes from balances
        // rather than EstimatedValue.
        var cashAssetIds = assets.Where(asset => IsCash(asset.AssetType)).Select(asset => asset.Id).ToList();
        var linked = await LoadLinkedAccountsAsync(context, cashAssetIds, cancellationToken);
        // Keyed by loan id. The map is empty when the loan schema is not ready, and then no asset
        // shows a loan amount.
        var loanOutstanding = await LoadLoanOutstandingMapAsync(cancellationToken);

        var items = new List<WealthItem>();
        // Items are built one at a time. Each cash asset awaits its balance and rate calls in
        // sequence.
        foreach (var asset in assets)
        {
            items.Add(await ToWealthItemAsync(asset, linked, loanOutstanding, cancellationToken));
        }

        // Portfolios appear only when the user has "invest" permission and both portfolio tables
        // answer. Failing either check silently yields an asset-only overview.
        var portfolioReady = await _permissionService.CanAccessAsync("invest", cancellationToken);
        if (portfolioReady)
        {
            portfolioReady = await IsPortfolioSchemaReadyAsync(context, cancellationToken);
        }

        if (portfolioReady)
        {
            items.AddRange(await LoadPortfolioItemsAsync(context, cancellationToken));
        }

        // Largest net value first. OrderByDescending is stable, so equal values keep the earlier
        // order: assets by sort order, then portfolios by name.
        items = items.OrderByDescending(item => item.NetValue).ToList();

        // Inactive items still count in the totals; only activeCount distinguishes them.
        var activeCount = items.Count(item => item.IsActive);
        var totalValue = Round(items.Sum(item => item.EstimatedValue));
        var netValue = Round(items.Sum(item => item.NetValue));
        var totalLoan = Round(items.Sum(item => item.LoanOutstanding ?? 0m));
        // Null when total value is effectively zero, which avoids dividing by zero. For example, a
        // total of 500000 and loans of 200000 give 40.00.
        decimal? loanToValuePercent = totalValue <= 0.0001m
            ? null
            : Math.Round(totalLoan / totalValue * 100m, 2, MidpointRounding.AwayFromZero);

        var summary = new WealthSummary(items.Count, activeCount, totalValue, netValue, totalLoan, loanToValuePercent, BuildStructure(items));
        return new WealthOverview(items, summary);
    }

    /// <summary>
    /// Collects the lists an asset form needs. The base currency is upper-cased and falls back to
    /// "PLN" when no account is selected or its BaseCurrency is null.
    /// </summary>
    public async Task<AssetFormOptions> GetFormOptionsAsync(CancellationToken cancellationToken = default)
    {
        EnsureSession();
        var currencies = await LoadCurrencyOptionsAsync(cancellationToken);
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        var accountId = _accountScope.CurrentAccountId;
        var baseCurrency = accountId is not null
            ? (await context.OrganizationAccounts.AsNoTracking()
                .Where(account => account.Id == _accountScope.CurrentAccountId)
                .Select(account => account.BaseCurrency)
                .FirstOrDefaultAsync(cancellationToken)) ?? "PLN"
            : "PLN";

        // When the loan schema is not ready the loan list stays empty, so the form still loads.
        // Only active loans are offered.
        var loans = new List<AssetLoanOption>();
        if (await _loanService.IsSchemaReadyAsync(cancellationToken))
        {
            var loanItems = await _loanService.ListAsync(cancellationToken);
            loans = loanItems
                .Where(loan => loan.IsActive)
                .Select(loan => new AssetLoanOption(loan.Id, FormatLoanLabel(loan.ProductName, loan.BankName, loan.Id)))
                .ToList();
        }

        var pfAccounts = await context.FinancialAccounts.AsNoTracking()
            .Where(account => account.IsActive)
            .OrderBy(account => account.Name)
            .ThenBy(account => account.Id)
            .Select(account => new AssetPfAccountOption(account.Id, account.Name, account.Type, account.Currency))
            .ToListAsync(cancellationToken);

        return new AssetFormOptions(
            AssetTypes.All,
            VehicleKinds.All,
            currencies,
            loans,
            pfAccounts,
            baseCurrency.ToUpperInvariant());
    }

    /// <summary>
    /// Returns null for an unknown id instead of throwing. SaveAsync calls it after committing and
    /// asserts the result is non-null.
    /// </summary>
    public async Task<AssetDetail?> GetAsync(long id, CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        var asset = await context.Assets.AsNoTracking().FirstOrDefaultAsync(item => item.Id == id, cancellationToken);
        if (asset is null)
        {
            return null;
        }

        var pfIds = await context.AssetPfAccounts.AsNoTracking()
            .Where(link => link.AssetId == id)
            .OrderBy(link => link.FinancialAccountId)
            .Select(link => link.FinancialAccountId)
            .ToListAsync(cancellationToken);

        // Only the 50 newest linked transactions are returned, newest first, with id breaking ties
        // within the same date.
        var linkedTxns = await context.FinancialTransactions.AsNoTracking()
            .Where(txn => txn.AssetId == id)
            .OrderByDescending(txn => txn.TransactionDate)
            .ThenByDescending(txn => txn.Id)
            .Take(50)
            .ToListAsync(cancellationToken);

        // Category and account names are fetched in two batched queries and matched in memory,
        // instead of one lookup per transaction.
        var categoryIds = linkedTxns.Where(txn => txn.CategoryId.HasValue).Select(txn => txn.CategoryId!.Value).Distinct().ToList();
        // Account ids are cast to int here and again on lookup below, so the dictionary keys and
        // the probe values match.
        var accountIds = linkedTxns.Where(txn => txn.FinancialAccountId.HasValue).Select(txn => (int)txn.FinancialAccountId!.Value).Distinct().ToList();

        var categories = await context.FinancialCategories.AsNoTracking()
            .Where(category => categoryIds.Contains(category.Id))
            .ToDictionaryAsync(category => category.Id, category => category.Name, cancellationToken);
        var accounts = await context.FinancialAccounts.AsNoTracking()
            .Where(account => accountIds.Contains(account.Id))
            .ToDictionaryAsync(account => account.Id, account => account.Name, cancellationToken);

        // The tasks are materialized first, so the projection, including PlannerPriorities.Label,
        // runs in memory.
        var completedTasks = (await context.PlannerTasks.AsNoTracking()
                .Where(task => task.AssetId == id && task.CompletedAt != null)
                .OrderByDescending(task => task.CompletedAt)
                .ThenByDescending(task => task.Id)
                .ToListAsync(cancellationToken))
            .Select(task => new PlannerCompletedTaskLink(
                task.Id,
                task.Title,
                task.CompletedAt!.Value,
                task.DueDate,
                PlannerPriorities.Label(task.Priority)))
            .ToList();

        var linked = linkedTxns.Select(txn =>
        {
            string? categoryName = null;
            string? accountName = null;
            // A category or account missing from its lookup leaves that name null instead of
            // failing the whole list.
            if (txn.CategoryId is { } categoryId)
            {
                categories.TryGetValue(categoryId, out categoryName);
            }

            if (txn.FinancialAccountId is { } finAccountId)
            {
                accounts.TryGetValue((int)finAccountId, out accountName);
            }

            return new AssetLinkedTransaction(
                txn.Id,
                txn.TransactionDate,
                txn.Type,
                txn.Amount,
                txn.Currency,
                txn.Payee,
                txn.Description,
                categoryName,
                accountName);
        }).ToList();

        return ToDetail(asset, pfIds, linked, completedTasks);
    }

    /// <summary>
    /// Edit authorization and the account id are checked first, then the draft is validated (which
    /// may query currencies, loans and accounts), and only then is the entity loaded or created. An
    /// Id that matches no asset raises AssetValidationException with key "id".
    /// </summary>
    public async Task<AssetDetail> SaveAsync(AssetDraft draft, CancellationToken cancellationToken = default)
    {
        var editor = _authorization.RequireEdit();
        var user = editor.User;
        var accountId = RequireAccountId();
        var validated = await ValidateAsync(draft, cancellationToken);

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var now = _timeProvider.GetUtcNow().UtcDateTime;

        Asset entity;
        // A draft with an Id updates that asset. A draft without one creates a new asset owned by
        // the current account and the editing user.
        if (validated.Id is { } id)
        {
            entity = await context.Assets.FirstOrDefaultAsync(item => item.Id == id, cancellationToken)
                ?? throw new AssetValidationException("id", "Składnik majątku nie istnieje.");
            Apply(entity, validated, now);
        }
        else
        {
            // Apply overwrites Name, AssetType and Currency right after this. The initializer
            // matters for ownership and CreatedAt, which Apply never sets.
            entity = new Asset
            {
                OrganizationAccountId = accountId,
                UserId = user.Id,
                Name = validated.Name,
                AssetType = validated.AssetType,
                Currency = validated.Currency,
                CreatedAt = now,
                UpdatedAt = now,
            };
            Apply(entity, validated, now);
            context.Assets.Add(entity);
        }

        // The first save assigns a new asset its generated id, which the link rows need. The
        // second save writes the links. The transaction ensures both commit or neither does.
        await using var tx = await context.Database.BeginTransactionAsync(cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
        await SyncPfAccountsAsync(context, entity.Id, validated.PfAccountIds, now, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);

        // The asset is re-read in a fresh context, so the caller gets the same shape as a normal
        // read, with links, transactions and completed tasks.
        return (await GetAsync(entity.Id, cancellationToken))!;
    }

    /// <summary>
    /// Deletion is refused while any financial transaction references the asset. The link rows and
    /// the asset are removed in a single SaveChanges.
    /// </summary>
    public async Task DeleteAsync(long id, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var entity = await context.Assets.FirstOrDefaultAsync(item => item.Id == id, cancellationToken)
            ?? throw new AssetValidationException("id", "Składnik majątku nie istnieje.");

        var inUse = await context.FinancialTransactions.AsNoTracking().AnyAsync(txn => txn.AssetId == id, cancellationToken);
        if (inUse)
        {
            throw new AssetValidationException("id", "Składnik majątku nie może być usunięty, ponieważ ma powiązane transakcje.");
        }

        var links = await context.AssetPfAccounts.Where(link => link.AssetId == id).ToListAsync(cancellationToken);
        context.AssetPfAccounts.RemoveRange(links);
        context.Assets.Remove(entity);
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Cash assets take their value from linked balances and never carry a loan. Other assets use
    /// EstimatedValue (0 when null) minus the outstanding loan, floored at zero. For example, an
    /// estimate of 300000 with 350000 outstanding gives a net of 0, not -50000. A LoanId missing
    /// from the map counts as no loan.
    /// </summary>
    private async Task<WealthItem> ToWealthItemAsync(
        Asset asset,
        IReadOnlyDictionary<long, IReadOnlyList<(int Id, string Currency)>> linked,
        IReadOnlyDictionary<long, decimal> loanOutstanding,
        CancellationToken cancellationToken)
    {
        if (IsCash(asset.AssetType))
        {
            var currency = NormalizeCurrency(asset.Currency);
            // A cash asset with no linked accounts sums an empty list and shows 0.
            var balance = await SumLinkedBalancesAsync(linked.GetValueOrDefault(asset.Id) ?? [], currency, cancellationToken);
            return new WealthItem(
                asset.Id,
                "asset",
                asset.Name,
                "CASH",
                TypeLabel("CASH", null),
                balance,
                balance,
                null,
                currency,
                asset.IsActive);
        }

        var estimated = asset.EstimatedValue ?? 0m;
        decimal? loan = null;
        if (asset.LoanId is { } loanId && loanOutstanding.TryGetValue(loanId, out var outstanding))
        {
            loan = outstanding;
        }

        var net = loan is null ? estimated : Math.Max(0m, estimated - loan.Value);
        return new WealthItem(
            asset.Id,
            "asset",
            asset.Name,
            asset.AssetType.ToUpperInvariant(),
            TypeLabel(asset.AssetType, null),
            estimated,
            net,
            loan,
            NormalizeCurrency(asset.Currency),
            asset.IsActive);
    }

    /// <summary>
    /// Reads all portfolios and metrics, keeps only types in WealthPortfolioTypes, and values each
    /// from its latest manual valuation or from the metric NAV.
    /// </summary>
    private static async Task<IReadOnlyList<WealthItem>> LoadPortfolioItemsAsync(
        BranotoDbContext context,
        CancellationToken cancellationToken)
    {
        var portfolios = await context.InvestPortfolios.AsNoTracking()
            .OrderBy(portfolio => portfolio.Name)
            .ToListAsync(cancellationToken);

        var metrics = await context.PortfolioMetrics.AsNoTracking()
            .ToDictionaryAsync(metric => metric.PortfolioId, cancellationToken);

        // Valuations are loaded only for portfolios that are both wealth types and manually
        // valued, which keeps that query narrow.
        var manualIds = portfolios
            .Where(portfolio =>
                WealthPortfolioTypes.Contains((portfolio.AccountType ?? string.Empty).Trim().ToUpperInvariant())
                && InvestAccountTypes.IsManualValuation(portfolio.AccountType ?? string.Empty))
            .Select(portfolio => portfolio.Id)
            .ToList();

        var manualLatest = await LoadLatestManualValuationsAsync(context, manualIds, cancellationToken);

        var items = new List<WealthItem>();
        foreach (var portfolio in portfolios)
        {
            var accountType = (portfolio.AccountType ?? string.Empty).Trim().ToUpperInvariant();
            if (!WealthPortfolioTypes.Contains(accountType))
            {
                continue;
            }

            decimal value;
            if (InvestAccountTypes.IsManualValuation(accountType))
            {
                // A manually valued portfolio with no valuation rows falls back to
                // InitialValueAmount, then to 0.
                value = manualLatest.TryGetValue(portfolio.Id, out var latest)
                    ? latest
                    : portfolio.InitialValueAmount ?? 0m;
            }
            else
            {
                // A portfolio without a metrics row is valued at 0.
                metrics.TryGetValue(portfolio.Id, out var metric);
                value = metric?.NavValue ?? 0m;
            }

            // Portfolios are always marked active and carry no loan. The same value serves as both
            // estimated and net.
            items.Add(new WealthItem(
                portfolio.Id,
                "portfolio",
                portfolio.Name,
                accountType,
                TypeLabel(accountType, "portfolio"),
                value,
                value,
                null,
                NormalizeCurrency(portfolio.BaseCurrency),
                true));
        }

        return items;
    }

    /// <summary>
    /// An empty id list returns at once without querying. Any exception while reading valuations
    /// gives an empty map, so manual portfolios fall back to their initial value.
    /// </summary>
    private static async Task<Dictionary<int, decimal>> LoadLatestManualValuationsAsync(
        BranotoDbContext context,
        List<int> portfolioIds,
        CancellationToken cancellationToken)
    {
        if (portfolioIds.Count == 0)
        {
            return new Dictionary<int, decimal>();
        }

        try
        {
            var rows = await context.PortfolioValuations.AsNoTracking()
                .Where(x => portfolioIds.Contains(x.PortfolioId))
                .Select(x => new { x.PortfolioId, x.YearMonth, x.ValueAmount })
                .ToListAsync(cancellationToken);

            // Choosing the latest value per portfolio is delegated to PortfolioMetricsEngine,
            // which receives (id, YearMonth, value) tuples.
            return Invest.PortfolioMetricsEngine.LatestManualValuations(
                rows.Select(x => (x.PortfolioId, x.YearMonth, x.ValueAmount)));
        }
        catch
        {
            return new Dictionary<int, decimal>();
        }
    }

    /// <summary>
    /// Maps each loan id to its outstanding amount. ToDictionary throws if the listing contains the
    /// same loan id twice.
    /// </summary>
    private async Task<IReadOnlyDictionary<long, decimal>> LoadLoanOutstandingMapAsync(CancellationToken cancellationToken)
    {
        if (!await _loanService.IsSchemaReadyAsync(cancellationToken))
        {
            return new Dictionary<long, decimal>();
        }

        var loans = await _loanService.ListAsync(cancellationToken);
        return loans.ToDictionary(loan => loan.Id, loan => loan.Outstanding);
    }

    /// <summary>
    /// For each cash asset id, returns its linked accounts ordered by account id, with normalized
    /// currencies. Assets without links get no entry, which the caller treats as an empty list.
    /// </summary>
    private static async Task<Dictionary<long, IReadOnlyList<(int Id, string Currency)>>> LoadLinkedAccountsAsync(
        BranotoDbContext context,
        List<long> cashAssetIds,
        CancellationToken cancellationToken)
    {
        var result = new Dictionary<long, IReadOnlyList<(int Id, string Currency)>>();
        if (cashAssetIds.Count == 0)
        {
            return result;
        }

        // The inner join drops links whose financial account row cannot be found.
        var rows = await context.AssetPfAccounts.AsNoTracking()
            .Join(
                context.FinancialAccounts.AsNoTracking(),
                link => link.FinancialAccountId,
                account => account.Id,
                (link, account) => new { link, account })
            .Where(x => cashAssetIds.Contains(x.link.AssetId))
            .OrderBy(x => x.link.FinancialAccountId)
            .Select(x => new { x.link.AssetId, x.account.Id, x.account.Currency })
            .ToListAsync(cancellationToken);

        foreach (var group in rows.GroupBy(row => row.AssetId))
        {
            result[group.Key] = group.Select(row => (row.Id, NormalizeCurrency(row.Currency))).ToList();
        }

        return result;
    }

    /// <summary>
    /// Same-currency balances are added as they are. Others are converted at the previous local
    /// day's rate: run on the 15th, it asks for rates as of the 14th. If a conversion throws, the
    /// raw balance is added in its own currency. The sum is rounded to 2 places.
    /// </summary>
    private async Task<decimal> SumLinkedBalancesAsync(
        IReadOnlyList<(int Id, string Currency)> accounts,
        string targetCurrency,
        CancellationToken cancellationToken)
    {
        decimal sum = 0m;
        // Local time, not UTC, decides which day counts as yesterday.
        var asOf = DateOnly.FromDateTime(_timeProvider.GetLocalNow().DateTime).AddDays(-1);

        foreach (var account in accounts)
        {
            var balance = await _balanceService.GetBalanceAsync(account.Id, cancellationToken);
            if (string.Equals(account.Currency, targetCurrency, StringComparison.OrdinalIgnoreCase))
            {
                sum += balance;
                continue;
            }

            try
            {
                var converted = await _nbpRatesService.ConvertAmountAsync(
                    balance,
                    account.Currency,
                    targetCurrency,
                    asOf,
                    cancellationToken);
                sum += converted.Amount;
            }
            catch
            {
                sum += balance;
            }
        }

        return Round(sum);
    }

    /// <summary>
    /// Throws AssetValidationException with a field key on the first problem found. Otherwise it
    /// returns a copy with the fields foreign to the type nulled. For example, a CASH draft loses
    /// its values, dates and loan, and a VEHICLE draft loses its address data.
    /// </summary>
    private async Task<AssetDraft> ValidateAsync(AssetDraft draft, CancellationToken cancellationToken)
    {
        // The name is trimmed, then rejected when empty or longer than 160 characters.
        var name = draft.Name?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new AssetValidationException("name", "Nazwa jest wymagana.");
        }

        if (name.Length > 160)
        {
            throw new AssetValidationException("name", "Nazwa jest zbyt długa (max 160).");
        }

        // The type is upper-cased before the membership check, so the later comparisons with
        // "VEHICLE", "CASH" and "REAL_ESTATE" can be exact.
        var assetType = (draft.AssetType ?? string.Empty).Trim().ToUpperInvariant();
        if (!AssetTypes.All.Contains(assetType, StringComparer.OrdinalIgnoreCase))
        {
            throw new AssetValidationException("asset_type", "Nieprawidłowy typ składnika.");
        }

        string? vehicleKind = null;
        // A vehicle kind is required only for vehicles; every other type stores null.
        if (assetType == "VEHICLE")
        {
            vehicleKind = (draft.VehicleKind ?? string.Empty).Trim().ToUpperInvariant();
            if (!VehicleKinds.All.Contains(vehicleKind, StringComparer.OrdinalIgnoreCase))
            {
                throw new AssetValidationException("vehicle_kind", "Rodzaj pojazdu jest wymagany.");
            }
        }

        var currency = NormalizeCurrency(draft.Currency);
        var currencyOptions = await LoadCurrencyOptionsAsync(cancellationToken);
        // NormalizeCurrency runs first, so "eur " becomes "EUR" and "EURO" becomes "PLN". The
        // result must then appear in the currency list.
        if (currencyOptions.Count > 0 && currencyOptions.All(option => !string.Equals(option.Code, currency, StringComparison.OrdinalIgnoreCase)))
        {
            throw new AssetValidationException("currency", "Waluta spoza słownika walut.");
        }

        long? loanId = null;
        decimal? estimated = null;
        decimal? purchase = null;
        IReadOnlyList<int> pfIds = [];

        // Cash assets keep only validated account links. Non-cash assets get an empty list, so
        // saving one removes any links it had.
        if (assetType == "CASH")
        {
            pfIds = await NormalizePfAccountIdsAsync(draft.PfAccountIds, cancellationToken);
        }
        else
        {
            // Zero or negative loan ids mean no loan. Membership in the loan list is checked only
            // when the loan schema is ready; otherwise the id is kept as given.
            if (draft.LoanId is { } loanDraftId && loanDraftId > 0)
            {
                loanId = draft.LoanId;
                if (await _loanService.IsSchemaReadyAsync(cancellationToken))
                {
                    var loans = await _loanService.ListAsync(cancellationToken);
                    if (loans.All(loan => loan.Id != loanId.Value))
                    {
                        throw new AssetValidationException("loan_id", "Wybrany kredyt nie należy do bieżącego konta.");
                    }
                }
            }

            estimated = draft.EstimatedValue;
            purchase = draft.PurchaseValue;
        }

        // The with expression keeps unlisted draft fields, such as Id, IsActive and SortOrder,
        // unchanged.
        return draft with
        {
            Name = name,
            AssetType = assetType,
            VehicleKind = vehicleKind,
            Description = NullIfEmpty(draft.Description),
            Currency = currency,
            EstimatedValue = estimated,
            ValueDate = assetType == "CASH" ? null : draft.ValueDate,
            PurchaseDate = assetType == "CASH" ? null : draft.PurchaseDate,
            PurchaseValue = purchase,
            LoanId = loanId,
            Address = assetType == "REAL_ESTATE" ? NullIfEmpty(draft.Address) : null,
            City = assetType == "REAL_ESTATE" ? NullIfEmpty(draft.City) : null,
            PostalCode = assetType == "REAL_ESTATE" ? NullIfEmpty(draft.PostalCode) : null,
            LandRegister = assetType == "REAL_ESTATE" ? NullIfEmpty(draft.LandRegister) : null,
            AreaSqm = assetType == "REAL_ESTATE" ? draft.AreaSqm : null,
            RoomsCount = assetType == "REAL_ESTATE" ? draft.RoomsCount : null,
            Floor = assetType == "REAL_ESTATE" ? NullIfEmpty(draft.Floor) : null,
            HasParking = assetType == "REAL_ESTATE" ? draft.HasParking : null,
            RegistrationNumber = assetType == "VEHICLE" ? NullIfEmpty(draft.RegistrationNumber) : null,
            VehicleCardNumber = assetType == "VEHICLE" ? NullIfEmpty(draft.VehicleCardNumber) : null,
            PfAccountIds = pfIds,
        };
    }

    /// <summary>
    /// Null input counts as empty. Non-positive ids and duplicates are dropped and the rest sorted,
    /// so [5, 0, 3, 5] becomes [3, 5]. Every remaining id must match a FinancialAccounts row, or
    /// the whole set is rejected.
    /// </summary>
    private async Task<IReadOnlyList<int>> NormalizePfAccountIdsAsync(IReadOnlyList<int> rawIds, CancellationToken cancellationToken)
    {
        var ids = (rawIds ?? [])
            .Where(id => id > 0)
            .Distinct()
            .OrderBy(id => id)
            .ToList();

        if (ids.Count == 0)
        {
            return ids;
        }

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var existing = await context.FinancialAccounts.AsNoTracking()
            .Where(account => ids.Contains(account.Id))
            .Select(account => account.Id)
            .ToListAsync(cancellationToken);

        if (existing.Count != ids.Count)
        {
            throw new AssetValidationException("pf_account_ids", "Wybrane konta nie należą do bieżącego konta organizacji.");
        }

        return existing.OrderBy(id => id).ToList();
    }

    /// <summary>
    /// Always returns at least one option. PLN is inserted first when the rates dictionary lacks
    /// it, and a failure or an unready schema yields PLN alone.
    /// </summary>
    private async Task<IReadOnlyList<AssetCurrencyOption>> LoadCurrencyOptionsAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (!await _nbpRatesService.IsSchemaReadyAsync(cancellationToken))
            {
                return [new AssetCurrencyOption("PLN", "Polski złoty")];
            }

            var rates = await _nbpRatesService.GetDictionaryAsync(cancellationToken);
            var options = rates
                .Select(rate => new AssetCurrencyOption(rate.Code.ToUpperInvariant(), rate.CurrencyName))
                .Where(option => !string.IsNullOrWhiteSpace(option.Code))
                .ToList();

            if (options.All(option => option.Code != "PLN"))
            {
                options.Insert(0, new AssetCurrencyOption("PLN", "Polski złoty"));
            }

            return options.Count > 0 ? options : [new AssetCurrencyOption("PLN", "Polski złoty")];
        }
        catch
        {
            return [new AssetCurrencyOption("PLN", "Polski złoty")];
        }
    }

    /// <summary>
    /// Replaces the links rather than diffing them. All existing links for the asset are removed
    /// and the given ids re-added with one timestamp, so link CreatedAt resets on every save.
    /// Changes are only staged here; the caller saves.
    /// </summary>
    private static async Task SyncPfAccountsAsync(
        BranotoDbContext context,
        long assetId,
        IReadOnlyList<int> pfAccountIds,
        DateTime now,
        CancellationToken cancellationToken)
    {
        var existing = await context.AssetPfAccounts.Where(link => link.AssetId == assetId).ToListAsync(cancellationToken);
        context.AssetPfAccounts.RemoveRange(existing);
        foreach (var accountId in pfAccountIds)
        {
            context.AssetPfAccounts.Add(new AssetPfAccount
            {
                AssetId = assetId,
                FinancialAccountId = accountId,
                CreatedAt = now,
            });
        }
    }

    /// <summary>
    /// Copies every editable field and stamps UpdatedAt. Id, ownership and CreatedAt are left
    /// alone.
    /// </summary>
    private static void Apply(Asset entity, AssetDraft draft, DateTime now)
    {
        entity.Name = draft.Name;
        entity.AssetType = draft.AssetType;
        entity.VehicleKind = draft.VehicleKind;
        entity.Description = draft.Description;
        entity.Currency = draft.Currency;
        entity.EstimatedValue = draft.EstimatedValue;
        entity.ValueDate = draft.ValueDate;
        entity.PurchaseDate = draft.PurchaseDate;
        entity.PurchaseValue = draft.PurchaseValue;
        entity.LoanId = draft.LoanId;
        entity.IsActive = draft.IsActive;
        entity.SortOrder = draft.SortOrder;
        entity.Address = draft.Address;
        entity.City = draft.City;
        entity.PostalCode = draft.PostalCode;
        entity.LandRegister = draft.LandRegister;
        entity.AreaSqm = draft.AreaSqm;
        entity.RoomsCount = draft.RoomsCount;
        entity.Floor = draft.Floor;
        entity.HasParking = draft.HasParking;
        entity.RegistrationNumber = draft.RegistrationNumber;
        entity.VehicleCardNumber = draft.VehicleCardNumber;
        entity.UpdatedAt = now;
    }

    /// <summary>
    /// Copies the entity's fields unchanged, positionally, so the argument order must match
    /// AssetDetail's constructor.
    /// </summary>
    private static AssetDetail ToDetail(
        Asset asset,
        IReadOnlyList<int> pfIds,
        IReadOnlyList<AssetLinkedTransaction> linked,
        IReadOnlyList<PlannerCompletedTaskLink> completedTasks) =>
        new(
            asset.Id,
            asset.Name,
            asset.AssetType,
            asset.VehicleKind,
            asset.Description,
            asset.Currency,
            asset.EstimatedValue,
            asset.ValueDate,
            asset.PurchaseDate,
            asset.PurchaseValue,
            asset.LoanId,
            asset.IsActive,
            asset.SortOrder,
            asset.Address,
            asset.City,
            asset.PostalCode,
            asset.LandRegister,
            asset.AreaSqm,
            asset.RoomsCount,
            asset.Floor,
            asset.HasParking,
            asset.RegistrationNumber,
            asset.VehicleCardNumber,
            pfIds,
            linked,
            completedTasks);

    /// <summary>
    /// Sums net values into five fixed buckets and drops any bucket whose sum is not positive. Each
    /// percentage is rounded to one decimal place: real estate 300 and cash 100 give 75.0 and 25.0.
    /// The total is floored at 0.0001 so it is never zero.
    /// </summary>
    private static List<WealthStructureSegment> BuildStructure(IReadOnlyList<WealthItem> items)
    {
        var buckets = new Dictionary<string, (string Label, decimal Value)>(StringComparer.OrdinalIgnoreCase)
        {
            ["REAL_ESTATE"] = ("Nieruchomości", 0m),
            ["VEHICLE"] = ("Pojazdy", 0m),
            ["CASH"] = ("Gotówka", 0m),
            ["INVESTMENTS"] = ("Inwestycje", 0m),
            ["OTHER"] = ("Inne", 0m),
        };

        foreach (var item in items)
        {
            // Every portfolio counts as INVESTMENTS whatever its account type.
            if (item.Kind == "portfolio")
            {
                var portfolio = buckets["INVESTMENTS"];
                buckets["INVESTMENTS"] = (portfolio.Label, portfolio.Value + item.NetValue);
                continue;
            }

            // Any asset type other than these three folds into OTHER.
            var key = item.AssetType.ToUpperInvariant() switch
            {
                "REAL_ESTATE" => "REAL_ESTATE",
                "VEHICLE" => "VEHICLE",
                "CASH" => "CASH",
                _ => "OTHER",
            };

            var bucket = buckets[key];
            buckets[key] = (bucket.Label, bucket.Value + item.NetValue);
        }

        var total = Math.Max(0.0001m, buckets.Values.Sum(bucket => bucket.Value));
        return buckets
            .Where(pair => pair.Value.Value > 0m)
            .Select(pair => new WealthStructureSegment(
                pair.Key,
                pair.Value.Label,
                Round(pair.Value.Value),
                Math.Round(pair.Value.Value / total * 100m, 1, MidpointRounding.AwayFromZero)))
            .ToList();
    }

    /// <summary>
    /// The same one-row probe as IsSchemaReadyAsync, but on the portfolio tables and using the
    /// caller's context.
    /// </summary>
    private static async Task<bool> IsPortfolioSchemaReadyAsync(BranotoDbContext context, CancellationToken cancellationToken)
    {
        try
        {
            _ = await context.InvestPortfolios.AsNoTracking().Take(1).CountAsync(cancellationToken);
            _ = await context.PortfolioMetrics.AsNoTracking().Take(1).CountAsync(cancellationToken);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// For portfolios, OBLIGACJE gets its own label, a blank type becomes "Portfel", and any other
    /// type shows its code. Asset types get fixed labels, and unknown types pass through unchanged.
    /// </summary>
    private static string TypeLabel(string assetType, string? kind)
    {
        if (string.Equals(kind, "portfolio", StringComparison.OrdinalIgnoreCase))
        {
            return assetType.ToUpperInvariant() == "OBLIGACJE"
                ? "Obligacje"
                : (string.IsNullOrWhiteSpace(assetType) ? "Portfel" : assetType);
        }

        return assetType.ToUpperInvariant() switch
        {
            "REAL_ESTATE" => "Nieruchomość",
            "VEHICLE" => "Pojazd",
            "CASH" => "Gotówka",
            "OTHER" => "Inne",
            _ => assetType,
        };
    }

    /// <summary>
    /// Prefers "product (bank)", then the bank alone, then the product alone, then a label with the
    /// id. For example, an empty product and bank "X" give "X".
    /// </summary>
    private static string FormatLoanLabel(string product, string bank, long id)
    {
        product = product?.Trim() ?? string.Empty;
        bank = bank?.Trim() ?? string.Empty;
        if (bank.Length > 0 && product.Length > 0)
        {
            return $"{product} ({bank})";
        }

        return bank.Length > 0 ? bank : (product.Length > 0 ? product : $"Kredyt #{id}");
    }

    private static bool IsCash(string type) => string.Equals(type, "CASH", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null becomes PLN, and so does any trimmed value that is not exactly three characters. The
    /// result is not checked against real currency codes here.
    /// </summary>
    private static string NormalizeCurrency(string? currency)
    {
        var normalized = (currency ?? "PLN").Trim().ToUpperInvariant();
        return normalized.Length == 3 ? normalized : "PLN";
    }

    private static string? NullIfEmpty(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }

    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Returns the current user or throws. The callers here use it only as a guard.
    /// </summary>
    private AuthenticatedUser EnsureSession() =>
        _userSession.CurrentUser ?? throw new InvalidOperationException("Brak aktywnej sesji użytkownika.");

    /// <summary>
    /// Throws when no organization account is selected; otherwise returns its id for new assets.
    /// </summary>
    private long RequireAccountId()
    {
        if (_accountScope.CurrentAccountId is not { } id)
        {
            throw new InvalidOperationException("Brak wybranego konta organizacji.");
        }

        return id;
    }
}
