/*
 * Implements the rental service's operations on contracts, per-contract costs, the cost-type
 * dictionary and monthly settlements. Every public method first calls EnsureSession or
 * RequireEdit, then opens its own short-lived BranotoDbContext from the factory. Writes follow one
 * pattern: validate the draft, then either load the tracked row by Id and update it or build a new
 * row, map fields through an Apply helper with a single UTC timestamp, and save once. Schema
 * probes guard tables that may be missing: reads then return an empty or reduced result, while
 * writes fail with RentalValidationException. Deletes are refused while dependent rows exist, and
 * settlements can be deleted or adjusted only while in DRAFT.
 */
using NorlaVia.Application.Rentals;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace NorlaVia.Infrastructure.Rentals;

public sealed partial class RentalService : IRentalService
{
    /// <summary>
    /// Reads the lease without change tracking and returns null for an unknown id. Otherwise it
    /// builds the detail from the lease plus its cost list, loaded through the same context.
    /// </summary>
    public async Task<RentalContractDetail?> GetContractAsync(long id, CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using BranotoDbContext context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        RentalLease? entity = await context.RentalLeases
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == id, cancellationToken);

        if (entity is null)
        {
            return null;
        }

        // Costs are fetched in a separate query by contract id, and ToContractDetail combines them
        // with the lease.
        IReadOnlyList<RentalContractCostDetail> costs = await LoadContractCostsAsync(context, id, cancellationToken);
        return ToContractDetail(entity, costs);
    }

    /// <summary>
    /// Inserts or updates a lease from a draft and returns the saved state together with its costs.
    /// Validation runs against the open context before any row is touched.
    /// </summary>
    public async Task<RentalContractDetail> SaveContractAsync(RentalContractDraft draft, CancellationToken cancellationToken = default)
    {
        // The editor returned by the authorization check supplies the user whose Id is stamped on
        // new leases.
        AuthorizedEditor editor = _authorization.RequireEdit();
        AuthenticatedUser user = editor.User;
        // The account id is resolved before the context opens, and new leases are assigned to that
        // account.
        long accountId = RequireAccountId();
        await using BranotoDbContext context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // All later steps read from the validated draft, not the raw one passed in.
        RentalContractDraft validated = await ValidateContractAsync(context, draft, cancellationToken);

        // One timestamp is taken so that CreatedAt, UpdatedAt and anything ApplyContract stamps on
        // this save carry the same value.
        DateTime now = _timeProvider.GetUtcNow().UtcDateTime;
        RentalLease entity;

        // A draft with an Id is an update. If no lease has that Id, the call raises a validation
        // error keyed "id" instead of inserting a new row.
        if (validated.Id is { } existingId)
        {
            RentalLease? existing = await context.RentalLeases
                .FirstOrDefaultAsync(c => c.Id == existingId, cancellationToken);

            entity = existing ?? throw new RentalValidationException("id", "Umowa nie istnieje.");
            ApplyContract(entity, validated, now);
        }
        else
        {
            // Ownership, creation time and the key fields are set here. The row then goes through
            // ApplyContract, the same mapping the update path uses.
            entity = new RentalLease
            {
                OrganizationAccountId = accountId,
                UserId = user.Id,
                PropertyId = validated.PropertyId,
                TenantId = validated.TenantId,
                Status = validated.Status,
                Currency = validated.Currency,
                DateStart = validated.DateStart,
                CreatedAt = now,
                UpdatedAt = now
            };

            ApplyContract(entity, validated, now);
            // Only new leases are added explicitly. An existing lease was loaded with tracking, so
            // SaveChanges persists its changes without this step.
            context.RentalLeases.Add(entity);
        }

        // After the save, entity.Id holds the key the database generated for an inserted row, and
        // the cost lookup below relies on it.
        await context.SaveChangesAsync(cancellationToken);

        IReadOnlyList<RentalContractCostDetail> costs = await LoadContractCostsAsync(context, entity.Id, cancellationToken);
        return ToContractDetail(entity, costs);
    }

    /// <summary>
    /// Removes a lease and its contract costs. An unknown id throws, and the delete is refused if
    /// any settlement references the lease.
    /// </summary>
    public async Task DeleteContractAsync(long id, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        await using BranotoDbContext context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        RentalLease? entity = await context.RentalLeases
            .FirstOrDefaultAsync(c => c.Id == id, cancellationToken);

        if (entity is null)
        {
            throw new RentalValidationException(nameof(id), "Umowa nie istnieje.");
        }

        // If the settlement table is absent, no settlement can block the delete and the existence
        // query is skipped.
        bool settlementSchemaReady = await IsSettlementSchemaReadyAsync(context, cancellationToken);

        // Any settlement pointing at this contract blocks deletion entirely; neither the costs nor
        // the lease are removed.
        if (settlementSchemaReady && await context.RentalSettlements
                .AsNoTracking()
                .AnyAsync(s => s.ContractId == id, cancellationToken))
        {
            throw new RentalValidationException(nameof(id), "Umowa nie może być usunięta — ma powiązane rozliczenia.");
        }

        // Contract costs are queued for removal only when their table exists. They are committed
        // by the same SaveChanges as the lease.
        if (await IsContractCostSchemaReadyAsync(context, cancellationToken))
        {
            List<RentalContractCost> attachedCosts = await context.RentalContractCosts
                .Where(c => c.ContractId == id)
                .ToListAsync(cancellationToken);
            context.RentalContractCosts.RemoveRange(attachedCosts);
        }

        // One SaveChanges commits the cost removals and the lease removal together.
        context.RentalLeases.Remove(entity);
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Inserts or updates one cost line of a contract and returns it in the shape the contract
    /// loader produces. Unlike reads, this fails when the cost table is missing.
    /// </summary>
    public async Task<RentalContractCostDetail> SaveContractCostAsync(
        long contractId,
        RentalContractCostDraft draft,
        CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        await using BranotoDbContext context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        if (!await IsContractCostSchemaReadyAsync(context, cancellationToken))
        {
            throw new RentalValidationException("schema", "Brak tabeli kosztów umowy.");
        }

        // The contract is checked for existence only, so it is read without tracking.
        if (await context.RentalLeases.AsNoTracking().FirstOrDefaultAsync(c => c.Id == contractId, cancellationToken) is null)
        {
            throw new RentalValidationException("contract_id", "Umowa nie istnieje.");
        }

        // Validation runs only after the schema and contract checks pass.
        RentalContractCostDraft validated = await ValidateContractCostAsync(context, draft, cancellationToken);

        DateTime now = _timeProvider.GetUtcNow().UtcDateTime;
        RentalContractCost entity;

        // The update lookup also filters on contractId. A cost id that belongs to another contract
        // is therefore reported as not existing.
        if (validated.Id is { } existingId)
        {
            RentalContractCost? existing = await context.RentalContractCosts
                .FirstOrDefaultAsync(c => c.Id == existingId && c.ContractId == contractId, cancellationToken);

            entity = existing ?? throw new RentalValidationException("id", "Koszt umowy nie istnieje.");
            ApplyContractCost(entity, validated, now);
        }
        else
        {
            // New costs take their contract from the route argument, not from the draft. The
            // remaining fields come from ApplyContractCost, as in the update path.
            entity = new RentalContractCost
            {
                ContractId = contractId,
                CostTypeId = validated.CostTypeId,
                Method = validated.Method,
                Payable = validated.Payable,
                AppliesFrom = validated.AppliesFrom,
                CreatedAt = now,
                UpdatedAt = now
            };

            ApplyContractCost(entity, validated, now);
            context.RentalContractCosts.Add(entity);
        }

        await context.SaveChangesAsync(cancellationToken);

        // The whole cost list is reloaded after the save, and the saved row is picked by its key.
        // The result matches what GetContractAsync would show for that cost.
        IReadOnlyList<RentalContractCostDetail> costs = await LoadContractCostsAsync(context, contractId, cancellationToken);
        return costs.First(c => c.Id == entity.Id);
    }

    /// <summary>
    /// Deletes a cost only when both the cost id and the contract id match. Otherwise it raises a
    /// validation error keyed "id".
    /// </summary>
    public async Task DeleteContractCostAsync(long contractId, long costId, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        await using BranotoDbContext context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        RentalContractCost entity = await context.RentalContractCosts
            .FirstOrDefaultAsync(c => c.Id == costId && c.ContractId == contractId, cancellationToken)
            ?? throw new RentalValidationException("id", "Koszt umowy nie istnieje.");

        context.RentalContractCosts.Remove(entity);
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Słownik kosztów — wspólny per użytkownik. Dla
    /// niezasilonej organizacji `rental_cost_types` nie istnieje: czytanie daje
    /// pustą listę.
    /// </summary>
    public async Task<IReadOnlyList<RentalCostTypeListItem>> ListCostTypesAsync(CancellationToken cancellationToken = default)
    {
        // The session check runs before the schema probe, so an empty dictionary is returned only
        // to a valid session.
        EnsureSession();
        await using BranotoDbContext context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        if (!await IsCostTypeSchemaReadyAsync(context, cancellationToken))
        {
            return [];
        }

        // Rows are ordered by SortOrder, and ties are broken alphabetically by Name.
        List<RentalCostType> rows = await context.RentalCostTypes
            .AsNoTracking()
            .OrderBy(ct => ct.SortOrder)
            .ThenBy(ct => ct.Name)
            .ToListAsync(cancellationToken);

        // Licznik użyć: ile kosztów umów używa danej pozycji.
        // Te same `rental_contract_costs`, ale liczone przez `CostTypeId`.
        Dictionary<long, int> usageCounts = [];
        // Without the contract-cost table the dictionary stays empty, and GetValueOrDefault below
        // yields 0 for every type.
        if (await IsContractCostSchemaReadyAsync(context, cancellationToken))
        {
            // Grouping and counting run in the database, giving one row per CostTypeId that is
            // actually in use.
            var groups = await context.RentalContractCosts
                .AsNoTracking()
                .GroupBy(c => c.CostTypeId)
                .Select(g => new { CostTypeId = g.Key, Count = g.Count() })
                .ToListAsync(cancellationToken);

            usageCounts = groups.ToDictionary(g => g.CostTypeId, g => g.Count);
        }

        // Kind is upper-cased for the code column, while the label is derived from the stored
        // value. A null Unit becomes an empty string. For example, a type referenced by three
        // contract costs shows 3, and an unused type shows 0.
        return rows.Select(row => new RentalCostTypeListItem(
                row.Id,
                row.Name,
                row.Kind.ToUpperInvariant(),
                CostKindLabel(row.Kind),
                row.Unit ?? string.Empty,
                row.IsEnabled,
                row.SortOrder,
                usageCounts.GetValueOrDefault(row.Id)))
            .ToList();
    }

    /// <summary>
    /// Reads one dictionary entry without tracking and returns null when it is absent. It does not
    /// probe the schema first.
    /// </summary>
    public async Task<RentalCostTypeDetail?> GetCostTypeAsync(long id, CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using BranotoDbContext context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        RentalCostType? entity = await context.RentalCostTypes
            .AsNoTracking()
            .FirstOrDefaultAsync(ct => ct.Id == id, cancellationToken);

        return entity is null ? null : ToCostTypeDetail(entity);
    }

    /// <summary>
    /// Inserts or updates a dictionary entry. New entries belong to the current account, and the
    /// method fails when the dictionary table is missing.
    /// </summary>
    public async Task<RentalCostTypeDetail> SaveCostTypeAsync(RentalCostTypeDraft draft, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        long accountId = RequireAccountId();
        await using BranotoDbContext context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        if (!await IsCostTypeSchemaReadyAsync(context, cancellationToken))
        {
            throw new RentalValidationException("schema", "Brak tabeli słownika kosztów.");
        }

        RentalCostTypeDraft validated = await ValidateCostTypeAsync(context, draft, cancellationToken);

        DateTime now = _timeProvider.GetUtcNow().UtcDateTime;
        RentalCostType entity;

        // An Id in the draft selects update mode. An unknown Id raises a validation error instead
        // of creating a row.
        if (validated.Id is { } existingId)
        {
            RentalCostType? existing = await context.RentalCostTypes
                .FirstOrDefaultAsync(ct => ct.Id == existingId, cancellationToken);

            entity = existing ?? throw new RentalValidationException("id", "Pozycja słownika nie istnieje.");
            ApplyCostType(entity, validated, now);
        }
        else
        {
            // Name and Kind are set in the initializer, and the rest of the mapping comes from
            // ApplyCostType, shared with the update path.
            entity = new RentalCostType
            {
                OrganizationAccountId = accountId,
                Name = validated.Name,
                Kind = validated.Kind,
                CreatedAt = now,
                UpdatedAt = now
            };

            ApplyCostType(entity, validated, now);
            context.RentalCostTypes.Add(entity);
        }

        // The detail is built from the tracked entity after the save, without a second query.
        await context.SaveChangesAsync(cancellationToken);
        return ToCostTypeDetail(entity);
    }

    /// <summary>
    /// Deletes a dictionary entry unless some contract cost still references it. An unknown id
    /// throws a validation error keyed "id".
    /// </summary>
    public async Task DeleteCostTypeAsync(long id, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        await using BranotoDbContext context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        RentalCostType entity = await context.RentalCostTypes
            .FirstOrDefaultAsync(ct => ct.Id == id, cancellationToken)
            ?? throw new RentalValidationException("id", "Pozycja słownika nie istnieje.");

        // Without the contract-cost table no usage can exist, so the entry is deleted without the
        // usage query.
        bool contractCostSchemaReady = await IsContractCostSchemaReadyAsync(context, cancellationToken);

        // Any referencing contract cost blocks deletion. The error message points the user to
        // disabling the entry instead.
        if (contractCostSchemaReady && await context.RentalContractCosts
                .AsNoTracking()
                .AnyAsync(c => c.CostTypeId == id, cancellationToken))
        {
            throw new RentalValidationException("id", "Pozycja słownika jest używana w umowach — wyłącz ją zamiast usuwać.");
        }

        context.RentalCostTypes.Remove(entity);
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Domyślny seed: instaluje standardowy zestaw typów
    /// kosztów. Pomija pozycje o istniejącej nazwie — operacja idempotentna.
    /// Zwraca liczbę dodanych.
    /// </summary>
    public async Task<int> SeedDefaultCostTypesAsync(CancellationToken cancellationToken = default)
    {
        // Requires edit rights and a resolved account, because every inserted default is assigned
        // to that account.
        _authorization.RequireEdit();
        long accountId = RequireAccountId();
        await using BranotoDbContext context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        if (!await IsCostTypeSchemaReadyAsync(context, cancellationToken))
        {
            throw new RentalValidationException("schema", "Brak tabeli słownika kosztów.");
        }

        // Existing names are compared case-insensitively. A stored name that differs from a
        // default only in letter case still causes that default to be skipped.
        HashSet<string> existingNames = new(
            await context.RentalCostTypes.AsNoTracking().Select(ct => ct.Name).ToListAsync(cancellationToken),
            StringComparer.OrdinalIgnoreCase);

        DateTime now = _timeProvider.GetUtcNow().UtcDateTime;
        int added = 0;

        // Defaults are processed in the order RentalCostTypeDefaults.All yields them.
        foreach (RentalCostTypeDefinition definition in RentalCostTypeDefaults.All())
        {
            if (existingNames.Contains(definition.Name))
            {
                continue;
            }

            RentalCostType entity = new()
            {
                OrganizationAccountId = accountId,
                Name = definition.Name,
                Kind = definition.Kind,
                CreatedAt = now,
                UpdatedAt = now
            };

            // Each default is mapped through the same ApplyCostType as a user draft, using a null
            // Id, enabled set to true, and the definition's unit and sort order.
            ApplyCostType(entity, new RentalCostTypeDraft(null, definition.Name, definition.Kind, definition.Unit, true, definition.SortOrder), now);
            context.RentalCostTypes.Add(entity);
            // The new name is recorded at once, so a name repeated inside the defaults list is
            // inserted only once.
            existingNames.Add(definition.Name);
            added++;
        }

        // All inserts are committed in one save. When every default already exists, nothing is
        // added and the method returns 0.
        await context.SaveChangesAsync(cancellationToken);
        return added;
    }

    /// <summary>
    /// Lists settlements with their contract number, property name and tenant name. Because these
    /// are inner joins, a settlement whose lease, property or tenant row is missing is left out.
    /// </summary>
    public async Task<IReadOnlyList<RentalSettlementListItem>> ListSettlementsAsync(CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using BranotoDbContext context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        var settlements = await (from s in context.RentalSettlements.AsNoTracking()
                                 join c in context.RentalLeases.AsNoTracking() on s.ContractId equals c.Id
                                 join p in context.RentalProperties.AsNoTracking() on c.PropertyId equals p.Id
                                 join t in context.RentalTenants.AsNoTracking() on c.TenantId equals t.Id
                                 orderby s.PeriodYear descending, s.PeriodMonth descending, s.Id descending
                                 select new { s, c.ContractNo, PropertyName = p.Name, TenantName = t.Name })
            .ToListAsync(cancellationToken);

        // The newest period comes first, and ties are broken by descending Id. The period label
        // pads the month to two digits, so month 3 shows as "03". Status is upper-cased, and a
        // null contract number becomes an empty string.
        return settlements
            .Select(row => new RentalSettlementListItem(
                row.s.Id,
                row.s.ContractId,
                row.ContractNo ?? string.Empty,
                row.PropertyName,
                row.TenantName,
                row.s.PeriodYear,
                row.s.PeriodMonth,
                $"{row.s.PeriodYear}-{row.s.PeriodMonth:D2}",
                row.s.Status.ToUpperInvariant(),
                SettlementStatusLabel(row.s.Status),
                Round(row.s.TotalAmount)))
            .ToList();
    }

    /// <summary>
    /// Returns null for an unknown settlement. Otherwise it delegates to BuildSettlementDetailAsync
    /// using the same context.
    /// </summary>
    public async Task<RentalSettlementDetail?> GetSettlementAsync(long id, CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using BranotoDbContext context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        RentalSettlement? settlement = await context.RentalSettlements
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == id, cancellationToken);

        if (settlement is null)
        {
            return null;
        }

        return await BuildSettlementDetailAsync(context, settlement, cancellationToken);
    }

    /// <summary>
    /// Widok pomiarów: lista ilościowych kosztów pomiarowych
    /// umowy z wartością bieżąco obliczoną za okres.
    /// Tylko do odczytu, nic nie zapisuje. Brak schemy albo nieistniejąca
    /// umowa zwraca pustą listę.
    /// </summary>
    public async Task<IReadOnlyList<RentalSettlementQuantityInput>> GetSettlementQuantityInputsAsync(
        long contractId,
        int year,
        int month,
        CancellationToken cancellationToken = default)
    {
        EnsureSession();

        // The month is checked before the database is opened. Without this check, the DateOnly
        // constructor below would throw for an out-of-range month.
        if (month is < 1 or > 12)
        {
            throw new RentalValidationException("period_month", "Miesiąc poza zakresem 1..12.");
        }

        await using BranotoDbContext context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        if (!await IsContractCostSchemaReadyAsync(context, cancellationToken))
        {
            return [];
        }

        if (await context.RentalLeases
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == contractId, cancellationToken) is null)
        {
            return [];
        }

        // The period spans the whole calendar month. For month 4, the first day plus one month
        // minus one day gives day 30.
        DateOnly periodStart = new(year, month, 1);
        DateOnly periodEnd = periodStart.AddMonths(1).AddDays(-1);
        // A cost is included when its validity range overlaps the period, and a null AppliesTo
        // means open-ended. The inner join drops costs whose type row is missing.
        var costs = await context.RentalContractCosts
            .AsNoTracking()
            .Join(context.RentalCostTypes.AsNoTracking(), c => c.CostTypeId, ct => ct.Id, (c, ct) => new { Cost = c, Type = ct })
            .Where(x => x.Cost.ContractId == contractId
                && x.Cost.AppliesFrom <= periodEnd
                && (x.Cost.AppliesTo == null || x.Cost.AppliesTo >= periodStart))
            .OrderBy(x => x.Type.SortOrder)
            .ThenBy(x => x.Type.Name)
            .ToListAsync(cancellationToken);

        // Ilości podaje użytkownik tylko dla metod PERSON, METER i INVOICE; wartość bieżąca
        // pochodzi z rozliczenia tego okresu, jeśli już je wygenerowano.
        List<RentalSettlementItem> existing = await context.RentalSettlements
            .AsNoTracking()
            .Where(s => s.ContractId == contractId && s.PeriodYear == year && s.PeriodMonth == month)
            .Join(context.RentalSettlementItems.AsNoTracking(), s => s.Id, i => i.SettlementId, (s, i) => i)
            .ToListAsync(cancellationToken);

        // Costs whose method is not PERSON, METER or INVOICE are skipped, so the result can be
        // shorter than the active cost list.
        List<RentalSettlementQuantityInput> result = [];
        foreach (var row in costs)
        {
            // The stored method is upper-cased so the comparison with the constants does not
            // depend on how it was stored.
            string method = row.Cost.Method.ToUpperInvariant();
            if (method is not (RentalCostKinds.Person or RentalCostKinds.Meter or RentalCostKinds.Invoice))
            {
                continue;
            }

            // The item from an already generated settlement is matched by cost type. If several
            // items share that type, the first one wins. With no settlement for the period, item
            // is null and current stays null.
            RentalSettlementItem? item = existing.FirstOrDefault(i => i.CostTypeId == row.Cost.CostTypeId);
            decimal? previous = null;
            // The current value is read differently per method: PERSON uses the item's quantity,
            // INVOICE uses its amount, and METER parses the reading from the item's ParamsJson.
            decimal? current = method switch
            {
                RentalCostKinds.Person => item?.Quantity,
                RentalCostKinds.Invoice => item?.Amount,
                _ => TryReadMeterReading(item?.ParamsJson),
            };
            // The previous value exists only for meters. It comes from an earlier period's
            // reading, or falls back to the contract's initial meter reading when none is found.
            if (method == RentalCostKinds.Meter)
            {
                previous = await PreviousMeterReadingAsync(context, contractId, row.Cost.CostTypeId, year, month, cancellationToken)
                    ?? row.Cost.MeterInitialReading;
            }

            result.Add(new RentalSettlementQuantityInput(
                row.Cost.CostTypeId, row.Type.Name, method, row.Type.Unit ?? string.Empty, row.Cost.Rate, previous, current));
        }

        return result;
    }

    /// <summary>
    /// Sets a settlement's status to any value in RentalSettlementStatuses.All and returns the
    /// refreshed detail. The current status is not checked before the change.
    /// </summary>
    public async Task<RentalSettlementDetail> UpdateSettlementStatusAsync(
        long id,
        string status,
        CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        // The input is trimmed and upper-cased before validation. For example, " draft " becomes
        // "DRAFT" and is stored in that form.
        string normalized = status.Trim().ToUpperInvariant();

        if (!RentalSettlementStatuses.All.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            throw new RentalValidationException(nameof(status), "Nieprawidłowy status.");
        }

        await using BranotoDbContext context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        RentalSettlement settlement = await context.RentalSettlements
            .FirstOrDefaultAsync(s => s.Id == id, cancellationToken)
            ?? throw new RentalValidationException(nameof(id), "Nie znaleziono rozliczenia.");

        settlement.Status = normalized;
        settlement.UpdatedAt = _timeProvider.GetUtcNow().UtcDateTime;
        await context.SaveChangesAsync(cancellationToken);

        // The detail is re-read through GetSettlementAsync, which opens its own context. The
        // null-forgiving operator relies on the row that was just saved still being present.
        return (await GetSettlementAsync(id, cancellationToken))!;
    }

    /// <summary>
    /// Usunięcie szkicu rozliczenia: tylko szkice, w transakcji
    /// wiersze pozycji + nagłówek.
    /// </summary>
    public async Task DeleteSettlementAsync(long id, CancellationToken cancellationToken = default)
    {
        _authorization.RequireEdit();
        await using BranotoDbContext context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        RentalSettlement settlement = await context.RentalSettlements
            .FirstOrDefaultAsync(s => s.Id == id, cancellationToken)
            ?? throw new RentalValidationException(nameof(id), "Nie znaleziono rozliczenia.");

        // The DRAFT check ignores letter case, so a lower-case stored status also passes.
        if (!string.Equals(settlement.Status, "DRAFT", StringComparison.OrdinalIgnoreCase))
        {
            throw new RentalValidationException("status", "Usunąć można tylko rozliczenia w statusie DRAFT.");
        }

        // Item rows are loaded and removed together with the header in a single SaveChanges, so
        // either both go or neither does.
        List<RentalSettlementItem> items = await context.RentalSettlementItems
            .Where(i => i.SettlementId == id)
            .ToListAsync(cancellationToken);

        context.RentalSettlementItems.RemoveRange(items);
        context.RentalSettlements.Remove(settlement);
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Dodaje do rozliczenia szkicu wiersz korekty: ręczna
    /// pozycja „Korekta" (opłata za odbiór ekologiczny, uzgodnienie).
    /// Suma nagłówka jest następnie przeliczana.
    /// </summary>
    public async Task AddSettlementAdjustmentAsync(
        long settlementId,
        string label,
        decimal amount,
        string? note,
        CancellationToken cancellationToken = default)
    {
        // Adds a manual ADJUST line to a draft settlement and then updates the header total. An
        // unknown settlement or a non-draft status throws before anything is written.
        _authorization.RequireEdit();
        await using BranotoDbContext context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        RentalSettlement settlement = await context.RentalSettlements
            .FirstOrDefaultAsync(s => s.Id == settlementId, cancellationToken)
            ?? throw new RentalValidationException("id", "Nie znaleziono rozliczenia.");

        if (!string.Equals(settlement.Status, "DRAFT", StringComparison.OrdinalIgnoreCase))
        {
            throw new RentalValidationException("status", "Korekty można dodawać tylko do szkiców (DRAFT).");
        }

        // A null label is treated as empty, so a null or whitespace-only label fails the required
        // check.
        string normalizedLabel = (label ?? string.Empty).Trim();

        if (normalizedLabel.Length == 0)
        {
            throw new RentalValidationException("label", "Etykieta korekty jest wymagana.");
        }

        // Labels longer than 160 characters are cut to their first 160. The amount goes through
        // Round, and the note goes through NullIfEmpty.
        context.RentalSettlementItems.Add(new RentalSettlementItem
        {
            SettlementId = settlementId,
            Label = normalizedLabel.Length > 160 ? normalizedLabel[..160] : normalizedLabel,
            MethodSnapshot = "ADJUST",
            Amount = Round(amount),
            Note = NullIfEmpty(note)
        });

        // The item is saved first so that it is in the database before RecalcSettlementTotalAsync
        // runs. The second save stores whatever that call changed on the tracked settlement.
        await context.SaveChangesAsync(cancellationToken);
        await RecalcSettlementTotalAsync(context, settlement, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
    }
}
