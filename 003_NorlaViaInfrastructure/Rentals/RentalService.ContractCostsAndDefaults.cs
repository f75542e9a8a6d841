/*
 * Reads a contract's cost entries together with their cost type names, and fills an empty
 * cost-type dictionary with a fixed default set. Both methods first check that the tables they
 * need exist. If they do not, the read returns an empty list and the seeding throws a validation
 * exception.
 */
using Microsoft.EntityFrameworkCore;
using NorlaVia.Application.Rentals;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;

namespace NorlaVia.Infrastructure.Rentals;

public sealed partial class RentalService : IRentalService
{
    /// <summary>
    /// Uses the context the caller passes in and does not dispose it.
    /// </summary>
    private static async Task<IReadOnlyList<RentalContractCostDetail>> GetContractCostsAsync(long contractId, BranotoDbContext context, CancellationToken cancellationToken)
    {
        if (!await IsContractCostSchemaReadyAsync(context, cancellationToken))
            return [];

        // An inner join, so cost rows whose CostTypeId matches no cost type are left out. Rows are
        // ordered by start date, then by type SortOrder, then by type name.
        return await context.RentalContractCosts.AsNoTracking()
            .Join(context.RentalCostTypes.AsNoTracking(), rcc => rcc.CostTypeId, rct => rct.Id, (rcc, rct) => new { rcc, rct })
            .Where(x => x.rcc.ContractId == contractId)
            .OrderBy(x => x.rcc.AppliesFrom)
            .ThenBy(x => x.rct.SortOrder)
            .ThenBy(x => x.rct.Name)
            .Select(x => new RentalContractCostDetail(
                x.rcc.Id,
                x.rcc.CostTypeId,
                x.rct.Name,
                x.rcc.Method,
                x.rcc.Rate,
                x.rcc.FixedFee,
                x.rcc.AppliesFrom,
                x.rcc.AppliesTo,
                x.rcc.Payable,
                x.rcc.IncludeInInvoice,
                x.rcc.MeterInitialReading,
                x.rcc.Note))
            .ToListAsync(cancellationToken);
    }
    public async Task<int> EnsureDefaultCostTypesAsync(CancellationToken cancellationToken = default)
    {
        _currentUser.RequireEdit();
        var accountId = RequireAccountId();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        if (!await IsCostTypeSchemaReadyAsync(context, cancellationToken))
            throw new RentalValidationException("schema", "Brak tabeli słownika kosztów.");

        // Seeding runs only when this query finds no cost types at all. Otherwise it returns 0, so
        // repeated calls add nothing.
        if (await context.RentalCostTypes.AsNoTracking().AnyAsync(cancellationToken))
            return 0;

        // One timestamp is taken for every row, so CreatedAt equals UpdatedAt on all seeded types.
        var now = _timeProvider.GetUtcNow().UtcDateTime;
        // Each tuple gives a type's name, kind (FIXED, PERSON, METER or INVOICE), unit and sort
        // position.
        var defaults = new (string Name, string Kind, string Unit, int SortOrder)[]
        {
            ("Administracja / wspólnota", "FIXED", "zł/m-c", 10),
            ("Wywóz śmieci", "PERSON", "osoba", 20),
            ("Woda", "METER", "m3", 30),
            ("Prąd", "METER", "kWh", 40),
            ("Gaz", "METER", "m3", 50),
            ("Internet/TV", "FIXED", "zł/m-c", 60),
            ("Inne (faktura)", "INVOICE", "faktura", 90)
        };

        foreach (var item in defaults)
        {
            context.RentalCostTypes.Add(new RentalCostType
            {
                OrganizationAccountId = accountId,
                Name = item.Name,
                Kind = item.Kind,
                Unit = item.Unit,
                SortOrder = item.SortOrder,
                IsEnabled = true,
                CreatedAt = now,
                UpdatedAt = now
            });
        }

        // A single save inserts all seven rows. The method returns 7, the length of the defaults
        // array.
        await context.SaveChangesAsync(cancellationToken);
        return defaults.Length;
    }
}
