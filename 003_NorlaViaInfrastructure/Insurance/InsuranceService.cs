/*
 * Lists, reads, creates, updates and toggles insurance policy records, and each public operation
 * opens its own short-lived database context from the factory. Every method except the schema
 * probe first checks that a user and an organization account are selected, most also confirm that
 * the insurances table can be queried, and the write methods demand edit rights. Saving runs the
 * draft through NormalizeAsync, which trims, validates and throws field-keyed validation
 * exceptions, before copying values onto a new or loaded entity. ToDetailAsync builds the detail
 * view, resolving the asset name and up to 50 linked transactions with their category and account
 * names.
 */
using System.Security.Cryptography;
using NorlaVia.Application.Finance;
using NorlaVia.Application.Insurance;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Insurance;

public sealed class InsuranceService : IInsuranceService
{
    /// <summary>
    /// Only a factory is kept, so no context lives between calls; each method creates and disposes
    /// its own.
    /// </summary>
    private readonly IDbContextFactory<BranotoDbContext> _dbContextFactory;
    private readonly INbpRatesService _nbpRatesService;
    private readonly IAccountScope _accountScope;
    private readonly IUserSession _userSession;
    /// <summary>
    /// Supplies both the "today" used for expiry arithmetic and the CreatedAt/UpdatedAt stamps, so
    /// a fixed clock can be injected.
    /// </summary>
    private readonly TimeProvider _timeProvider;
    private readonly IAuthorizationService _authorization;

    public InsuranceService(
        IDbContextFactory<BranotoDbContext> dbContextFactory,
        INbpRatesService nbpRatesService,
        IAccountScope accountScope,
        IUserSession userSession,
        TimeProvider timeProvider,
        IAuthorizationService authorization)
    {
        _dbContextFactory = dbContextFactory;
        _nbpRatesService = nbpRatesService;
        _accountScope = accountScope;
        _userSession = userSession;
        _timeProvider = timeProvider;
        _authorization = authorization;
    }

    /// <summary>
    /// Probes the table with a one-row count; any exception, including a cancelled token, is
    /// swallowed and reported as false instead of propagating.
    /// </summary>
    public async Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        try
        {
            // The result is 0 or 1 and is discarded; only whether the query executes matters.
            _ = await context.Insurances.AsNoTracking().Take(1).CountAsync(cancellationToken);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<IReadOnlyList<InsuranceListItem>> ListAsync(
        InsuranceListFilters? filters = null,
        CancellationToken cancellationToken = default)
    {
        EnsureSession();
        // The session check runs before the probe, so a missing user fails first; the probe uses
        // its own separate context.
        EnsureSchemaReady(await IsSchemaReadyAsync(cancellationToken));
        // A null filter object means no filtering at all.
        filters ??= new InsuranceListFilters();

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        IQueryable<Domain.Entities.Insurance> query = context.Insurances.AsNoTracking();

        if (!string.IsNullOrWhiteSpace(filters.InsuranceType))
        {
            // Stored types are upper-cased by NormalizeAsync, so the filter is normalized the same
            // way, e.g. " home " matches "HOME".
            var type = filters.InsuranceType.Trim().ToUpperInvariant();
            query = query.Where(item => item.InsuranceType == type);
        }

        // Any other status value, including null or "all", leaves both active and inactive rows in
        // the result.
        if (string.Equals(filters.Status, "active", StringComparison.OrdinalIgnoreCase))
        {
            query = query.Where(item => item.IsActive);
        }
        else if (string.Equals(filters.Status, "inactive", StringComparison.OrdinalIgnoreCase))
        {
            query = query.Where(item => !item.IsActive);
        }

        // Today is taken from the UTC date, not local time.
        var today = DateOnly.FromDateTime(_timeProvider.GetUtcNow().UtcDateTime);
        if (filters.ExpiringWithin30Days)
        {
            // The window is inclusive at both ends: a policy ending today (0 days) or exactly 30
            // days ahead is included, one that ended yesterday or is inactive is not.
            var until = today.AddDays(30);
            query = query.Where(item =>
                item.IsActive
                && item.EndDate != null
                && item.EndDate >= today
                && item.EndDate <= until);
        }

        // Ordering by the null test puts false first, so dated policies come first with the
        // soonest end date on top and open-ended ones last; Name and Id break ties so the order is
        // stable.
        var rows = await query
            .OrderBy(item => item.EndDate == null)
            .ThenBy(item => item.EndDate)
            .ThenBy(item => item.Name)
            .ThenBy(item => item.Id)
            .ToListAsync(cancellationToken);

        // The text search runs in memory after materializing, matching any of four fields
        // case-insensitively, so every row passing the database filters is loaded first.
        if (!string.IsNullOrWhiteSpace(filters.Search))
        {
            var term = filters.Search.Trim();
            rows = rows.Where(item =>
                    ContainsIgnoreCase(item.Name, term)
                    || ContainsIgnoreCase(item.InsurerName, term)
                    || ContainsIgnoreCase(item.PolicyNumber, term)
                    || ContainsIgnoreCase(item.Note, term))
                .ToList();
        }

        // The pattern excludes null as well as zero or negative ids, and Distinct keeps the lookup
        // list short.
        var assetIds = rows
            .Where(item => item.AssetId is > 0)
            .Select(item => item.AssetId!.Value)
            .Distinct()
            .ToList();

        // Skips the asset query entirely when no row references an asset.
        var assets = assetIds.Count == 0
            ? new Dictionary<long, string>()
            : await context.Assets
                .AsNoTracking()
                .Where(asset => assetIds.Contains(asset.Id))
                .ToDictionaryAsync(asset => asset.Id, asset => asset.Name, cancellationToken);

        return rows.Select(item =>
        {
            string? assetName = null;
            if (item.AssetId is { } aid)
            {
                // An id absent from the lookup, such as 0 or a deleted asset, still gets a
                // placeholder label carrying the number, e.g. "#0".
                assetName = assets.TryGetValue(aid, out var n) ? n : $"Składnik #{aid}";
            }

            // Signed difference in days: a policy that ended 5 days ago yields -5, one ending
            // today 0, and no end date yields null.
            int? days = item.EndDate is { } end
                ? end.DayNumber - today.DayNumber
                : null;

            var isActiveFlag = item.IsActive;

            return new InsuranceListItem(
                item.Id,
                item.Name,
                item.InsuranceType,
                TypeLabel(item.InsuranceType),
                item.InsurerName,
                item.PolicyNumber,
                item.StartDate,
                item.EndDate,
                item.PremiumAmount,
                item.Currency,
                item.AssetId,
                assetName,
                item.ReminderEnabled,
                isActiveFlag,
                days);
        }).ToList();
    }

    public async Task<InsuranceDetail?> GetAsync(long id, CancellationToken cancellationToken = default)
    {
        EnsureSession();
        EnsureSchemaReady(await IsSchemaReadyAsync(cancellationToken));
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Read-only lookup; an unknown id returns null here rather than throwing, unlike SaveAsync
        // and SetActiveAsync.
        var entity = await context.Insurances.AsNoTracking().FirstOrDefaultAsync(item => item.Id == id, cancellationToken);
        if (entity is null) return null;
        return await ToDetailAsync(context, entity, cancellationToken);
    }

    /// <summary>
    /// Only the session is checked here, not the insurance schema, since options come from assets,
    /// accounts and rates.
    /// </summary>
    public async Task<InsuranceFormOptions> GetFormOptionsAsync(CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // This call never throws; on any failure it yields a PLN-only list.
        var currencies = await LoadCurrencyOptionsAsync(cancellationToken);

        long? orgId = _accountScope.CurrentAccountId;
        var baseCurrency = "PLN";
        // If the account row is missing or its base currency is null, the default PLN remains.
        if (orgId.HasValue)
        {
            baseCurrency = await context.OrganizationAccounts
                               .AsNoTracking()
                               .Where(account => account.Id == _accountScope.CurrentAccountId)
                               .Select(account => account.BaseCurrency)
                               .FirstOrDefaultAsync(cancellationToken)
                           ?? "PLN";
        }

        // Descending on the bool puts active assets first, then by name and id.
        var assetsQuery = await context.Assets
            .AsNoTracking()
            .OrderByDescending(asset => asset.IsActive)
            .ThenBy(asset => asset.Name)
            .ThenBy(asset => asset.Id)
            .Select(asset => new InsuranceAssetOption(
                asset.Id,
                asset.Name,
                asset.AssetType,
                asset.IsActive))
            .ToListAsync(cancellationToken);

        return new InsuranceFormOptions(
            InsuranceTypes.All,
            assetsQuery,
            currencies,
            baseCurrency.ToUpperInvariant());
    }

    public async Task<InsuranceDetail> SaveAsync(InsuranceDraft draft, CancellationToken cancellationToken = default)
    {
        EnsureSession();
        EnsureSchemaReady(await IsSchemaReadyAsync(cancellationToken));
        // Checked before normalization, so an unauthorized caller gets no validation messages; the
        // returned editor supplies the owner id for new records.
        var editor = _authorization.RequireEdit();
        // Validation may open a second context to confirm the referenced asset exists.
        var normalized = await NormalizeAsync(draft, cancellationToken);
        // One timestamp is used so a new record has identical CreatedAt and UpdatedAt.
        var now = _timeProvider.GetUtcNow().UtcDateTime;

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        Domain.Entities.Insurance entity;
        // A draft with an Id always updates; an unknown Id is reported as an "id" validation error
        // and never falls through to creating a record.
        if (normalized.Id is { } id)
        {
            entity = await context.Insurances.FirstOrDefaultAsync(item => item.Id == id, cancellationToken)
                ?? throw new InsuranceValidationException("id", "Nie znaleziono ubezpieczenia.");
            Apply(entity, normalized, now);
        }
        else
        {
            // The account scope is read again here, so a scope cleared since EnsureSession still
            // fails instead of saving without an account.
            long orgAccountId = _accountScope.CurrentAccountId
                ?? throw new InvalidOperationException("Brak wybranego konta organizacyjnego.");
            entity = new Domain.Entities.Insurance
            {
                OrganizationAccountId = orgAccountId,
                UserId = editor.User.Id,
                Name = normalized.Name,
                InsuranceType = normalized.InsuranceType,
                InsurerName = normalized.InsurerName,
                PolicyNumber = normalized.PolicyNumber,
                StartDate = normalized.StartDate,
                EndDate = normalized.EndDate,
                PremiumAmount = normalized.PremiumAmount,
                Currency = normalized.Currency,
                AssetId = normalized.AssetId,
                ReminderEnabled = normalized.ReminderEnabled,
                IsActive = normalized.IsActive,
                Note = normalized.Note,
                CreatedAt = now,
                UpdatedAt = now,
            };
            context.Insurances.Add(entity);
        }

        // After saving, a new entity has its generated Id, which ToDetailAsync needs to look up
        // linked transactions.
        await context.SaveChangesAsync(cancellationToken);
        return await ToDetailAsync(context, entity, cancellationToken);
    }

    /// <summary>
    /// Changes only the active flag and timestamp; the other fields are not re-validated.
    /// </summary>
    public async Task SetActiveAsync(long id, bool isActive, CancellationToken cancellationToken = default)
    {
        EnsureSession();
        EnsureSchemaReady(await IsSchemaReadyAsync(cancellationToken));
        _authorization.RequireEdit();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var entity = await context.Insurances.FirstOrDefaultAsync(item => item.Id == id, cancellationToken)
            ?? throw new InsuranceValidationException("id", "Nie znaleziono ubezpieczenia.");
        entity.IsActive = isActive;
        entity.UpdatedAt = _timeProvider.GetUtcNow().UtcDateTime;
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure is thrown, e.g. an empty name together
    /// with a bad currency reports only "name". The returned copy keeps Id, dates, ReminderEnabled
    /// and IsActive from the draft unchanged.
    /// </summary>
    private async Task<InsuranceDraft> NormalizeAsync(InsuranceDraft draft, CancellationToken cancellationToken)
    {
        var name = (draft.Name ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            throw new InsuranceValidationException("name", "Podaj nazwę / przedmiot ubezpieczenia.");
        }

        // The 160-character limit applies after trimming.
        if (name.Length > 160)
        {
            throw new InsuranceValidationException("name", "Nazwa może mieć maksymalnie 160 znaków.");
        }

        var insurer = (draft.InsurerName ?? string.Empty).Trim();
        if (insurer.Length == 0)
        {
            throw new InsuranceValidationException("insurer_name", "Podaj towarzystwo ubezpieczeniowe.");
        }

        if (insurer.Length > 160)
        {
            throw new InsuranceValidationException(
                "insurer_name",
                "Nazwa towarzystwa może mieć maksymalnie 160 znaków.");
        }

        var type = (draft.InsuranceType ?? string.Empty).Trim().ToUpperInvariant();
        // The stored value is the upper-cased input, e.g. "travel" becomes "TRAVEL", and it must
        // match an entry in InsuranceTypes.All.
        if (!InsuranceTypes.All.Contains(type, StringComparer.OrdinalIgnoreCase))
        {
            throw new InsuranceValidationException("insurance_type", "Nieprawidłowy typ ubezpieczenia.");
        }

        // A null currency defaults to PLN; only the length is checked, so " eur " passes as "EUR"
        // while "zl" is rejected.
        var currency = (draft.Currency ?? "PLN").Trim().ToUpperInvariant();
        if (currency.Length != 3)
        {
            throw new InsuranceValidationException("currency", "Waluta musi mieć 3 znaki (np. PLN).");
        }

        // Applies only when both dates are set; equal dates are allowed.
        if (draft.StartDate is { } start && draft.EndDate is { } end && end < start)
        {
            throw new InsuranceValidationException(
                "end_date",
                "Data końca nie może być wcześniejsza niż data początku.");
        }

        // Zero is accepted and a null premium stays null.
        if (draft.PremiumAmount is { } premium && premium < 0m)
        {
            throw new InsuranceValidationException("premium_amount", "Składka nie może być ujemna.");
        }

        // Non-positive asset ids are treated as no asset rather than as an error.
        long? assetId = draft.AssetId is > 0 ? draft.AssetId : null;
        if (assetId is { } aid)
        {
            // This context exists only for the existence check and is disposed before returning.
            await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
            if (!await context.Assets.AsNoTracking().AnyAsync(asset => asset.Id == aid, cancellationToken))
            {
                throw new InsuranceValidationException("asset_id", "Nie znaleziono składnika majątku.");
            }
        }

        return draft with
        {
            Name = name,
            InsuranceType = type,
            InsurerName = insurer,
            PolicyNumber = NullIfEmpty(draft.PolicyNumber),
            Currency = currency,
            AssetId = assetId,
            Note = NullIfEmpty(draft.Note),
            PremiumAmount = draft.PremiumAmount,
        };
    }

    /// <summary>
    /// Overwrites every editable field, including with nulls; CreatedAt, owner and organization
    /// account are left as they were.
    /// </summary>
    private static void Apply(Domain.Entities.Insurance entity, InsuranceDraft draft, DateTime now)
    {
        entity.Name = draft.Name;
        entity.InsuranceType = draft.InsuranceType;
        entity.InsurerName = draft.InsurerName;
        entity.PolicyNumber = draft.PolicyNumber;
        entity.StartDate = draft.StartDate;
        entity.EndDate = draft.EndDate;
        entity.PremiumAmount = draft.PremiumAmount;
        entity.Currency = draft.Currency;
        entity.AssetId = draft.AssetId;
        entity.ReminderEnabled = draft.ReminderEnabled;
        entity.IsActive = draft.IsActive;
        entity.Note = draft.Note;
        entity.UpdatedAt = now;
    }

    /// <summary>
    /// May receive the caller's tracking context, as SaveAsync does, so its queries use
    /// AsNoTracking to avoid attaching extra entities.
    /// </summary>
    private static async Task<InsuranceDetail> ToDetailAsync(
        BranotoDbContext context,
        Domain.Entities.Insurance entity,
        CancellationToken cancellationToken)
    {
        string? assetName = null;
        if (entity.AssetId is { } assetId)
        {
            assetName = await context.Assets
                .AsNoTracking()
                .Where(asset => asset.Id == assetId)
                .Select(asset => asset.Name)
                .FirstOrDefaultAsync(cancellationToken);
            // A reference to a missing asset still shows a label with its id.
            assetName ??= $"Składnik #{assetId}";
        }

        // Only the newest 50 linked transactions are returned, newest date first, with Id breaking
        // ties.
        var linkedTxns = await context.FinancialTransactions
            .AsNoTracking()
            .Where(txn => txn.InsuranceId == entity.Id)
            .OrderByDescending(txn => txn.TransactionDate)
            .ThenByDescending(txn => txn.Id)
            .Take(50)
            .ToListAsync(cancellationToken);

        var categoryIds = linkedTxns
            .Where(txn => txn.CategoryId is not null)
            .Select(txn => txn.CategoryId!.Value).Distinct().ToList();
        // The account id is cast to int so it matches the int keys of the account dictionary
        // below.
        var accountIds = linkedTxns
            .Where(txn => txn.FinancialAccountId is not null)
            .Select(txn => (int)txn.FinancialAccountId!.Value).Distinct().ToList();

        // When the id lists are empty these queries simply return empty dictionaries.
        var categories = await context.FinancialCategories
            .AsNoTracking()
            .Where(category => categoryIds.Contains(category.Id))
            .ToDictionaryAsync(category => category.Id, category => category.Name, cancellationToken);
        var accounts = await context.FinancialAccounts
            .AsNoTracking()
            .Where(account => accountIds.Contains(account.Id))
            .ToDictionaryAsync(account => account.Id, account => account.Name, cancellationToken);

        var linked = linkedTxns.Select(txn =>
        {
            string? categoryName = null;
            string? accountName = null;
            if (txn.CategoryId is { } categoryId)
            {
                // Unlike assets, an unresolved category or account leaves the name null with no
                // placeholder.
                categories.TryGetValue(categoryId, out categoryName);
            }

            if (txn.FinancialAccountId is { } accountId)
            {
                accounts.TryGetValue((int)accountId, out accountName);
            }

            return new InsuranceLinkedTransaction(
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

        return new InsuranceDetail(
            entity.Id,
            entity.Name,
            entity.InsuranceType,
            entity.InsurerName,
            entity.PolicyNumber,
            entity.StartDate,
            entity.EndDate,
            entity.PremiumAmount,
            entity.Currency,
            entity.AssetId,
            assetName,
            entity.ReminderEnabled,
            entity.IsActive,
            entity.Note,
            linked);
    }

    /// <summary>
    /// Always yields at least a PLN entry: an unready rates schema or any exception falls back to a
    /// single PLN option.
    /// </summary>
    private async Task<IReadOnlyList<InsuranceCurrencyOption>> LoadCurrencyOptionsAsync(
        CancellationToken cancellationToken)
    {
        const string fallback = "Polski złoty";
        try
        {
            if (!await _nbpRatesService.IsSchemaReadyAsync(cancellationToken))
            {
                return [new InsuranceCurrencyOption("PLN", fallback)];
            }

            var rates = await _nbpRatesService.GetDictionaryAsync(cancellationToken);
            var fromNbp = rates
                .Select(rate => new InsuranceCurrencyOption(
                    rate.Code.ToUpperInvariant(),
                    rate.CurrencyName))
                .Where(option => !string.IsNullOrWhiteSpace(option.Code))
                .ToList();

            // PLN is inserted at the front only when missing; if the rates already contain it, it
            // keeps its original position.
            if (fromNbp.All(option => option.Code != "PLN"))
            {
                fromNbp.Insert(0, new InsuranceCurrencyOption("PLN", fallback));
            }

            return fromNbp.Count > 0 ? fromNbp : [new InsuranceCurrencyOption("PLN", fallback)];
        }
        catch
        {
            return [new InsuranceCurrencyOption("PLN", fallback)];
        }
    }

    /// <summary>
    /// Both a logged-in user and a selected account are required; these failures are
    /// InvalidOperationException, not field validation errors.
    /// </summary>
    private void EnsureSession()
    {
        if (_userSession.CurrentUser is null)
        {
            throw new InvalidOperationException("Brak zalogowanego użytkownika.");
        }

        if (_accountScope.CurrentAccountId is null)
        {
            throw new InvalidOperationException("Brak wybranego konta organizacyjnego.");
        }
    }

    /// <summary>
    /// Takes the probe's result as a bool, so callers await IsSchemaReadyAsync first and get a
    /// "schema"-keyed validation error.
    /// </summary>
    private static void EnsureSchemaReady(bool ready)
    {
        if (!ready)
        {
            throw new InsuranceValidationException("schema", "Brak tabeli ubezpieczeń w bazie (insurances).");
        }
    }

    /// <summary>
    /// Matching is case-insensitive through upper-casing; an unknown type code is shown unchanged
    /// as its own label.
    /// </summary>
    internal static string TypeLabel(string type) => type.ToUpperInvariant() switch
    {
        "VEHICLE_OC" => "OC pojazdu",
        "VEHICLE_AC" => "AC pojazdu",
        "HOME" => "Mieszkanie / dom",
        "LIFE" => "Na życie",
        "HEALTH" => "Zdrowotne",
        "TRAVEL" => "Podróżne",
        "OTHER" => "Inne",
        _ => type,
    };

    /// <summary>
    /// A null or empty field never matches.
    /// </summary>
    private static bool ContainsIgnoreCase(string? haystack, string needle)
        => !string.IsNullOrEmpty(haystack)
           && haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whitespace-only input becomes null, so optional text is never stored as an empty string.
    /// </summary>
    private static string? NullIfEmpty(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }
}
