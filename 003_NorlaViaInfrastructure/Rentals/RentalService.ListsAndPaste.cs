/*
 * Read-side queries for the rental service. Each public method opens its own short-lived context
 * from the factory, runs no-tracking queries and maps entities to list or detail records, turning
 * stored status and kind codes into upper-case codes plus display labels.
 * BuildSettlementDetailAsync instead runs inside a context the caller supplies. Both paste methods
 * share ComputeParsePreviewAsync: the preview returns its result unchanged, while the parse
 * variant reuses the detected separators to strip recognized lines and return the rest.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using NorlaVia.Application.Rentals;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Rentals;

public sealed partial class RentalService : IRentalService
{
    // --- Słowniki ------------------------------------------------------
    public async Task<IReadOnlyList<RentalCostTypeListItem>> GetCostTypesAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // Counts how many contract costs use each cost type, so the list can show usage. Grouping
        // by key guarantees unique dictionary keys.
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

        // GetValueOrDefault yields 0 for a cost type that no contract cost references.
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

    // --- Umowy ---------------------------------------------------------
    public async Task<IReadOnlyList<RentalContractListItem>> GetContractsAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // These are inner joins, so a lease whose property or tenant row is missing is left out of
        // the list. The newest start dates come first.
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

    // --- Rozliczenia miesięczne ----------------------------------------
    public async Task<IReadOnlyList<RentalSettlementListItem>> GetSettlementsAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Sorted by period, newest first, then by contract number within a period.
        var rows = await (from s in context.RentalSettlements.AsNoTracking()
                          join c in context.RentalLeases.AsNoTracking() on s.ContractId equals c.Id
                          join p in context.RentalProperties.AsNoTracking() on c.PropertyId equals p.Id
                          join t in context.RentalTenants.AsNoTracking() on c.TenantId equals t.Id
                          orderby s.PeriodYear descending, s.PeriodMonth descending, c.ContractNo
                          select new { s, c.ContractNo, PropertyName = p.Name, TenantName = t.Name })
            .ToListAsync(cancellationToken);

        // The period label pads the month to two digits, so month 3 appears as 03 after the year
        // and hyphen.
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

    /// <summary>
    /// Runs on the caller's context, so it joins the caller's unit of work instead of opening its
    /// own.
    /// </summary>
    private static async Task<RentalSettlementDetail> BuildSettlementDetailAsync(BranotoDbContext context, RentalSettlement settlement, CancellationToken cancellationToken)
    {
        // FirstAsync throws if no lease matches the settlement's ContractId.
        var rent = await context.RentalLeases.AsNoTracking().Where(c => c.Id == settlement.ContractId).Select(c => c.RentAmount).FirstAsync(cancellationToken);
        var tax = Round(rent * RentTaxRate);
        // Net is taken from the already rounded tax, so rent minus tax equals net exactly in the
        // returned figures.
        var net = Round(rent - tax);

        // Ordering by Id keeps items in the order they were inserted, assuming Ids increase.
        var items = await context.RentalSettlementItems
            .AsNoTracking()
            .Where(i => i.SettlementId == settlement.Id)
            .OrderBy(i => i.Id)
            .Select(i => new RentalSettlementItemDetail(i.Id, i.CostTypeId, i.Label, i.MethodSnapshot, i.RateSnapshot, i.Quantity, i.Amount, i.Note))
            .ToListAsync(cancellationToken);

        return new RentalSettlementDetail(settlement.Id, settlement.ContractId, settlement.PeriodYear, settlement.PeriodMonth,
            settlement.Status.ToUpperInvariant(), settlement.TotalAmount, rent, tax, net, items);
    }

    // --- Magic paste parser --------------------------------------------

    public async Task<PasteParseResult> ParseCsvPasteAsync(string text, DateTime? periodFrom, DateTime? periodTo, long? contractFilter, CancellationToken cancellationToken = default)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var result = await ComputeParsePreviewAsync(context, text, periodFrom, periodTo, contractFilter, cancellationToken);
        var groupSeparator = result.GroupSeparator ?? ".";
        var spaceGroupSeparator = result.SpaceGroupSeparator ?? ".";
        // These fallbacks apply when the preview detected no format: '.' for both group separators
        // and one decimal digit.
        var dec = result.Decimals ?? 1;
        // The "Auto" value is not a literal separator, so it is replaced by a comma before it is
        // escaped into the pattern.
        var sep = result.DecimalSeparator == "Auto" ? "," : result.DecimalSeparator;
        // With Multiline, each line that reads as a token, one or more
        // tab/comma/semicolon/space/pipe separators, an optional '-', L or R, and a number is
        // removed. For example, with '.' grouping, ',' decimal and one decimal digit, "A1 1.200,5"
        // is removed but "A1 12,55" stays, because it has two decimal digits. The match times out
        // after two seconds with RegexMatchTimeoutException.
        var recognized = Regex.Replace(text,
            "^[^\t,;\\s|]+[\t,;\\s|]+[-LR]?[0-9][0-9" + Regex.Escape(groupSeparator) + Regex.Escape(spaceGroupSeparator) + "]*(?:" + Regex.Escape(sep) + @"[0-9]{1," + dec.ToString() + @"})?\s*$",
            "",
            RegexOptions.Multiline | RegexOptions.IgnoreCase,
            TimeSpan.FromSeconds(2));

        // Only entries with severity "ERROR" are reported, one "Linia n: message" per line. Other
        // severities are dropped.
        return new PasteParseResult(
            DistinctNonEmptyLines(recognized),
            string.Join("\n", result.Errors.Where(e => e.Severity == "ERROR").Select(e => $"Linia {e.Line}: {e.Message}")));
    }

    /// <summary>
    /// Returns the full preview without the line-stripping step of ParseCsvPasteAsync.
    /// </summary>
    public async Task<CsvPasteParsePreview> PreviewCsvPasteAsync(string text, DateTime? periodFrom, DateTime? periodTo, long? contractFilter, CancellationToken cancellationToken = default)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await ComputeParsePreviewAsync(context, text, periodFrom, periodTo, contractFilter, cancellationToken);
    }
}
