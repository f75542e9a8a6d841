using NorlaVia.Application.Rentals;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Domain.Enums;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace NorlaVia.Infrastructure.Rentals;

public sealed partial class RentalService : IRentalService
{
    public async Task<RentalContractDetail?> GetContractAsync(long id, CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using BranotoDbContext context = await byk.CreateDbContextAsync(cancellationToken);
        RentalLease? entity = await context.RentalLeases
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == id, cancellationToken);

        if (entity is null)
        {
            return null;
        }

        IReadOnlyList<RentalContractCostDetail> costs = await LoadContractCostsAsync(context, id, cancellationToken);
        return ToContractDetail(entity, costs);
    }

    public async Task<RentalContractDetail> SaveContractAsync(RentalContractDraft draft, CancellationToken cancellationToken = default)
    {
        AuthorizedEditor editor = byo.RequireEdit();
        AuthenticatedUser user = editor.User;
        long accountId = RequireAccountId();
        await using BranotoDbContext context = await byk.CreateDbContextAsync(cancellationToken);
        RentalContractDraft validated = await ValidateContractAsync(context, draft, cancellationToken);

        DateTime now = byn.GetUtcNow().UtcDateTime;
        RentalLease entity;

        if (validated.Id is { } existingId)
        {
            RentalLease? existing = await context.RentalLeases
                .FirstOrDefaultAsync(c => c.Id == existingId, cancellationToken);

            entity = existing ?? throw new RentalValidationException("id", "Umowa nie istnieje.");
            ApplyContract(entity, validated, now);
        }
        else
        {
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
            context.RentalLeases.Add(entity);
        }

        await context.SaveChangesAsync(cancellationToken);

        IReadOnlyList<RentalContractCostDetail> costs = await LoadContractCostsAsync(context, entity.Id, cancellationToken);
        return ToContractDetail(entity, costs);
    }

    public async Task DeleteContractAsync(long id, CancellationToken cancellationToken = default)
    {
        byo.RequireEdit();
        await using BranotoDbContext context = await byk.CreateDbContextAsync(cancellationToken);
        RentalLease? entity = await context.RentalLeases
            .FirstOrDefaultAsync(c => c.Id == id, cancellationToken);

        if (entity is null)
        {
            throw new RentalValidationException(nameof(id), "Umowa nie istnieje.");
        }

        bool settlementSchemaReady = await IsSettlementSchemaReadyAsync(context, cancellationToken);

        if (settlementSchemaReady && await context.RentalSettlements
                .AsNoTracking()
                .AnyAsync(s => s.ContractId == id, cancellationToken))
        {
            throw new RentalValidationException(nameof(id), "Umowa nie może być usunięta — ma powiązane rozliczenia.");
        }

        if (await IsContractCostSchemaReadyAsync(context, cancellationToken))
        {
            List<RentalContractCost> attachedCosts = await context.RentalContractCosts
                .Where(c => c.ContractId == id)
                .ToListAsync(cancellationToken);
            context.RentalContractCosts.RemoveRange(attachedCosts);
        }

        context.RentalLeases.Remove(entity);
        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task<RentalContractCostDetail> SaveContractCostAsync(
        long contractId,
        RentalContractCostDraft draft,
        CancellationToken cancellationToken = default)
    {
        byo.RequireEdit();
        await using BranotoDbContext context = await byk.CreateDbContextAsync(cancellationToken);

        if (!await IsContractCostSchemaReadyAsync(context, cancellationToken))
        {
            throw new RentalValidationException("schema", "Brak tabeli kosztów umowy.");
        }

        if (await context.RentalLeases.AsNoTracking().FirstOrDefaultAsync(c => c.Id == contractId, cancellationToken) is null)
        {
            throw new RentalValidationException("contract_id", "Umowa nie istnieje.");
        }

        RentalContractCostDraft validated = await ValidateContractCostAsync(context, draft, cancellationToken);

        DateTime now = byn.GetUtcNow().UtcDateTime;
        RentalContractCost entity;

        if (validated.Id is { } existingId)
        {
            RentalContractCost? existing = await context.RentalContractCosts
                .FirstOrDefaultAsync(c => c.Id == existingId && c.ContractId == contractId, cancellationToken);

            entity = existing ?? throw new RentalValidationException("id", "Koszt umowy nie istnieje.");
            ApplyContractCost(entity, validated, now);
        }
        else
        {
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

        IReadOnlyList<RentalContractCostDetail> costs = await LoadContractCostsAsync(context, contractId, cancellationToken);
        return costs.First(c => c.Id == entity.Id);
    }

    public async Task DeleteContractCostAsync(long contractId, long costId, CancellationToken cancellationToken = default)
    {
        byo.RequireEdit();
        await using BranotoDbContext context = await byk.CreateDbContextAsync(cancellationToken);

        RentalContractCost entity = await context.RentalContractCosts
            .FirstOrDefaultAsync(c => c.Id == costId && c.ContractId == contractId, cancellationToken)
            ?? throw new RentalValidationException("id", "Koszt umowy nie istnieje.");

        context.RentalContractCosts.Remove(entity);
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Słownik kosztów (BACKLOG §1.6) — wspólny per użytkownik. Dla
    /// niezasilonej organizacji `rental_cost_types` nie istnieje: czytanie daje
    /// pustą listę.
    /// </summary>
    public async Task<IReadOnlyList<RentalCostTypeListItem>> ListCostTypesAsync(CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using BranotoDbContext context = await byk.CreateDbContextAsync(cancellationToken);

        if (!await IsCostTypeSchemaReadyAsync(context, cancellationToken))
        {
            return [];
        }

        List<RentalCostTypeRow> rows = await ReadCostTypesAsync(context, activeOnly: false, cancellationToken);

        // Licznik użyć (BACKLOG §1.6): ile kosztów umów używa danej pozycji.
        // Te same `rental_contract_costs`, ale liczone przez `CostTypeId`.
        Dictionary<long, int> usageCounts = [];
        if (await IsContractCostSchemaReadyAsync(context, cancellationToken))
        {
            var groups = await context.RentalContractCosts
                .AsNoTracking()
                .GroupBy(c => c.CostTypeId)
                .Select(g => new { CostTypeId = g.Key, Count = g.Count() })
                .ToListAsync(cancellationToken);

            usageCounts = groups.ToDictionary(g => g.CostTypeId, g => g.Count);
        }

        return rows.Select(row => new RentalCostTypeListItem(
                row.Id,
                row.Name,
                row.Kind,
                row.IsActive,
                row.DefaultAmount,
                row.DefaultFormula,
                usageCounts.GetValueOrDefault(row.Id)))
            .ToList();
    }

    public async Task<RentalCostTypeDetail?> GetCostTypeAsync(long id, CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using BranotoDbContext context = await byk.CreateDbContextAsync(cancellationToken);

        RentalCostType? entity = await context.RentalCostTypes
            .AsNoTracking()
            .FirstOrDefaultAsync(ct => ct.Id == id, cancellationToken);

        return entity is null ? null : ToCostTypeDetail(entity);
    }

    public async Task<RentalCostTypeDetail> SaveCostTypeAsync(RentalCostTypeDraft draft, CancellationToken cancellationToken = default)
    {
        byo.RequireEdit();
        long accountId = RequireAccountId();
        await using BranotoDbContext context = await byk.CreateDbContextAsync(cancellationToken);

        if (!await IsCostTypeSchemaReadyAsync(context, cancellationToken))
        {
            throw new RentalValidationException("schema", "Brak tabeli słownika kosztów.");
        }

        RentalCostTypeDraft validated = await ValidateCostTypeAsync(context, draft, cancellationToken);

        DateTime now = byn.GetUtcNow().UtcDateTime;
        RentalCostType entity;

        if (validated.Id is { } existingId)
        {
            RentalCostType? existing = await context.RentalCostTypes
                .FirstOrDefaultAsync(ct => ct.Id == existingId, cancellationToken);

            entity = existing ?? throw new RentalValidationException("id", "Pozycja słownika nie istnieje.");
            ApplyCostType(entity, validated, now);
        }
        else
        {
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

        await context.SaveChangesAsync(cancellationToken);
        return ToCostTypeDetail(entity);
    }

    public async Task DeleteCostTypeAsync(long id, CancellationToken cancellationToken = default)
    {
        byo.RequireEdit();
        await using BranotoDbContext context = await byk.CreateDbContextAsync(cancellationToken);

        RentalCostType entity = await context.RentalCostTypes
            .FirstOrDefaultAsync(ct => ct.Id == id, cancellationToken)
            ?? throw new RentalValidationException("id", "Pozycja słownika nie istnieje.");

        bool contractCostSchemaReady = await IsContractCostSchemaReadyAsync(context, cancellationToken);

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
    /// Domyślny seed (BACKLOG §1.6): instaluje standardowy zestaw typów
    /// kosztów. Pomija pozycje o istniejącej nazwie — operacja idempotentna.
    /// Zwraca liczbę dodanych.
    /// </summary>
    public async Task<int> SeedDefaultCostTypesAsync(CancellationToken cancellationToken = default)
    {
        byo.RequireEdit();
        long accountId = RequireAccountId();
        await using BranotoDbContext context = await byk.CreateDbContextAsync(cancellationToken);

        if (!await IsCostTypeSchemaReadyAsync(context, cancellationToken))
        {
            throw new RentalValidationException("schema", "Brak tabeli słownika kosztów.");
        }

        HashSet<string> existingNames = new(
            await context.RentalCostTypes.AsNoTracking().Select(ct => ct.Name).ToListAsync(cancellationToken),
            StringComparer.OrdinalIgnoreCase);

        DateTime now = byn.GetUtcNow().UtcDateTime;
        int added = 0;

        foreach (RentalCostTypeDefinition definition in RentalCostTypeDefaults.Both())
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
                IsActive = true,
                DefaultAmount = definition.DefaultAmount,
                DefaultFormula = definition.DefaultFormula,
                CreatedAt = now,
                UpdatedAt = now
            };

            ApplyCostType(entity, new RentalCostTypeDraft(null, definition.Name, definition.Kind), now);
            entity.IsActive = true;
            entity.DefaultAmount = definition.DefaultAmount;
            entity.DefaultFormula = definition.DefaultFormula;
            context.RentalCostTypes.Add(entity);
            existingNames.Add(definition.Name);
            added++;
        }

        await context.SaveChangesAsync(cancellationToken);
        return added;
    }

    public async Task<IReadOnlyList<RentalSettlementListItem>> ListSettlementsAsync(CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using BranotoDbContext context = await byk.CreateDbContextAsync(cancellationToken);

        List<RentalSettlement> settlements = await context.RentalSettlements
            .AsNoTracking()
            .OrderByDescending(s => s.PeriodYear)
            .ThenByDescending(s => s.PeriodMonth)
            .ThenByDescending(s => s.Id)
            .ToListAsync(cancellationToken);

        Dictionary<long, string> names = await LoadPropertyNameMapAsync(
            context,
            settlements.Select(s => s.PropertyId).Distinct(),
            cancellationToken);

        return settlements
            .Select(s => new RentalSettlementListItem(
                s.Id,
                s.ContractId,
                s.PeriodYear,
                s.PeriodMonth,
                s.PeriodFrom,
                s.PeriodTo,
                s.Status,
                Round(s.Total),
                s.InvoiceNumber,
                s.GeneratedAt,
                names.GetValueOrDefault(s.PropertyId), // null: nieruchomość usunięta
                null))
            .ToList();
    }

    public async Task<RentalSettlementDetail?> GetSettlementAsync(long id, CancellationToken cancellationToken = default)
    {
        EnsureSession();
        await using BranotoDbContext context = await byk.CreateDbContextAsync(cancellationToken);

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
    /// Widok pomiarów (BACKLOG §1.4): lista ilościowych kosztów pomiarowych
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

        if (month is < 1 or > 12)
        {
            throw new RentalValidationException("period_month", "Miesiąc poza zakresem 1..12.");
        }

        await using BranotoDbContext context = await byk.CreateDbContextAsync(cancellationToken);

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

        List<RentalContractCost> costs = await context.RentalContractCosts
            .AsNoTracking()
            .Where(c => c.ContractId == contractId)
            .ToListAsync(cancellationToken);

        // Tylko `METERED` (BACKLOG §1.6): to wyłączna ścieżka ilościowa
        // kalkulatora. Innym metodom wkład ilościowy nie istnieje.
        List<RentalContractCost> measured = RentalCalculator
            .FilterCostsForPeriod(costs, year, month)
            .Where(c => string.Equals(c.Method, RentalCostMethods.Metered, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (measured.Count == 0)
        {
            return [];
        }

        // Bieżąca wartość za bieżący okres (już przemnożona przez udział).
        RentalSettlementCalculation preview = RentalCalculator.Calculate(
            costs,
            new RentalSettlementPeriod(year, month));

        Dictionary<long, decimal> freshAmounts = preview.Lines
            .Where(l => l.SourceCostId is not null)
            .ToDictionary(
                l => l.SourceCostId!.Value,
                l => Round(l.Amount));

        return measured
            .Select(c => new RentalSettlementQuantityInput(
                c.Id,
                c.CostType!.Name,
                c.Quantity,
                c.QuantityPeriod,
                string.IsNullOrWhiteSpace(c.QuantityUnit) ? "jedn." : c.QuantityUnit!,
                freshAmounts.GetValueOrDefault(c.Id)))
            .ToList();
    }

    /// <summary>
    /// Generuje rozliczenie za (rok, miesiąc): kalkulator (BACKLOG §1.2) →
    /// zapis nagłówka + wierszy. Wcześniejsze rozliczenie tej umowy za ten
    /// sam okres jest zastępowane.
    /// </summary>
    public async Task<RentalSettlementDetail> GenerateSettlementAsync(
        long contractId,
        int year,
        int month,
        IReadOnlyDictionary<long, decimal?>? quantities,
        CancellationToken cancellationToken = default)
    {
        AuthorizedEditor editor = byo.RequireEdit();
        AuthenticatedUser user = editor.User;
        long accountId = RequireAccountId();
        await using BranotoDbContext context = await byk.CreateDbContextAsync(cancellationToken);

        if (!await IsSettlementSchemaReadyAsync(context, cancellationToken))
        {
            throw new RentalValidationException("schema", "Brak tabel rozliczeń m2m.");
        }

        RentalLease? contract = await context.RentalLeases
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == contractId, cancellationToken);

        if (contract is null)
        {
            throw new RentalValidationException(nameof(contractId), "Nie znaleziono umowy.");
        }

        List<RentalSettlement> existing = await context.RentalSettlements
            .Where(s => s.ContractId == contractId && s.PeriodYear == year && s.PeriodMonth == month)
            .ToListAsync(cancellationToken);

        if (existing.Count > 0)
        {
            List<RentalSettlementItem> existingItems = await context.RentalSettlementItems
                .Where(i => existing.Select(s => s.Id).Contains(i.SettlementId))
                .ToListAsync(cancellationToken);

            context.RentalSettlementItems.RemoveRange(existingItems);
            context.RentalSettlements.RemoveRange(existing);
        }

        IReadOnlyDictionary<long, RentalApartmentArea> apartmentAreas = await LoadApartmentAreasAsync(
            context,
            contract.PropertyId,
            cancellationToken);

        IReadOnlyList<RentalContractCost> costs = await LoadRawContractCostsAsync(
            context,
            contractId,
            cancellationToken);

        RentalSettlementCalculation calculation = RentalCalculator.Calculate(
            costs,
            new RentalSettlementPeriod(year, month),
            quantities ?? new Dictionary<long, decimal?>(),
            apartmentAreas);

        void PersistCurrentDraft()
        {
            DateTime now = byn.GetUtcNow().UtcDateTime;
            RentalSettlement settlement = new()
            {
                OrganizationAccountId = accountId,
                UserId = user.Id,
                StatusUpdatedAt = now,
                ContractId = contractId,
                PropertyId = contract.PropertyId,
                PeriodYear = year,
                PeriodMonth = month,
                PeriodFrom = DateOnly.FromDateTime(calculation.Period.From),
                PeriodTo = DateOnly.FromDateTime(calculation.Period.To),
                Status = "DRAFT",
                Total = Round(calculation.Total),
                GeneratedAt = now,
                CreatedAt = now,
                UpdatedAt = now
            };

            context.RentalSettlements.Add(settlement);
            context.SaveChanges();

            foreach (RentalSettlementLine line in calculation.Lines)
            {
                context.RentalSettlementItems.Add(new RentalSettlementItem
                {
                    SettlementId = settlement.Id,
                    Label = line.Label,
                    MethodSnapshot = line.Method,
                    Amount = Round(line.Amount),
                    Quantity = line.Quantity,
                    QuantityUnit = line.QuantityUnit,
                    Status = (int)line.Status,
                    Note = line.Note
                });
            }

            context.SaveChanges();
        }

        PersistCurrentDraft();

        RentalSettlement saved = await context.RentalSettlements
            .AsNoTracking()
            .FirstAsync(s =>
                s.ContractId == contractId && s.PeriodYear == year && s.PeriodMonth == month,
                cancellationToken);

        return await BuildSettlementDetailAsync(context, saved, cancellationToken);
    }

    public async Task<RentalSettlementDetail> UpdateSettlementStatusAsync(
        long id,
        string status,
        CancellationToken cancellationToken = default)
    {
        byo.RequireEdit();
        string normalized = status.Trim().ToUpperInvariant();

        if (!RentalSettlementStatuses.All.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            throw new RentalValidationException(nameof(status), "Nieprawidłowy status.");
        }

        await using BranotoDbContext context = await byk.CreateDbContextAsync(cancellationToken);

        RentalSettlement settlement = await context.RentalSettlements
            .FirstOrDefaultAsync(s => s.Id == id, cancellationToken)
            ?? throw new RentalValidationException(nameof(id), "Nie znaleziono rozliczenia.");

        settlement.Status = normalized;
        settlement.UpdatedAt = byn.GetUtcNow().UtcDateTime;
        await context.SaveChangesAsync(cancellationToken);

        return (await GetSettlementAsync(id, cancellationToken))!;
    }

    /// <summary>
    /// Usunięcie szkicu rozliczenia (BACKLOG §1.4): tylko szkice, w transakcji
    /// wiersze pozycji + nagłówek.
    /// </summary>
    public async Task DeleteSettlementAsync(long id, CancellationToken cancellationToken = default)
    {
        byo.RequireEdit();
        await using BranotoDbContext context = await byk.CreateDbContextAsync(cancellationToken);

        RentalSettlement settlement = await context.RentalSettlements
            .FirstOrDefaultAsync(s => s.Id == id, cancellationToken)
            ?? throw new RentalValidationException(nameof(id), "Nie znaleziono rozliczenia.");

        if (!string.Equals(settlement.Status, "DRAFT", StringComparison.OrdinalIgnoreCase))
        {
            throw new RentalValidationException("status", "Usunąć można tylko rozliczenia w statusie DRAFT.");
        }

        List<RentalSettlementItem> items = await context.RentalSettlementItems
            .Where(i => i.SettlementId == id)
            .ToListAsync(cancellationToken);

        context.RentalSettlementItems.RemoveRange(items);
        context.RentalSettlements.Remove(settlement);
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Dodaje do rozliczenia szkicu wiersz korekty (BACKLOG §1.4): ręczna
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
        byo.RequireEdit();
        await using BranotoDbContext context = await byk.CreateDbContextAsync(cancellationToken);

        RentalSettlement settlement = await context.RentalSettlements
            .FirstOrDefaultAsync(s => s.Id == settlementId, cancellationToken)
            ?? throw new RentalValidationException("id", "Nie znaleziono rozliczenia.");

        if (!string.Equals(settlement.Status, "DRAFT", StringComparison.OrdinalIgnoreCase))
        {
            throw new RentalValidationException("status", "Korekty można dodawać tylko do szkiców (DRAFT).");
        }

        string normalizedLabel = (label ?? string.Empty).Trim();

        if (normalizedLabel.Length == 0)
        {
            throw new RentalValidationException("label", "Etykieta korekty jest wymagana.");
        }

        context.RentalSettlementItems.Add(new RentalSettlementItem
        {
            SettlementId = settlementId,
            Label = normalizedLabel.Length > 160 ? normalizedLabel[..160] : normalizedLabel,
            MethodSnapshot = "ADJUST",
            Amount = Round(amount),
            Note = NullIfEmpty(note)
        });

        await context.SaveChangesAsync(cancellationToken);
        await RecalcSettlementTotalAsync(context, settlement, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
    }
}
