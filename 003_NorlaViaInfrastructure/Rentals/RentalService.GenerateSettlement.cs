/*
 * Rebuilds the draft settlement of one rental contract for one month and returns its detail. It
 * creates the settlement row if none exists, and refuses to rebuild one whose status is not DRAFT.
 * It then deletes every item except manual ADJUST items and recomputes one item per contract cost
 * that overlaps the month. The total is the rent after the rent-tax share, plus these items, plus
 * the kept adjustments. A single context and one final save hold all the item changes.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;
using NorlaVia.Application.Rentals;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Rentals;

public sealed partial class RentalService : IRentalService
{
    public async Task<RentalSettlementDetail?> GenerateSettlementAsync(long contractId, int year, int month, IReadOnlyDictionary<long, decimal?> quantities, CancellationToken cancellationToken = default)
        {
            // Edit rights are checked before any validation or database work, so a user without
            // them gets no period or contract feedback.
            _authorization.RequireEdit();
            if (year < 2000 || month is < 1 or > 12)
                throw new RentalValidationException("period", "Niepoprawny okres rozliczenia.");

            // The context is created per call and disposed on exit; all lookups and writes below
            // share it.
            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
            if (!await IsSettlementSchemaReadyAsync(db, cancellationToken))
                throw new RentalValidationException("schema", "Brak tabel rozliczeń.");

            var contract = await db.RentalLeases.AsNoTracking()
                .Join(db.RentalProperties.AsNoTracking(), c => c.PropertyId, p => p.Id,
                    (c, p) => new { c, p })
                .Where(x => x.c.Id == contractId)
                .Select(x => new { Contract = x.c, x.p.AreaM2 })
                .FirstOrDefaultAsync(cancellationToken);
            // Both a missing contract and a contract whose property row does not join end up here,
            // because of the inner join.
            if (contract is null)
                throw new RentalValidationException("contract_id", "Umowa nie należy do bieżącego konta.");

            var nowUtc = _timeProvider.GetUtcNow().UtcDateTime;
            var settlement = await db.RentalSettlements
                .FirstOrDefaultAsync(s => s.ContractId == contractId && s.PeriodYear == year && s.PeriodMonth == month,
                    cancellationToken);

            if (settlement is null)
            {
                settlement = new RentalSettlement
                {
                    ContractId = contractId,
                    PeriodYear = year,
                    PeriodMonth = month,
                    Status = "DRAFT",
                    TotalAmount = decimal.Zero,
                    CreatedAt = nowUtc,
                    UpdatedAt = nowUtc
                };
                db.RentalSettlements.Add(settlement);
                // The new settlement is saved at once so that it has its database Id before any
                // item sets SettlementId to it.
                await db.SaveChangesAsync(cancellationToken);
            }
            else if (!string.Equals(settlement.Status, "DRAFT", StringComparison.OrdinalIgnoreCase))
            {
                throw new RentalValidationException("status", "Ponowne generowanie możliwe tylko dla szkiców (DRAFT).");
            }

            // ADJUST items are left alone so that manual corrections survive a rebuild; they are
            // added back into the total further down.
            var staleItems = await db.RentalSettlementItems
                .Where(i => i.SettlementId == settlement.Id && i.MethodSnapshot != "ADJUST")
                .ToListAsync(cancellationToken);
            // The removal stays pending until the save at the end, so a failure in between deletes
            // nothing.
            db.RentalSettlementItems.RemoveRange(staleItems);

            var rentAmount = contract.Contract.RentAmount;
            var rentPart = Round(rentAmount * RentTaxRate);
            // The starting total is the rent minus its rounded tax share. Each part is rounded
            // separately.
            decimal total = Round(rentAmount - rentPart);
            var periodStart = new DateOnly(year, month, 1);
            // periodEnd is the last day of the month, for example the 28th or 29th when month is
            // 2.
            var periodEnd = periodStart.AddMonths(1).AddDays(-1);

            if (await IsContractCostSchemaReadyAsync(db, cancellationToken))
            {
                // A cost applies when its range overlaps the month. A null AppliesTo counts as
                // open-ended.
                var contractCosts = await db.RentalContractCosts.AsNoTracking()
                    .Join(db.RentalCostTypes.AsNoTracking(), rcc => rcc.CostTypeId, rct => rct.Id,
                        (rcc, rct) => new { rcc, rct })
                    .Where(x => x.rcc.ContractId == contractId
                         && x.rcc.AppliesFrom <= periodEnd
                         && (x.rcc.AppliesTo == null || x.rcc.AppliesTo >= periodStart))
                    .OrderBy(x => x.rct.SortOrder).ThenBy(x => x.rct.Name)
                    .Select(x => new { Cost = x.rcc, Type = x.rct })
                    .ToListAsync(cancellationToken);

                foreach (var ccw in contractCosts)
                {
                    var method = ccw.Cost.Method.ToUpperInvariant();
                    // When the cost type is missing from quantities, userQuantity stays null. A
                    // present key may also hold null. Each method below chooses its own default.
                    quantities.TryGetValue(ccw.Cost.CostTypeId, out var userQuantity);

                    decimal amount = 0m;
                    decimal? qty = null;
                    var paramsObj = new Dictionary<string, object?>
                    {
                        ["unit"] = ccw.Type.Unit,
                        ["source"] = "contract",
                        ["contract_cost_id"] = ccw.Cost.Id
                    };

                    // A method outside these cases keeps amount 0 and qty null, but it still gets
                    // an item.
                    switch (method)
                    {
                        case "FIXED":
                            amount = ccw.Cost.FixedFee ?? ccw.Cost.Rate ?? 0m;
                            qty = 1m;
                            break;
                        case "AREA":
                            qty = contract.AreaM2 ?? 0m;
                            // The fee is added to area times rate. For example, a fee of 20, 50 m²
                            // and a rate of 3 give 20 + 50 × 3 = 170.
                            amount = (ccw.Cost.FixedFee ?? 0m) + qty.Value * (ccw.Cost.Rate ?? 0m);
                            break;
                        case "PERSON":
                            qty = userQuantity ?? 1m;
                            amount = qty.Value * (ccw.Cost.Rate ?? 0m);
                            break;
                        case "METER":
                            decimal? current = userQuantity;
                            var previous = await PreviousMeterReadingAsync(db, contractId, ccw.Cost.CostTypeId,
                                year, month, cancellationToken);
                            // The previous month's reading is the baseline. The contract's initial
                            // reading is used only when there is none.
                            var baseline = previous ?? ccw.Cost.MeterInitialReading;
                            var consumption = ComputeMeterConsumption(current, baseline);
                            amount = consumption * (ccw.Cost.Rate ?? 0m);
                            qty = consumption;
                            paramsObj["meter_reading"] = current;
                            // A reading below the baseline is flagged as a meter reset in the
                            // item's params. The amount still comes from ComputeMeterConsumption.
                            if (current.HasValue && baseline.HasValue && current.Value < baseline.Value)
                                paramsObj["meter_reset"] = true;
                            break;
                        case "INVOICE":
                            // For INVOICE, the value entered by the user is the amount itself, and
                            // no quantity is stored.
                            amount = userQuantity ?? 0m;
                            break;
                    }

                    amount = Round(amount);
                    db.RentalSettlementItems.Add(new RentalSettlementItem
                    {
                        SettlementId = settlement.Id,
                        CostTypeId = ccw.Cost.CostTypeId,
                        Label = ccw.Type.Name,
                        MethodSnapshot = method,
                        RateSnapshot = ccw.Cost.Rate,
                        Quantity = qty,
                        Amount = amount,
                        ParamsJson = JsonSerializer.Serialize(paramsObj)
                    });
                    total += amount;
                }
            }

            // This query reads the database, so the pending deletes do not affect it. It only
            // looks at ADJUST rows, which were never deleted.
            var adjustSum = await db.RentalSettlementItems.AsNoTracking()
                .Where(i => i.SettlementId == settlement.Id
                         && i.MethodSnapshot == "ADJUST")
                .SumAsync(i => (decimal?)i.Amount, cancellationToken);
            // A null sum means there are no adjustments, so it counts as zero.
            total = Round(total + (adjustSum ?? 0m));

            settlement.TotalAmount = total;
            settlement.Status = "DRAFT";
            settlement.UpdatedAt = nowUtc;
            await db.SaveChangesAsync(cancellationToken);

            // The detail is loaded again by Id after the save, so the caller sees the stored items
            // and total.
            return await GetSettlementAsync(settlement.Id, cancellationToken);
        }
}
