/*
 * Serves the rental module's reads and writes over properties, tenants and leases. Every method
 * opens its own short-lived database context from the factory and disposes it before returning.
 * Most read methods check the session, load whole tables without tracking, then join and count in
 * memory. Write methods first demand edit rights, take the account id and a UTC timestamp, and
 * save through a tracked entity. GetFormOptionsAsync reuses the list methods and GetOverviewAsync
 * the schema probe, so their checks run again inside them. Deletes are refused while any lease
 * still points at the property or tenant.
 */
using NorlaVia.Application.Rentals;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Rentals;

public sealed partial class RentalService : IRentalService
{
    /// <summary>
    /// Each public method creates its own context from this factory and disposes it with await
    /// using, so no tracked entities or connections are shared between calls.
    /// </summary>
    private readonly IDbContextFactory<BranotoDbContext> _dbContextFactory;
    private readonly IAccountScope _accountScope;
    private readonly IUserSession _userSession;
    /// <summary>
    /// Source of the UTC timestamps written to CreatedAt and UpdatedAt, so the clock can be
    /// controlled from outside.
    /// </summary>
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// RequireEdit guards the save and delete methods, and the User on its result supplies the
    /// owner id stamped on new rows.
    /// </summary>
    private readonly IAuthorizationService _authorization;

    public RentalService(IDbContextFactory<BranotoDbContext> dbContextFactory, IAccountScope accountScope, IUserSession userSession, TimeProvider timeProvider, IAuthorizationService authorization)
    {
        _dbContextFactory = dbContextFactory;
        _accountScope = accountScope;
        _userSession = userSession;
        _timeProvider = timeProvider;
        _authorization = authorization;
    }

    /// <summary>
    /// Probes each of the three rental tables with a one-row count. The counts are discarded,
    /// because only whether the queries run matters.
    /// </summary>
    public async Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // Any exception from the probes, including cancellation of the token, becomes false rather
        // than propagating. Callers therefore treat an unreachable database and a missing table
        // the same way.
        try
        {
            _ = await context.RentalProperties.AsNoTracking().Take(1).CountAsync(cancellationToken);
            _ = await context.RentalTenants.AsNoTracking().Take(1).CountAsync(cancellationToken);
            _ = await context.RentalLeases.AsNoTracking().Take(1).CountAsync(cancellationToken);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Counts are computed in memory after loading the full property, lease and settlement lists.
    /// Example: active leases with rents 1500 and 2000 give ActiveRentTotal = Round(3500), whatever
    /// currency each lease carries.
    /// </summary>
    public async Task<RentalOverview> GetOverviewAsync(CancellationToken cancellationToken = default)
    {
        EnsureSession();
        // The probe runs on its own context before the one below is created. A false result
        // becomes a validation error keyed "schema" instead of a query failure later.
        if (!await IsSchemaReadyAsync(cancellationToken))
        {
            throw new RentalValidationException("schema", "Brak tabel wynajmu w bazie (rental_*).");
        }

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        var properties = await context.RentalProperties.AsNoTracking().ToListAsync(cancellationToken);
        var tenants = await context.RentalTenants.AsNoTracking().CountAsync(cancellationToken);
        var contracts = await context.RentalLeases.AsNoTracking().ToListAsync(cancellationToken);
        // Settlements load only when the settlement tables pass their separate check. Otherwise an
        // empty list is substituted, which makes SettlementsCount, DraftSettlements and
        // SettlementsTotal all zero.
        var settlements = await (await IsSettlementSchemaReadyAsync(context, cancellationToken)
            ? context.RentalSettlements.AsNoTracking().ToListAsync(cancellationToken)
            : Task.FromResult(new List<RentalSettlement>()));

        // Compares against the literal "ACTIVE", so a status stored in another case is not counted
        // as active.
        var activeContracts = contracts.Where(c => c.Status == "ACTIVE").ToList();

        // SettlementsTotal sums only DRAFT settlements, which matches DraftSettlements rather than
        // SettlementsCount.
        return new RentalOverview(
            new RentalSummary(
                PropertiesCount: properties.Count,
                ActiveProperties: properties.Count(p => p.IsActive),
                TenantsCount: tenants,
                ContractsCount: contracts.Count,
                ActiveContracts: activeContracts.Count,
                ActiveRentTotal: Round(activeContracts.Sum(c => c.RentAmount)),
                SettlementsCount: settlements.Count,
                DraftSettlements: settlements.Count(s => s.Status == "DRAFT"),
                SettlementsTotal: Round(settlements.Where(s => s.Status == "DRAFT").Sum(s => s.TotalAmount))));
    }

    /// <summary>
    /// Gathers the choices for the rental forms. The three list calls each open their own context
    /// and check the session, and this method then opens one more context for cost types, assets
    /// and currency.
    /// </summary>
    public async Task<RentalFormOptions> GetFormOptionsAsync(CancellationToken cancellationToken = default)
    {
        // Only active properties are offered, while every tenant is.
        var properties = (await ListPropertiesAsync(cancellationToken))
            .Where(p => p.IsActive)
            .Select(p => new RentalNamedOption(p.Id, p.Name))
            .ToList();
        var tenants = (await ListTenantsAsync(cancellationToken))
            .Select(t => new RentalNamedOption(t.Id, t.Name))
            .ToList();
        // Each label joins contract number, property name and tenant name with a middle dot, e.g.
        // "C-7 · Flat A · Tenant B".
        var activeContracts = (await ListContractsAsync(cancellationToken))
            .Where(c => c.Status == RentalContractStatuses.Active)
            .Select(c => new RentalContractOption(c.Id, $"{c.ContractNo} · {c.PropertyName} · {c.TenantName}"))
            .ToList();

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Disabled cost types are hidden. Ordering is by SortOrder, with Name breaking ties.
        var costTypes = await context.RentalCostTypes.AsNoTracking()
            .Where(ct => ct.IsEnabled)
            .OrderBy(ct => ct.SortOrder).ThenBy(ct => ct.Name)
            .Select(ct => new RentalCostTypeOption(ct.Id, ct.Name, ct.Kind))
            .ToListAsync(cancellationToken);
        // Only real-estate assets not yet tied to a rental property are listed, so an asset
        // already linked is not offered again.
        var unlinkedAssets = await context.Assets.AsNoTracking()
            .Where(a => a.AssetType == "REAL_ESTATE" && a.RentalPropertyId == null)
            .OrderBy(a => a.Name)
            .Select(a => new RentalAssetOption(a.Id, a.Name))
            .ToListAsync(cancellationToken);
        // FirstOrDefaultAsync yields null when no account row matches, and that value still goes
        // through NormalizeCurrency.
        var accountId = RequireAccountId();
        var currency = await context.OrganizationAccounts.AsNoTracking()
            .Where(a => a.Id == accountId)
            .Select(a => a.BaseCurrency)
            .FirstOrDefaultAsync(cancellationToken);

        return new RentalFormOptions(
            RentalContractStatuses.All,
            RentalTenantTypes.All,
            RentalCostKinds.All,
            RentalCostKinds.All,
            RentalSettlementStatuses.All,
            properties,
            tenants,
            activeContracts,
            costTypes,
            unlinkedAssets,
            NormalizeCurrency(currency));
    }

    /// <summary>
    /// Loads every property ordered by name then id, and every lease once, then counts leases per
    /// property in memory. Example: a property with three leases, one of them ACTIVE, reports 3 and
    /// 1.
    /// </summary>
    public async Task<IReadOnlyList<RentalPropertyListItem>> ListPropertiesAsync(CancellationToken cancellationToken = default)
    {
        EnsureSession();

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var properties = await context.RentalProperties.AsNoTracking().OrderBy(p => p.Name).ThenBy(p => p.Id).ToListAsync(cancellationToken);
        var contracts = await context.RentalLeases.AsNoTracking().ToListAsync(cancellationToken);

        return properties.Select(p =>
        {
            var propertyContracts = contracts.Where(c => c.PropertyId == p.Id).ToList();
            return new RentalPropertyListItem(
                p.Id,
                p.Name,
                p.Address,
                p.AreaM2,
                p.IsActive,
                propertyContracts.Count,
                propertyContracts.Count(c => c.Status == "ACTIVE"));
        }).ToList();
    }

    /// <summary>
    /// Returns null for an unknown id instead of throwing, unlike the save and delete paths.
    /// </summary>
    public async Task<RentalPropertyDetail?> GetPropertyAsync(long id, CancellationToken cancellationToken = default)
    {
        EnsureSession();

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var entity = await context.RentalProperties.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id, cancellationToken);
        return entity is null ? null : ToPropertyDetail(entity);
    }

    /// <summary>
    /// Edit rights are checked first, and the account id is required before the context is opened.
    /// </summary>
    public async Task<RentalPropertyDetail> SavePropertyAsync(RentalPropertyDraft draft, CancellationToken cancellationToken = default)
    {
        var editor = _authorization.RequireEdit();
        var user = editor.User;
        var accountId = RequireAccountId();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var now = _timeProvider.GetUtcNow().UtcDateTime;

        // A draft that names an asset and has no id goes to CreatePropertyFromAssetAsync and skips
        // ValidateProperty here. An asset id on an existing property is ignored, and the normal
        // update runs.
        if (draft.AssetId is { } assetId && draft.Id is null)
        {
            return await CreatePropertyFromAssetAsync(context, accountId, user.Id, assetId, now, cancellationToken);
        }

        var validated = ValidateProperty(draft);
        RentalProperty? entity;
        // The entity is loaded with tracking, so SaveChangesAsync picks up the assignments below.
        // The owning account and user are left untouched on update.
        if (validated.Id is { } id)
        {
            entity = await context.RentalProperties.FirstOrDefaultAsync(p => p.Id == id, cancellationToken)
                ?? throw new RentalValidationException("id", "Lokal nie istnieje.");
            entity.Name = validated.Name;
            entity.Address = validated.Address;
            entity.AreaM2 = validated.AreaM2;
            entity.Note = validated.Note;
            entity.IsActive = validated.IsActive;
            entity.UpdatedAt = now;
        }
        else
        {
            // A new row takes the account and the editor as owners, with CreatedAt and UpdatedAt
            // set to the same instant.
            entity = new RentalProperty
            {
                OrganizationAccountId = accountId,
                UserId = user.Id,
                Name = validated.Name,
                Address = validated.Address,
                AreaM2 = validated.AreaM2,
                Note = validated.Note,
                IsActive = validated.IsActive,
                CreatedAt = now,
                UpdatedAt = now
            };
            context.RentalProperties.Add(entity);
        }

        // For an added row the generated key is populated by the save, so ToPropertyDetail runs
        // only afterwards.
        await context.SaveChangesAsync(cancellationToken);
        return ToPropertyDetail(entity);
    }

    /// <summary>
    /// Deletion is refused while any lease references the property, whatever that lease's status.
    /// </summary>
    public async Task DeletePropertyAsync(long id, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var entity = await context.RentalProperties.FirstOrDefaultAsync(p => p.Id == id, cancellationToken)
            ?? throw new RentalValidationException("id", "Lokal nie istnieje.");
        if (await context.RentalLeases.AsNoTracking().AnyAsync(c => c.PropertyId == id, cancellationToken))
        {
            throw new RentalValidationException("id", "Nieruchomość nie może być usunięta, ponieważ ma powiązane umowy wynajmu.");
        }
        // Assets pointing at the property are unlinked in the same context, so one
        // SaveChangesAsync call writes both the unlinking and the removal.
        foreach (var linked in await context.Assets.Where(a => a.RentalPropertyId == id).ToListAsync(cancellationToken))
        {
            linked.RentalPropertyId = null;
        }

        context.RentalProperties.Remove(entity);
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Follows the same in-memory counting pattern as ListPropertiesAsync, and returns the tenant
    /// type upper-cased next to its label.
    /// </summary>
    public async Task<IReadOnlyList<RentalTenantListItem>> ListTenantsAsync(CancellationToken cancellationToken = default)
    {
        EnsureSession();

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var tenants = await context.RentalTenants.AsNoTracking().OrderBy(t => t.Name).ThenBy(t => t.Id).ToListAsync(cancellationToken);
        var contracts = await context.RentalLeases.AsNoTracking().ToListAsync(cancellationToken);

        return tenants.Select(t =>
        {
            var tenantContracts = contracts.Where(c => c.TenantId == t.Id).ToList();
            return new RentalTenantListItem(
                t.Id,
                t.TenantType.ToUpperInvariant(),
                TenantTypeLabel(t.TenantType),
                t.Name,
                t.Email,
                t.Phone,
                ContractsCount: tenantContracts.Count,
                ActiveContractsCount: tenantContracts.Count(c => c.Status == "ACTIVE"));
        }).ToList();
    }

    public async Task<RentalTenantDetail?> GetTenantAsync(long id, CancellationToken cancellationToken = default)
    {
        EnsureSession();

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var entity = await context.RentalTenants.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id, cancellationToken);
        return entity is null ? null : ToTenantDetail(entity);
    }

    /// <summary>
    /// Unlike SavePropertyAsync, validation runs before the context is opened, so an invalid draft
    /// fails without touching the database.
    /// </summary>
    public async Task<RentalTenantDetail> SaveTenantAsync(RentalTenantDraft draft, CancellationToken cancellationToken = default)
    {
        var editor = _authorization.RequireEdit();
        var user = editor.User;
        var accountId = RequireAccountId();
        var validated = ValidateTenant(draft);
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var now = _timeProvider.GetUtcNow().UtcDateTime;

        RentalTenant? entity;
        if (validated.Id is { } id)
        {
            entity = await context.RentalTenants.FirstOrDefaultAsync(t => t.Id == id, cancellationToken)
                ?? throw new RentalValidationException("id", "Najemca nie istnieje.");
            // ApplyTenant receives the same timestamp for both updates and inserts.
            ApplyTenant(entity, validated, now);
        }
        else
        {
            // Type and name are set here as well as by ApplyTenant below, and the entity is added
            // only after ApplyTenant has run.
            entity = new RentalTenant
            {
                OrganizationAccountId = accountId,
                UserId = user.Id,
                TenantType = validated.TenantType,
                Name = validated.Name,
                CreatedAt = now,
                UpdatedAt = now
            };
            ApplyTenant(entity, validated, now);
            context.RentalTenants.Add(entity);
        }

        await context.SaveChangesAsync(cancellationToken);
        return ToTenantDetail(entity);
    }

    public async Task DeleteTenantAsync(long id, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var entity = await context.RentalTenants.FirstOrDefaultAsync(t => t.Id == id, cancellationToken)
            ?? throw new RentalValidationException("id", "Najemca nie istnieje.");
        // Any lease referencing the tenant, whatever its status, blocks the delete.
        if (await context.RentalLeases.AsNoTracking().AnyAsync(c => c.TenantId == id, cancellationToken))
        {
            throw new RentalValidationException("id", "Najemca nie może być usunięty — ma powiązane umowy.");
        }

        context.RentalTenants.Remove(entity);
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Property and tenant names are read into id-keyed dictionaries, so each lease is resolved
    /// without further queries.
    /// </summary>
    public async Task<IReadOnlyList<RentalContractListItem>> ListContractsAsync(CancellationToken cancellationToken = default)
    {
        EnsureSession();

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var contracts = await context.RentalLeases.AsNoTracking().ToListAsync(cancellationToken);
        var propertyNames = await context.RentalProperties.AsNoTracking()
            .ToDictionaryAsync(p => p.Id, p => p.Name, cancellationToken);
        var tenantNames = await context.RentalTenants.AsNoTracking()
            .ToDictionaryAsync(t => t.Id, t => t.Name, cancellationToken);

        // OrderByDescending on a boolean puts ACTIVE leases first, because true sorts after false.
        // Leases are then ordered by contract number.
        return contracts
            .OrderByDescending(c => c.Status == "ACTIVE")
            .ThenBy(c => c.ContractNo)
            .Select(c =>
            {
                // A lease whose property or tenant id has no match keeps a null name, which
                // becomes an empty string below, as does a null ContractNo.
                propertyNames.TryGetValue(c.PropertyId, out var propertyName);
                tenantNames.TryGetValue(c.TenantId, out var tenantName);
                return new RentalContractListItem(
                    c.Id,
                    c.ContractNo ?? "",
                    propertyName ?? "",
                    tenantName ?? "",
                    c.Status,
                    ContractStatusLabel(c.Status),
                    c.RentAmount,
                    c.Currency,
                    c.DateStart,
                    c.DateEnd,
                    c.IsIndefinite,
                    c.PaymentDay);
            })
            .ToList();
    }

}
