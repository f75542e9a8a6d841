/*
 * Builds the per-cost-type prefill for one lease's monthly settlement form. It checks the period,
 * returns an empty list when the settlement or contract-cost schema is not ready, and then loads
 * two sets of rows: the contract's cost lines active in that month, ordered by cost type sort
 * order and name, and the items already saved for that contract and month. Each PERSON, METER or
 * INVOICE cost yields one entry, with its current value taken from the matching saved item.
 */
using System.Security.Cryptography;
using NorlaVia.Application;
using NorlaVia.Application.Rentals;
using NorlaVia.Application.Rentals.AvalandaOnline;
using NorlaVia.Application.Rentals.LeaseDocuments;
using NorlaVia.Application.Settlements;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Rentals;

public sealed partial class RentalService : IRentalService
{
    public async Task<IReadOnlyList<RentalSettlementQuantityInput>> GetSettlementQuantityPrefillAsync(
        long contractId,
        int year,
        int month,
        CancellationToken cancellationToken)
    {
        EnsureSession();
        // Checking the period here also keeps the DateOnly constructor below from throwing on a
        // bad month.
        if (year < 2000 || month is < 1 or > 12)
        {
            throw new RentalValidationException("period", "Niepoprawny okres rozliczenia.");
        }

        await using var dbContext = await factory.CreateDbContextAsync(cancellationToken);
        // A missing schema gives an empty prefill rather than an error.
        if (!await IsSettlementSchemaReadyAsync(dbContext, cancellationToken))
        {
            return [];
        }
        if (!await IsContractCostSchemaReadyAsync(dbContext, cancellationToken))
        {
            return [];
        }

        var contract = await dbContext.RentalLeases.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == contractId, cancellationToken);
        if (contract is null)
        {
            throw new RentalValidationException("contract_id", "Umowa nie należy do bieżącego konta.");
        }

        var periodStart = new DateOnly(year, month, 1);
        // Gives the last day of the month, e.g. February of a leap year ends on the 29th.
        var periodEnd = periodStart.AddMonths(1).AddDays(-1);

        // Keeps costs whose validity range overlaps the month: they start on or before its last
        // day, and either have no end or end on or after its first day.
        var costs = await dbContext.RentalContractCosts.AsNoTracking()
            .Join(dbContext.RentalCostTypes.AsNoTracking(),
                rcc => rcc.CostTypeId, rct => rct.Id,
                (rcc, rct) => new { rcc, rct })
            .Where(x =>
                x.rcc.ContractId == contractId &&
                x.rcc.AppliesFrom <= periodEnd &&
                (x.rcc.AppliesTo == null || x.rcc.AppliesTo >= periodStart))
            .OrderBy(x => x.rct.SortOrder).ThenBy(x => x.rct.Name)
            .Select(x => new { Cost = x.rcc, Type = x.rct })
            .ToListAsync(cancellationToken);

        // Gathers items from every settlement stored for this contract and period.
        var existing = await dbContext.RentalSettlements.AsNoTracking()
            .Join(dbContext.RentalSettlementItems.AsNoTracking(),
                s => s.Id, i => i.SettlementId,
                (s, i) => new { s, i })
            .Where(x => x.s.ContractId == contractId
                        && x.s.PeriodYear == year
                        && x.s.PeriodMonth == month)
            .Select(x => x.i)
            .ToListAsync(cancellationToken);

        var result = new List<RentalSettlementQuantityInput>();
        foreach (var row in costs)
        {
            // Method matching ignores case, and any other method is left out of the result.
            var method = row.Cost.Method.ToUpperInvariant();
            if (method is not ("PERSON" or "METER" or "INVOICE"))
            {
                continue;
            }

            // If several items share a cost type, only the first is used, and with no item the
            // current value stays null.
            var item = existing.FirstOrDefault(i => i.CostTypeId == row.Cost.CostTypeId);
            decimal? previous = null;
            decimal? current = null;

            if (method == "METER")
            {
                var lastPrevious = await PreviousMeterReadingAsync(dbContext, contractId, row.Cost.CostTypeId, year, month, cancellationToken);
                // Brak poprzedniego odczytu w bieżącym okresie (np. pierwszy miesiąc) →
                // używamy wartości początkowej licznika z umowy (MeterInitialReading).
                previous = lastPrevious ?? row.Cost.MeterInitialReading;
                // The current reading comes from the item's parameters JSON, not from its
                // Quantity.
                current = TryReadMeterReading(item?.ParamsJson);
            }
            else if (method == "PERSON")
            {
                current = item?.Quantity;
            }
            else if (method == "INVOICE")
            {
                current = item?.Amount;
            }

            // Previous stays null for PERSON and INVOICE rows.
            result.Add(new RentalSettlementQuantityInput(
                row.Cost.CostTypeId, row.Type.Name, method, row.Type.Unit, row.Cost.Rate, previous, current));
        }

        return result;
    }
}
