using System.Text.Json;
using System.Text.RegularExpressions;
using NorlaVia.Application.Rentals;
using NorlaVia.Application.Security;
using NorlaVia.Application.Sales;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Rentals;

public sealed partial class RentalService : IRentalService
{
    // --- Słowniki ------------------------------------------------------
    public async Task<IReadOnlyList<RentalCostTypeListItem>> GetCostTypesAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);

        var usage = await context.RentalContractCosts
            .AsNoTracking()
            .GroupBy(c => c.CostTypeId)
            .Select(g => new { CostTypeId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.CostTypeId, x => x.Count, cancellationToken);

        var costTypes = await context.RentalCostTypes
            .AsNoTracking()
            .OrderBy(ct => ct.SortOrder)
            .ThenBy(ct => ct.Name)
            .ToListAsync(cancellationToken);

        return costTypes
            .Select(ct => new RentalCostTypeListItem(
                ct.Id,
                ct.Name,
                ct.Kind.ToUpperInvariant(),
                CostKindLabel(ct.Kind),
                ct.Unit,
                ct.IsEnabled,
                ct.SortOrder,
                usage.GetValueOrDefault(ct.Id)))
            .ToList();
    }

    public async Task<RentalCostTypeListItem> UpsertCostTypeAsync(UpsertRentalCostTypeRequest request, CancellationToken cancellationToken = default)
    {
        var name = request.Name.Trim();
        var kind = request.Kind.ToUpperInvariant() == CostKindQuantity ? CostKindQuantity : CostKindFixed;
        var unit = request.Unit?.Trim();
        var sort = request.SortOrder ?? 100;

        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);

        if (request.Id is > 0)
        {
            var existing = await context.RentalCostTypes.FirstOrDefaultAsync(ct => ct.Id == request.Id.Value, cancellationToken)
                ?? throw new InvalidOperationException($"Nie znaleziono rodzaju kosztu {request.Id}.");
            existing.Name = name;
            existing.Kind = kind;
            existing.Unit = unit;
            existing.IsEnabled = request.IsEnabled;
            existing.SortOrder = sort;
        }
        else
        {
            context.RentalCostTypes.Add(new RentalCostType
            {
                Name = name,
                Kind = kind,
                Unit = unit,
                IsEnabled = request.IsEnabled,
                SortOrder = sort
            });
        }

        await context.SaveChangesAsync(cancellationToken);

        var saved = await context.RentalCostTypes.AsNoTracking().FirstOrDefaultAsync(ct => ct.Name == name, cancellationToken);
        return saved is null
            ? throw new InvalidOperationException("Nie udało się zapisać rodzaju kosztu.")
            : new RentalCostTypeListItem(saved.Id, saved.Name, saved.Kind.ToUpperInvariant(), CostKindLabel(saved.Kind), saved.Unit, saved.IsEnabled, saved.SortOrder, 0);
    }

    // --- Umowy ---------------------------------------------------------
    public async Task<IReadOnlyList<RentalContractListItem>> GetContractsAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var rows = await (from c in context.RentalLeases.AsNoTracking()
                          join p in context.RentalProperties.AsNoTracking() on c.PropertyId equals p.Id
                          join t in context.RentalTenants.AsNoTracking() on c.TenantId equals t.Id
                          orderby c.DateStart descending
                          select new { c, PropertyName = p.Name, TenantName = t.Name })
            .ToListAsync(cancellationToken);

        return rows.Select(row => new RentalContractListItem(
            row.c.Id,
            row.c.ContractNo,
            row.PropertyName,
            row.TenantName,
            row.c.Status.ToUpperInvariant(),
            ContractStatusLabel(row.c.Status),
            row.c.RentAmount,
            NormalizeCurrency(row.c.Currency),
            row.c.DateStart,
            row.c.DateEnd,
            row.c.IsIndefinite,
            row.c.PaymentDay)).ToList();
    }

    public async Task<RentalContractDetail> GetContractAsync(long contractId, CancellationToken cancellationToken = default)
    {
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await BuildContractDetailAsync(context, contractId, cancellationToken);
    }

    public async Task<RentalContractDetail> UpsertContractAsync(UpsertRentalContractRequest request, CancellationToken cancellationToken = default)
    {
        var contractNo = request.ContractNo.Trim();
        var status = request.Status.ToUpperInvariant() switch
        {
            "PROJECT" => "PROJECT",
            "ACTIVE" => "ACTIVE",
            "TERMINATED" => "TERMINATED",
            "EXPIRED" => "EXPIRED",
            _ => "PROJECT"
        };

        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);

        if (request.Id is > 0)
        {
            var existing = await context.RentalLeases.FirstOrDefaultAsync(c => c.Id == request.Id.Value, cancellationToken)
                ?? throw new InvalidOperationException($"Nie znaleziono umowy {request.Id}.");
            existing.ContractNo = contractNo;
            existing.PropertyId = request.PropertyId;
            existing.ProductIdSnapshot = request.ProductId;
            existing.TenantId = request.TenantId;
            existing.DateStart = request.DateStart;
            existing.DateEnd = request.IsIndefinite ? null : request.DateEnd;
            existing.IsIndefinite = request.IsIndefinite;
            existing.PaymentDay = request.PaymentDay;
            existing.RentAmount = request.RentAmount;
            existing.Currency = NormalizeCurrency(request.Currency);
            existing.Status = status;
            existing.NotesInternal = string.IsNullOrWhiteSpace(request.NotesInternal) ? null : request.NotesInternal.Trim();
            existing.UpdatedAt = DateTime.UtcNow;
        }
        else
        {
            context.RentalLeases.Add(new RentalLease
            {
                ContractNo = contractNo,
                PropertyId = request.PropertyId,
                ProductIdSnapshot = request.ProductId,
                TenantId = request.TenantId,
                DateStart = request.DateStart,
                DateEnd = request.IsIndefinite ? null : request.DateEnd,
                IsIndefinite = request.IsIndefinite,
                PaymentDay = request.PaymentDay,
                RentAmount = request.RentAmount,
                Currency = NormalizeCurrency(request.Currency),
                Status = status,
                NotesInternal = string.IsNullOrWhiteSpace(request.NotesInternal) ? null : request.NotesInternal.Trim()
            });
        }

        await context.SaveChangesAsync(cancellationToken);

        var savedId = request.Id is > 0
            ? request.Id.Value
            : (await context.RentalLeases.AsNoTracking().FirstOrDefaultAsync(c => c.ContractNo == contractNo, cancellationToken))?.Id
              ?? throw new InvalidOperationException("Nie udało się zapisać umowy.");

        return await BuildContractDetailAsync(context, savedId, cancellationToken);
    }

    public async Task<RentalContractDetail> ToggleContractCostAsync(ToggleRentalContractCostRequest request, CancellationToken cancellationToken = default)
    {
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);

        var existing = await context.RentalContractCosts
            .FirstOrDefaultAsync(c => c.ContractId == request.ContractId && c.CostTypeId == request.CostTypeId, cancellationToken);

        if (request.Included)
        {
            if (existing is null)
            {
                var method = request.Method?.ToUpperInvariant() == "PERCENT" ? "PERCENT" : "FIXED";
                context.RentalContractCosts.Add(new RentalContractCost
                {
                    ContractId = request.ContractId,
                    CostTypeId = request.CostTypeId,
                    Method = method,
                    Rate = request.Rate,
                    FixedAmount = request.FixedAmount,
                    IncludedInSettlement = true,
                    IsTenantCostAutoBill = request.AutoBill,
                    Note = string.IsNullOrWhiteSpace(request.Note) ? null : request.Note.Trim()
                });
            }
            else
            {
                existing.IncludedInSettlement = true;
            }
        }
        else if (existing is not null)
        {
            context.RentalContractCosts.Remove(existing);
        }

        await context.SaveChangesAsync(cancellationToken);
        return await BuildContractDetailAsync(context, request.ContractId, cancellationToken);
    }

    // --- Rozliczenia miesięczne ----------------------------------------
    public async Task<IReadOnlyList<RentalSettlementListItem>> GetSettlementsAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var rows = await (from s in context.RentalSettlements.AsNoTracking()
                          join c in context.RentalLeases.AsNoTracking() on s.ContractId equals c.Id
                          join p in context.RentalProperties.AsNoTracking() on c.PropertyId equals p.Id
                          join t in context.RentalTenants.AsNoTracking() on c.TenantId equals t.Id
                          orderby s.PeriodYear descending, s.PeriodMonth descending, c.ContractNo
                          select new { s, c.ContractNo, PropertyName = p.Name, TenantName = t.Name })
            .ToListAsync(cancellationToken);

        return rows.Select(row => new RentalSettlementListItem(
            row.s.Id,
            row.s.ContractId,
            row.ContractNo,
            row.PropertyName,
            row.TenantName,
            row.s.PeriodYear,
            row.s.PeriodMonth,
            $"{row.s.PeriodYear}-{row.s.PeriodMonth:D2}",
            row.s.Status.ToUpperInvariant(),
            SettlementStatusLabel(row.s.Status),
            row.s.TotalAmount)).ToList();
    }

    public async Task<RentalSettlementDetail> GetSettlementAsync(long settlementId, CancellationToken cancellationToken = default)
    {
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var settlement = await context.RentalSettlements
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == settlementId, cancellationToken)
            ?? throw new InvalidOperationException($"Nie znaleziono rozliczenia {settlementId}.");

        return await BuildSettlementDetailAsync(context, settlement, cancellationToken);
    }

    private static async Task<RentalSettlementDetail> BuildSettlementDetailAsync(BranotoDbContext context, RentalSettlement settlement, CancellationToken cancellationToken)
    {
        var rent = await context.RentalLeases.AsNoTracking().Where(c => c.Id == settlement.ContractId).Select(c => c.RentAmount).FirstAsync(cancellationToken);
        var tax = Round(rent * 0.085m);
        var net = Round(rent - tax);

        var items = await context.RentalSettlementItems
            .AsNoTracking()
            .Where(i => i.SettlementId == settlement.Id)
            .OrderBy(i => i.Id)
            .Select(i => new RentalSettlementItemDetail(i.Id, i.CostTypeId, i.Label, i.MethodSnapshot, i.RateSnapshot, i.Quantity, i.Amount, i.Note))
            .ToListAsync(cancellationToken);

        return new RentalSettlementDetail(settlement.Id, settlement.ContractId, settlement.PeriodYear, settlement.PeriodMonth,
            settlement.Status.ToUpperInvariant(), settlement.TotalAmount, rent, tax, net, items);
    }

    public async Task<RentalSettlementDetail> GenerateSettlementAsync(long contractId, int year, int month, IReadOnlyDictionary<long, decimal?> quantities, CancellationToken cancellationToken = default)
    {
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);

        var contract = await context.RentalLeases.AsNoTracking().FirstOrDefaultAsync(c => c.Id == contractId, cancellationToken)
            ?? throw new InvalidOperationException($"Nie znaleziono umowy {contractId}.");

        var periodStart = new DateOnly(year, month, 1);
        var periodEnd = periodStart.AddMonths(1).AddDays(-1);

        var existing = await context.RentalSettlements
            .FirstOrDefaultAsync(s => s.ContractId == contractId && s.PeriodYear == year && s.PeriodMonth == month, cancellationToken);

        if (existing is not null && existing.Status != "DRAFT")
        {
            throw new InvalidOperationException("Rozliczenie tego okresu jest już wystawione.");
        }

        var contractCosts = await (from cc in context.RentalContractCosts.AsNoTracking()
                                   join ct in context.RentalCostTypes.AsNoTracking() on cc.CostTypeId equals ct.Id
                                   where cc.ContractId == contractId && cc.IncludedInSettlement
                                   select new { Cost = cc, CostType = ct }).ToListAsync(cancellationToken);

        var rent = await context.RentalLeases.AsNoTracking().Where(c => c.Id == contractId).Select(c => c.RentAmount).FirstAsync(cancellationToken);
        var settlementItems = new List<RentalSettlementItem>
        {
            new()
            {
                CostTypeId = null,
                Label = "Czynsz najmu (netto, stawka umowy)",
                MethodSnapshot = "FIXED",
                RateSnapshot = null,
                Quantity = 1,
                Amount = rent,
                Note = $"Okres {year}-{month:D2}"
            }
        };

        foreach (var row in contractCosts)
        {
            decimal amount;
            decimal? rateSnapshot = null;
            string? label = null;
            string method;

            if (row.CostType.Quantitative)
            {
                if (!quantities.TryGetValue(row.Cost.CostTypeId, out var qty) || qty is null)
                {
                    throw new InvalidOperationException($"Brak ilości w kosztach miesiąca dla rodzaju '{row.CostType.Name}'.");
                }

                if (!row.Cost.Rate.HasValue)
                {
                    throw new InvalidOperationException($"Brak stawki w kontrakcie dla kosztu '{row.CostType.Name}' (ADR-T2-09 wymaga stawki kWh/mc do liczenia kwoty).");
                }

                amount = Round(qty.Value * row.Cost.Rate.Value);
                rateSnapshot = row.Cost.Rate.GetValueOrDefault();
                label = $"{row.CostType.Name} ({qty.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} {row.CostType.Unit} × {row.Cost.Rate.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)})";
                method = "QUANTITY";
            }
            else
            {
                var method2 = row.Cost.Method ?? "FIXED";
                if (method2 == "PERCENT")
                {
                    var rate = row.Cost.Rate ?? 0m;
                    var baseAmount = settlementItems
                        .Where(i => i.MethodSnapshot != "PERCENT")
                        .Sum(i => i.Amount);
                    amount = Round(baseAmount * rate / 100m);
                    rateSnapshot = row.Cost.Rate.GetValueOrDefault();
                    label = $"{row.CostType.Name} ({rate.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}% z {baseAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)})";
                    method = "PERCENT";
                }
                else
                {
                    if (!row.Cost.FixedAmount.HasValue)
                    {
                        throw new InvalidOperationException($"Brak stałej kwoty w kontrakcie dla kosztu '{row.CostType.Name}'.");
                    }

                    amount = Round(row.Cost.FixedAmount.Value);
                    rateSnapshot = row.Cost.FixedAmount.Value;
                    label = row.CostType.Name;
                    method = "FIXED";
                }
            }

            settlementItems.Add(new RentalSettlementItem
            {
                CostTypeId = row.Cost.CostTypeId,
                Label = label ?? row.CostType.Name,
                MethodSnapshot = method,
                RateSnapshot = rateSnapshot,
                Quantity = quantities.TryGetValue(row.Cost.CostTypeId, out var q2) && q2.HasValue ? q2.Value : 1m,
                Amount = amount,
                Note = row.Cost.Note
            });
        }

        var total = settlementItems.Sum(i => i.Amount);
        if (existing is null)
        {
            var settlement = new RentalSettlement
            {
                ContractId = contractId,
                PeriodYear = year,
                PeriodMonth = month,
                PeriodStart = periodStart,
                PeriodEnd = periodEnd,
                Status = "DRAFT",
                TotalAmount = total,
                RentAmount = rent,
                RetainedCostsAmount = 0m,
                TenantChargesAmount = total,
                NetToTransferAmount = 0m,
                Items = settlementItems
            };
            context.RentalSettlements.Add(settlement);
        }
        else
        {
            existing.TotalAmount = total;
            existing.RentAmount = rent;
            existing.TenantChargesAmount = total;
            existing.NetToTransferAmount = 0m;
            existing.Status = "DRAFT";
            existing.UpdatedAt = DateTime.UtcNow;
            context.RentalSettlementItems.RemoveRange(context.RentalSettlementItems.Where(i => i.SettlementId == existing.Id));
            foreach (var item in settlementItems)
            {
                item.SettlementId = existing.Id;
                context.RentalSettlementItems.Add(item);
            }
        }

        await context.SaveChangesAsync(cancellationToken);
        var savedId = existing?.Id ?? (await context.RentalSettlements.AsNoTracking()
            .OrderByDescending(s => s.Id)
            .Where(s => s.ContractId == contractId && s.PeriodYear == year && s.PeriodMonth == month)
            .Select(s => s.Id)
            .FirstAsync(cancellationToken));
        return await GetSettlementAsync(savedId, cancellationToken);
    }

    // --- Magic paste parser --------------------------------------------

    public async Task<PasteParseResult> ParseCsvPasteAsync(string text, DateTime? periodFrom, DateTime? periodTo, long? contractFilter, CancellationToken cancellationToken = default)
    {
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var result = await ComputeParsePreviewAsync(context, text, periodFrom, periodTo, contractFilter, cancellationToken);
        var top = result.Top ?? ".";
        var bot = result.Bot ?? ".";
        var dec = result.Decimals ?? 0;
        var sep = result.Separator == "Auto" ? "," : result.Separator;
        var recognized = Regex.Replace(text,
            "^[^\t,;\\s|]+[\t,;\\s|]+[-LR]?[0-9][0-9" + System.Text.RegularExpressions.Regex.Escape(top) + System.Text.RegularExpressions.Regex.Escape(bot) + "]*(?:" + System.Text.RegularExpressions.Regex.Escape(sep) + @"[0-9]{1," + dec.ToString() + @"})?\s*$",
            "",
            RegexOptions.Multiline | RegexOptions.IgnoreCase,
            TimeSpan.FromSeconds(2));

        return new PasteParseResult(
            DedupLinesLines(recognized),
            string.Join("\n", result.Errors.Where(e => e.Severity == "ERROR").Select(e => $"Linia {e.Line}: {e.Message}")));
    }

    public async Task<CsvPasteParsePreview> PreviewCsvPasteAsync(string text, DateTime? periodFrom, DateTime? periodTo, long? contractFilter, CancellationToken cancellationToken = default)
    {
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await ComputeParsePreviewAsync(context, text, periodFrom, periodTo, contractFilter, cancellationToken);
    }
}
