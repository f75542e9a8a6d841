/*
 * Read-only queries for rentals: cost types with how many contract costs use each, settlements
 * with their distributor client's name, a contract's settlement quantities, and detailed cost rows
 * for one contract. Each public method calls EnsureSession, then opens its own context from
 * dbFactory and disposes it on return. Queries against tables that may be absent are guarded by
 * schema-readiness checks, and a schema that is not ready gives an empty list instead of an error.
 * GetSettlementContractCostsAsync runs on a context supplied by its caller and merges cost rows,
 * version history, asset-model context and per-month charge quantities.
 */
using NorlaVia.Application.Rentals;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Rentals;

public sealed partial class RentalService : IRentalService
{
    /// <summary>
    /// Cost types are sorted by SortOrder with Name breaking ties, and each carries a usage count
    /// computed by a GROUP BY in the database.
    /// </summary>
    public async Task<IReadOnlyList<RentalCostTypeListItem>> GetCostTypesAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureSession();

        // The context belongs to this call alone and is disposed when the method returns,
        // including on cancellation.
        await using var context = await dbFactory.CreateDbContextAsync(cancellationToken);

        // Returning early means no query reaches a cost type table that is not there.
        if (!await IsCostTypeSchemaReadyAsync(context, cancellationToken))
        {
            return [];
        }

        var costTypes = await context.RentalCostTypes
            .AsNoTracking()
            .OrderBy(ct => ct.SortOrder)
            .ThenBy(ct => ct.Name)
            .ToListAsync(cancellationToken);

        // Tabela kosztów najmu może nie istnieć na starszej bazie. Wtedy brak użycia jest poprawnym wynikiem.
        var usage = await IsContractCostSchemaReadyAsync(context, cancellationToken)
            ? await context.RentalContractCosts
                .AsNoTracking()
                .GroupBy(c => c.CostTypeId)
                .Select(g => new { CostTypeId = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.CostTypeId, x => x.Count, cancellationToken)
            : new Dictionary<long, int>();

        // Usage counts every contract cost row with no status filter, so cancelled costs count
        // too; a type referenced by three rows gets 3, and one with no rows falls back to 0.
        return costTypes
            .Select(ct => new RentalCostTypeListItem(
                ct.Id,
                ct.Name,
                ct.SortOrder,
                ct.RequiresQuantityOnInvoice,
                ct.Description,
                usage.TryGetValue(ct.Id, out var contractUsageCount) ? contractUsageCount : 0))
            .ToList();
    }

    public async Task<IReadOnlyList<RentalSettlementQuantityInput>> GetSettlementQuantitiesAsync(
        long contractId,
        CancellationToken cancellationToken = default)
    {
        EnsureSession();

        await using var context = await dbFactory.CreateDbContextAsync(cancellationToken);

        // All the quantity logic sits in the shared helper, which runs on this short-lived
        // context.
        return await GetEffectiveSettlementQuantityInputsAsync(context, contractId, null, cancellationToken);
    }

    public async Task<IReadOnlyList<RentalSettlementListItem>> GetSettlementListAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureSession();

        await using var context = await dbFactory.CreateDbContextAsync(cancellationToken);

        // Without the settlement schema the list is empty rather than failing.
        if (!await IsSettlementSchemaReadyAsync(context, cancellationToken))
        {
            return [];
        }

        // The inner join keeps only settlements whose contract has an active client in group
        // "distributor" with SortOrder 0. A settlement with no such client is dropped, and one
        // with two matching clients appears twice. Rows are ordered only by contract id,
        // descending.
        var rows = await (
            from se in context.RentalSettlements
            join cl in context.RentalClients
                on se.ContractId equals cl.ContractId
            where cl.ClientGroup == "distributor"
                && cl.SortOrder == 0
                && cl.IsActive == true
            orderby se.ContractId descending
            select new
            {
                se.Id,
                se.ContractId,
                se.ValidFrom,
                se.ValidTo,
                se.Category,
                se.FlowType,
                se.Kind,
                cl.DisplayName,
                se.VersionNumber
            }
        ).ToListAsync(cancellationToken);

        // The client display name goes in third place, between the contract id and the validity
        // dates.
        return rows
            .Select(r => new RentalSettlementListItem(
                r.Id,
                r.ContractId,
                r.DisplayName,
                r.ValidFrom,
                r.ValidTo,
                r.Category,
                r.FlowType,
                r.Kind,
                r.VersionNumber))
            .ToList();
    }

    /// <summary>
    /// Uses the caller's context and leaves it open, and returns no rows when the contract cost
    /// schema is missing.
    /// </summary>
    private static async Task<IReadOnlyList<RentalContractCostDetail>> GetSettlementContractCostsAsync(
        BranotoDbContext context,
        long contractId,
        CancellationToken cancellationToken)
    {
        if (!await IsContractCostSchemaReadyAsync(context, cancellationToken))
        {
            return [];
        }

        // The inner joins drop any cost whose cost type or VAT rate row is missing, and cancelled
        // costs are filtered out. CreatedAt and then Id complete the order so that it is
        // deterministic.
        var rows = await (
            from cost in context.RentalContractCosts.AsNoTracking()
            join ct in context.RentalCostTypes.AsNoTracking()
                on cost.CostTypeId equals ct.Id
            join v in context.RentalVats.AsNoTracking()
                on cost.VatRateId equals v.Id
            where cost.ContractId == contractId && cost.Status != CancelledContractCostStatus
            orderby ct.SortOrder, ct.Name, cost.CreatedAt, cost.Id
            select new
            {
                cost.Id,
                cost.ContractId,
                cost.CostTypeId,
                CostName = ct.Name,
                CostTypeSortOrder = ct.SortOrder,
                CostTypeRequiresQty = ct.RequiresQuantityOnInvoice,
                PricingMode = cost.PricingMode,
                InvoiceFrequency = cost.InvoiceFrequency,
                NetPerUnit = cost.NetPerUnit,
                NetAmount = cost.NetAmount,
                QuantityVersioningMode = cost.QuantityVersioningMode,
                Quantity = cost.Quantity,
                VatRateId = cost.VatRateId,
                VatLabel = v.Label,
                VatPercent = v.Percent,
                SetName = cost.SetName,
                SubgroupName = cost.SubgroupName,
                SubLabel = cost.SubLabel,
                Status = cost.Status,
                Notes = cost.Notes,
                CreatedAt = cost.CreatedAt,
                UpdatedAt = cost.UpdatedAt,
            })
        .ToListAsync(cancellationToken);

        // The production order id is null when the contract or its vehicle is not found, and that
        // null is passed on to the resolver.
        var contractRow = await context.RentalContracts.AsNoTracking()
            .Where(c => c.Id == contractId)
            .Join(context.RentalVehicles.AsNoTracking(), c => c.VehicleId, v => v.Id, (c, v) => new { ProductionOrderId = v.ProductionOrderId })
            .FirstOrDefaultAsync(cancellationToken);
        // The second tuple element is discarded; the other three feed ConvertToSmart below.
        var (systemFromAssetModel, _, flowProfile, vehicle100Quantity) = await ResolveContractAssetModelContextAsync(
            contractRow?.ProductionOrderId, context, cancellationToken);
        // Versions for all costs are loaded in one call and keyed by cost id.
        var historiesByCost = await LoadRentalCostVersionsAsync(context, rows.Select(r => r.Id).ToArray(), cancellationToken);
        // Takes charges flagged as historical versioned quantities, plus "mileage" lines of cost
        // type 15 with quantity above 0 and up to 9999. The order by settlement id and then charge
        // id decides which value wins for each month.
        var mileageRows = await context.RentalSettlements.AsNoTracking()
            .Where(se => se.ContractId == contractId)
            .Join(context.RentalSettlementCharges.AsNoTracking()
                .Where(c => c.IsQuantityVersionedHistorical || (c.LineType == "mileage" && c.CostTypeId == 15 && c.Quantity > 0 && c.Quantity <= 9999)),
                settlement => settlement.Id, charge => charge.SettlementId,
                (settlement, charge) => new { SettlementId = settlement.Id, ChargeId = charge.Id, settlement.InvoiceMonthKey, charge.Quantity, charge.IsQuantityVersionedHistorical })
            .OrderBy(x => x.SettlementId)
            .ThenBy(x => x.ChargeId)
            .ToListAsync(cancellationToken);
        // Rows with a blank month key or a quantity outside 0 to 9999 are dropped, and the last
        // remaining row per month wins; charges of 800 in settlement 10 and 950 in settlement 12
        // for one month give 950.
        var kilometersByMonth = mileageRows
            .Where(x => !string.IsNullOrWhiteSpace(x.InvoiceMonthKey))
            .Select(x => new
            {
                Key = x.InvoiceMonthKey!,
                Value = x.IsQuantityVersionedHistorical
                    ? (x.Quantity >= 0 && x.Quantity <= 9999 ? (decimal?)x.Quantity : null)
                    : (x.Quantity >= 0 && x.Quantity <= 9999 ? (decimal?)x.Quantity : null)
            })
            .Where(x => x.Value.HasValue)
            .GroupBy(x => x.Key, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Last().Value!.Value, StringComparer.Ordinal);

        return rows.Select(r =>
        {
            // The effective version is the latest EffectiveFrom among the stored versions and an
            // entry built from the cost's own CreatedAt, frequency and price with no month key.
            // Because the sort is stable, a stored version dated exactly at CreatedAt wins over
            // that built entry.
            var history = historiesByCost.TryGetValue(r.Id, out var versions)
                ? versions.Select(v => new { v.EffectiveFrom, v.InvoiceMonthKey, v.InvoiceFrequency, v.NetPerUnit })
                    .Concat(new[] { new { EffectiveFrom = r.CreatedAt, InvoiceMonthKey = (string?)null, InvoiceFrequency = (string?)r.InvoiceFrequency, NetPerUnit = r.NetPerUnit } })
                    .OrderByDescending(v => v.EffectiveFrom).First()
                : new { EffectiveFrom = r.CreatedAt, InvoiceMonthKey = (string?)null, InvoiceFrequency = (string?)r.InvoiceFrequency, NetPerUnit = r.NetPerUnit };
            // Frequency and unit price come from the effective version. The series total and the
            // conversion use the row's own NetPerUnit, for example 120 × 3 = 360. For cost type 15
            // the mileage amount is the month's kilometres times NetPerUnit, for example 950 × 0.5
            // = 475. It is null when the month key is null, because the "" lookup never matches
            // once blank keys are filtered out. The source label is "contract_from" for a null
            // month key and "month_from" otherwise.
            return new RentalContractCostDetail(r.Id, r.ContractId, r.CostTypeId, r.CostName, r.CostTypeSortOrder, r.CostTypeRequiresQty,
                r.PricingMode, history.InvoiceFrequency, history.NetPerUnit, r.NetAmount, r.QuantityVersioningMode, r.Quantity, RentalContractCostConversionEngine.ConvertToSmart(r.CostTypeId, r.NetPerUnit, r.Quantity, flowProfile, systemFromAssetModel, null, vehicle100Quantity, RentalContractCostConversionEngine.GetInvoiceYearMonthKeyOrDefault(history.InvoiceMonthKey, r.CreatedAt)), r.VatRateId, r.VatLabel!, r.VatPercent,
                r.SetName, r.SubgroupName, r.SubLabel, r.Status, r.PricingMode == RentalCostPricingMode.Series && r.Quantity.HasValue ? r.NetPerUnit!.Value * r.Quantity!.Value : (decimal?)null,
                history.InvoiceMonthKey, r.CostTypeId == 15 && kilometersByMonth.TryGetValue(history.InvoiceMonthKey ?? "", out var kilometers) && kilometers > 0 ? kilometers * r.NetPerUnit!.Value : (decimal?)null,
                RentalContractCostConversionEngine.IsMileageDependent(r.CostTypeId), history.InvoiceMonthKey == null ? "contract_from" : "month_from", r.Notes, r.CreatedAt, r.UpdatedAt);
        }).ToList();
    }
}
