/*
 * Recomputes a settlement's total as the lease rent, less a fixed tax share, plus the sum of its
 * items. It also finds the previous month's meter reading in a stored JSON snapshot, creates a
 * rental property from a real-estate asset, and loads contract costs with their cost-type names.
 * Validate* methods trim drafts, upper-case them and reject bad input with
 * RentalValidationException keyed by field; Apply* methods then copy the cleaned drafts onto
 * entities, and To* methods map entities back to detail records with canonical upper-case codes.
 * Schema probes report false on any failure, and the session helpers throw when no user or account
 * is selected.
 */
using System.Text.Json;
using NorlaVia.Application.Rentals;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Rentals;

public sealed partial class RentalService : IRentalService
{
    /// <summary>
    /// Fraction of the rent taken off before settlement items are added; 0.085 means 8.5 percent.
    /// </summary>
    private static readonly decimal RentTaxRate = 0.085m;

    /// <summary>
    /// Only changes the settlement in memory (TotalAmount and UpdatedAt) and never saves, so the
    /// caller must call SaveChanges afterwards. FirstAsync throws if the settlement's ContractId
    /// matches no lease.
    /// </summary>
    private async Task RecalcSettlementTotalAsync(BranotoDbContext context, RentalSettlement settlement, CancellationToken cancellationToken)
    {
        var rent = await context.RentalLeases
            .AsNoTracking()
            .Where(c => c.Id == settlement.ContractId)
            .Select(c => c.RentAmount)
            .FirstAsync(cancellationToken);
        // Tax is rounded first, then the net. For rent 1000.00 the tax is 85.00 and the net
        // 915.00. For rent 333.33 the tax is 28.33305, rounded to 28.33, so the net is 305.00.
        var rentNet = Round(rent - Round(rent * RentTaxRate));
        // The nullable cast plus ?? 0m makes a settlement with no items add zero instead of null.
        var items = await context.RentalSettlementItems.AsNoTracking()
            .Where(i => i.SettlementId == settlement.Id)
            .SumAsync(i => (decimal?)i.Amount, cancellationToken) ?? 0m;
        // Example: net 915.00 plus items 120.50 gives a total of 1035.50.
        settlement.TotalAmount = Round(rentNet + items);
        settlement.UpdatedAt = _timeProvider.GetUtcNow().UtcDateTime;
    }

    private static async Task<decimal?> PreviousMeterReadingAsync(
        BranotoDbContext context, long contractId, long costTypeId, int year, int month, CancellationToken cancellationToken)
    {
        // January, and any month value below 1, wraps to December of the previous year; other
        // months just step back by one.
        var prevMonth = month <= 1 ? 12 : month - 1;
        var prevYear = month <= 1 ? year - 1 : year;
        // Has no ordering, so if several settlements share the same contract and period, any one
        // of them may be picked.
        var prevSettlementId = await context.RentalSettlements.AsNoTracking()
            .Where(s => s.ContractId == contractId && s.PeriodYear == prevYear && s.PeriodMonth == prevMonth)
            .Select(s => (long?)s.Id)
            .FirstOrDefaultAsync(cancellationToken);
        // With no previous settlement there is no baseline, and ComputeMeterConsumption turns a
        // null previous reading into zero consumption.
        if (prevSettlementId is null)
        {
            return null;
        }

        // Only items whose method snapshot is exactly "METER" for the same cost type count. If
        // none matches, the query yields null, which TryReadMeterReading also maps to null.
        var paramsJson = await context.RentalSettlementItems.AsNoTracking()
            .Where(i => i.SettlementId == prevSettlementId && i.CostTypeId == costTypeId && i.MethodSnapshot == "METER")
            .Select(i => i.ParamsJson)
            .FirstOrDefaultAsync(cancellationToken);
        return TryReadMeterReading(paramsJson);
    }

    /// <summary>
    /// Returns null for blank input, invalid JSON, a missing "meter_reading" property or a
    /// non-numeric value, so callers never see a parse exception.
    /// </summary>
    private static decimal? TryReadMeterReading(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("meter_reading", out var reading)
                && reading.ValueKind == JsonValueKind.Number)
            {
                // GetDecimal throws when the number does not fit a decimal; the catch below turns
                // that case into null as well.
                return reading.GetDecimal();
            }
        }
        catch
        {
            // ignore corrupt snapshot
        }

        return null;
    }

    /// <summary>
    /// The asset is loaded with tracking, so setting its RentalPropertyId later is saved by the
    /// second SaveChangesAsync.
    /// </summary>
    private static async Task<RentalPropertyDetail> CreatePropertyFromAssetAsync(
        BranotoDbContext context, long accountId, int userId, long assetId, DateTime now, CancellationToken cancellationToken)
    {
        var asset = await context.Assets.FirstOrDefaultAsync(
            a => a.Id == assetId && a.AssetType == "REAL_ESTATE", cancellationToken)
            ?? throw new RentalValidationException("asset_id", "Nie znaleziono nieruchomości w module Majątek.");
        // An asset can link to at most one rental property, so a second conversion is rejected.
        if (asset.RentalPropertyId is not null)
        {
            throw new RentalValidationException("asset_id", "Ten majątek jest już powiązany z lokalem wynajmu.");
        }

        var name = string.IsNullOrWhiteSpace(asset.Name) ? $"Lokal z majątku #{assetId}" : asset.Name.Trim();
        var address = asset.Address?.Trim() ?? string.Empty;
        var city = asset.City?.Trim() ?? string.Empty;
        var postalCode = asset.PostalCode?.Trim() ?? string.Empty;
        if (city.Length > 0)
        {
            // Example: address "A", city "C", postal "P" gives "A, C P". An empty address gives ",
            // C P", which the trim turns into "C P". An empty postal code leaves a trailing space
            // that is trimmed too.
            address = $"{address}, {city} {postalCode}".Trim(',', ' ');
        }
        // Falls back to the name so that Address is never empty, matching the non-empty rule in
        // ValidateProperty.
        if (address.Length == 0)
        {
            address = name;
        }

        var entity = new RentalProperty
        {
            OrganizationAccountId = accountId,
            UserId = userId,
            Name = name,
            Address = address,
            AreaM2 = asset.AreaSqm,
            IsActive = true,
            CreatedAt = now,
            UpdatedAt = now,
        };
        context.RentalProperties.Add(entity);
        // The first save assigns entity.Id, which the asset needs before it can point at the new
        // property. The two saves are separate, so a failure in the second leaves the property
        // unlinked.
        await context.SaveChangesAsync(cancellationToken);
        asset.RentalPropertyId = entity.Id;
        await context.SaveChangesAsync(cancellationToken);

        return ToPropertyDetail(entity);
    }

    private static async Task<IReadOnlyList<RentalContractCostDetail>> LoadContractCostsAsync(
        BranotoDbContext context,
        long contractId,
        CancellationToken cancellationToken)
    {
        // Left join: a cost whose type row is missing still appears, with an empty type name.
        // Ordering by cost Id keeps the list stable between loads.
        var query =
            from cost in context.RentalContractCosts.AsNoTracking().Where(c => c.ContractId == contractId)
            join ct in context.RentalCostTypes.AsNoTracking() on cost.CostTypeId equals ct.Id into gj
            from ct in gj.DefaultIfEmpty()
            orderby cost.Id
            select new RentalContractCostDetail(
                cost.Id,
                cost.CostTypeId,
                ct == null ? string.Empty : ct.Name,
                cost.Method.ToUpperInvariant(),
                cost.Rate,
                cost.FixedFee,
                cost.AppliesFrom,
                cost.AppliesTo,
                cost.Payable,
                cost.IncludeInInvoice,
                cost.MeterInitialReading,
                cost.Note);
        return await query.ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Trims name and address, enforces the 120 and 255 character limits, and returns a copy. A
    /// null area passes, because the pattern `is &lt; 0` is false for null.
    /// </summary>
    private static RentalPropertyDraft ValidateProperty(RentalPropertyDraft draft)
    {
        var name = draft.Name?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            throw new RentalValidationException("name", "Nazwa jest wymagana.");
        }
        if (name.Length > 120)
        {
            throw new RentalValidationException("name", "Nazwa jest zbyt długa (max 120).");
        }

        var address = draft.Address?.Trim() ?? string.Empty;
        if (address.Length == 0)
        {
            throw new RentalValidationException("address", "Adres jest wymagany.");
        }
        if (address.Length > 255)
        {
            throw new RentalValidationException("address", "Adres jest zbyt długi (max 255).");
        }

        if (draft.AreaM2 is < 0)
        {
            throw new RentalValidationException("area_m2", "Metraż nie może być ujemny.");
        }

        return draft with
        {
            Name = name,
            Address = address,
            Note = NullIfEmpty(draft.Note),
        };
    }

    private static RentalTenantDraft ValidateTenant(RentalTenantDraft draft)
    {
        var name = draft.Name?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            throw new RentalValidationException("name", "Nazwa jest wymagana.");
        }
        if (name.Length > 160)
        {
            throw new RentalValidationException("name", "Nazwa jest zbyt długa (max 160).");
        }

        // A missing type defaults to PERSON; the value is upper-cased before the case-insensitive
        // membership check, so it is stored in canonical form.
        var type = (draft.TenantType ?? "PERSON").Trim().ToUpperInvariant();
        if (!RentalTenantTypes.All.Contains(type, StringComparer.OrdinalIgnoreCase))
        {
            throw new RentalValidationException("tenant_type", "Nieprawidłowy typ najemcy.");
        }

        var email = NullIfEmpty(draft.Email);
        // Only requires an '@' somewhere in the address; blank input has already become null and
        // is allowed.
        if (email is not null && !email.Contains('@', StringComparison.Ordinal))
        {
            throw new RentalValidationException("email", "Nieprawidłowy adres e-mail.");
        }

        return draft with
        {
            Name = name,
            TenantType = type,
            Email = email,
            Phone = NullIfEmpty(draft.Phone),
            Address = NullIfEmpty(draft.Address),
            Note = NullIfEmpty(draft.Note),
        };
    }

    private static async Task<RentalContractDraft> ValidateContractAsync(
        BranotoDbContext context,
        RentalContractDraft draft,
        CancellationToken cancellationToken)
    {
        // Both existence checks query by Id alone through the context sets, before any field
        // checks run.
        var propertyExists = await context.RentalProperties.AsNoTracking()
            .AnyAsync(p => p.Id == draft.PropertyId, cancellationToken);
        if (!propertyExists)
        {
            throw new RentalValidationException("property_id", "Wymagana nieruchomość z bieżącego konta.");
        }

        var tenantExists = await context.RentalTenants.AsNoTracking()
            .AnyAsync(t => t.Id == draft.TenantId, cancellationToken);
        if (!tenantExists)
        {
            throw new RentalValidationException("tenant_id", "Wymagany najemca z bieżącego konta.");
        }

        var status = (draft.Status ?? "ACTIVE").Trim().ToUpperInvariant();
        if (!RentalContractStatuses.All.Contains(status, StringComparer.OrdinalIgnoreCase))
        {
            throw new RentalValidationException("status", "Nieprawidłowy status.");
        }

        if (draft.RentAmount < 0)
        {
            throw new RentalValidationException("rent_amount", "Czynsz nie może być ujemny.");
        }

        // Limited to days 1 to 28, which exist in every month.
        if (draft.PaymentDay is < 1 or > 28)
        {
            throw new RentalValidationException("payment_day", "Dzień płatności musi być od 1 do 28.");
        }

        // An invalid currency does not fail here; NormalizeCurrency silently replaces it with PLN.
        return draft with
        {
            Status = status,
            Currency = NormalizeCurrency(draft.Currency),
            ContractNo = NullIfEmpty(draft.ContractNo),
            Note = NullIfEmpty(draft.Note),
        };
    }

    private static async Task<RentalContractCostDraft> ValidateContractCostAsync(
        BranotoDbContext context,
        RentalContractCostDraft draft,
        CancellationToken cancellationToken)
    {
        var typeExists = await context.RentalCostTypes.AsNoTracking()
            .AnyAsync(ct => ct.Id == draft.CostTypeId, cancellationToken);
        if (!typeExists)
        {
            throw new RentalValidationException("cost_type_id", "Wymagany typ kosztu ze słownika.");
        }

        var method = (draft.Method ?? "FIXED").Trim().ToUpperInvariant();
        if (!RentalCostKinds.All.Contains(method, StringComparer.OrdinalIgnoreCase))
        {
            throw new RentalValidationException("method", "Nieprawidłowa metoda kosztu.");
        }

        // A blank value defaults to POSTPAID; any other value is only trimmed and upper-cased.
        var payable = string.IsNullOrWhiteSpace(draft.Payable) ? "POSTPAID" : draft.Payable.Trim().ToUpperInvariant();

        return draft with
        {
            Method = method,
            Payable = payable,
            Note = NullIfEmpty(draft.Note),
        };
    }

    private static async Task<RentalCostTypeDraft> ValidateCostTypeAsync(
        BranotoDbContext context,
        RentalCostTypeDraft draft,
        CancellationToken cancellationToken)
    {
        var name = draft.Name?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            throw new RentalValidationException("name", "Nazwa jest wymagana.");
        }

        var kind = (draft.Kind ?? "FIXED").Trim().ToUpperInvariant();
        if (!RentalCostKinds.All.Contains(kind, StringComparer.OrdinalIgnoreCase))
        {
            throw new RentalValidationException("kind", "Nieprawidłowy rodzaj kosztu.");
        }

        // For a new draft with a null Id, the comparison is against 0, so every existing row
        // counts. When editing, the row's own Id is excluded: renaming type 5 to its current name
        // is not a duplicate.
        var duplicate = await context.RentalCostTypes.AsNoTracking()
            .AnyAsync(ct => ct.Name == name && ct.Id != (draft.Id ?? 0), cancellationToken);
        if (duplicate)
        {
            throw new RentalValidationException("name", "Pozycja o tej nazwie już istnieje.");
        }

        return draft with
        {
            Name = name,
            Kind = kind,
            Unit = NullIfEmpty(draft.Unit),
        };
    }

    /// <summary>
    /// The Apply* methods copy drafts as given and do no checks, so they expect the output of the
    /// matching Validate* method. They leave Id, CreatedAt and ownership fields untouched.
    /// </summary>
    private static void ApplyTenant(RentalTenant entity, RentalTenantDraft draft, DateTime now)
    {
        entity.TenantType = draft.TenantType;
        entity.Name = draft.Name;
        entity.Email = draft.Email;
        entity.Phone = draft.Phone;
        entity.Address = draft.Address;
        entity.Note = draft.Note;
        entity.UpdatedAt = now;
    }

    private static void ApplyContract(RentalLease entity, RentalContractDraft draft, DateTime now)
    {
        entity.PropertyId = draft.PropertyId;
        entity.TenantId = draft.TenantId;
        entity.ContractNo = draft.ContractNo;
        entity.DateSigned = draft.DateSigned;
        entity.DateStart = draft.DateStart;
        entity.DateEnd = draft.DateEnd;
        entity.IsIndefinite = draft.IsIndefinite;
        entity.Status = draft.Status;
        entity.RentAmount = draft.RentAmount;
        entity.Currency = draft.Currency;
        entity.PaymentDay = draft.PaymentDay;
        entity.DepositAmount = draft.DepositAmount;
        entity.DepositPaid = draft.DepositPaid;
        entity.Note = draft.Note;
        entity.UpdatedAt = now;
    }

    private static void ApplyContractCost(RentalContractCost entity, RentalContractCostDraft draft, DateTime now)
    {
        entity.CostTypeId = draft.CostTypeId;
        entity.Method = draft.Method;
        entity.Rate = draft.Rate;
        entity.FixedFee = draft.FixedFee;
        entity.AppliesFrom = draft.AppliesFrom;
        entity.AppliesTo = draft.AppliesTo;
        entity.Payable = draft.Payable;
        entity.IncludeInInvoice = draft.IncludeInInvoice;
        entity.MeterInitialReading = draft.MeterInitialReading;
        entity.Note = draft.Note;
        entity.UpdatedAt = now;
    }

    private static void ApplyCostType(RentalCostType entity, RentalCostTypeDraft draft, DateTime now)
    {
        entity.Name = draft.Name;
        entity.Kind = draft.Kind;
        entity.Unit = draft.Unit;
        entity.IsEnabled = draft.IsEnabled;
        entity.SortOrder = draft.SortOrder;
        entity.UpdatedAt = now;
    }

    private static RentalPropertyDetail ToPropertyDetail(RentalProperty entity) =>
        new(entity.Id, entity.Name, entity.Address, entity.AreaM2, entity.Note, entity.IsActive);

    /// <summary>
    /// Upper-cases stored codes on the way out, so a value saved in any case reads back in
    /// canonical form.
    /// </summary>
    private static RentalTenantDetail ToTenantDetail(RentalTenant entity) =>
        new(
            entity.Id,
            entity.TenantType.ToUpperInvariant(),
            entity.Name,
            entity.Email,
            entity.Phone,
            entity.Address,
            entity.Note);

    private static RentalContractDetail ToContractDetail(
        RentalLease entity,
        IReadOnlyList<RentalContractCostDetail> costs) =>
        new(
            entity.Id,
            entity.PropertyId,
            entity.TenantId,
            entity.ContractNo,
            entity.DateSigned,
            entity.DateStart,
            entity.DateEnd,
            entity.IsIndefinite,
            entity.Status.ToUpperInvariant(),
            entity.RentAmount,
            NormalizeCurrency(entity.Currency),
            entity.PaymentDay,
            entity.DepositAmount,
            entity.DepositPaid,
            entity.Note,
            costs);

    private static RentalCostTypeDetail ToCostTypeDetail(RentalCostType entity) =>
        new(entity.Id, entity.Name, entity.Kind.ToUpperInvariant(), entity.Unit, entity.IsEnabled, entity.SortOrder);

    /// <summary>
    /// Every value other than COMPANY, in any case, gets the person label.
    /// </summary>
    private static string TenantTypeLabel(string type) =>
        type.ToUpperInvariant() == "COMPANY" ? "Firma" : "Osoba";

    /// <summary>
    /// Unknown statuses are returned unchanged rather than rejected; the two label switches below
    /// work the same way.
    /// </summary>
    private static string ContractStatusLabel(string status) => status.ToUpperInvariant() switch
    {
        "DRAFT" => "Szkic",
        "ACTIVE" => "Aktywna",
        "ENDED" => "Zakończona",
        "CANCELLED" => "Anulowana",
        _ => status,
    };

    private static string SettlementStatusLabel(string status) => status.ToUpperInvariant() switch
    {
        "DRAFT" => "Szkic",
        "APPROVED" => "Zatwierdzone",
        "SENT" => "Wysłane",
        "CLOSED" => "Zamknięte",
        _ => status,
    };

    private static string CostKindLabel(string kind) => kind.ToUpperInvariant() switch
    {
        "FIXED" => "Stała",
        "AREA" => "Powierzchnia",
        "PERSON" => "Osoba",
        "METER" => "Licznik",
        "INVOICE" => "Faktura",
        _ => kind,
    };

    /// <summary>False if the database file has not run the Rentals migration yet.</summary>
    private static async Task<bool> IsCostTypeSchemaReadyAsync(BranotoDbContext context, CancellationToken cancellationToken)
    {
        // Take(1).CountAsync reads at most one row, just to see whether the table can be queried.
        // Every exception, including cancellation, turns into false.
        try
        {
            _ = await context.RentalCostTypes.AsNoTracking().Take(1).CountAsync(cancellationToken);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static async Task<bool> IsContractCostSchemaReadyAsync(BranotoDbContext context, CancellationToken cancellationToken)
    {
        try
        {
            _ = await context.RentalContractCosts.AsNoTracking().Take(1).CountAsync(cancellationToken);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reports ready only when both the settlement and settlement item tables answer.
    /// </summary>
    private static async Task<bool> IsSettlementSchemaReadyAsync(BranotoDbContext context, CancellationToken cancellationToken)
    {
        try
        {
            _ = await context.RentalSettlements.AsNoTracking().Take(1).CountAsync(cancellationToken);
            _ = await context.RentalSettlementItems.AsNoTracking().Take(1).CountAsync(cancellationToken);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Examples: " eur" becomes "EUR", "EURO" and null both become "PLN". Only the length is
    /// checked, not whether the code exists.
    /// </summary>
    private static string NormalizeCurrency(string? currency)
    {
        var normalized = (currency ?? "PLN").Trim().ToUpperInvariant();
        return normalized.Length == 3 ? normalized : "PLN";
    }

    /// <summary>
    /// Consumption is zero if either reading is missing. Example: current 150 and previous 120 give
    /// 30. A drop, such as current 15 after previous 9990, is treated as counting from zero and
    /// gives 15.
    /// </summary>
    internal static decimal ComputeMeterConsumption(decimal? currentReading, decimal? previousReading)
    {
        if (currentReading is null || previousReading is null)
        {
            return 0m;
        }

        return currentReading.Value >= previousReading.Value
            ? currentReading.Value - previousReading.Value
            : currentReading.Value;
    }

    /// <summary>
    /// Trims the value, and turns whitespace-only input into null so optional fields are stored as
    /// null rather than as blanks.
    /// </summary>
    private static string? NullIfEmpty(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Rounds to two places with midpoints away from zero: 2.345 becomes 2.35 and -2.345 becomes
    /// -2.35.
    /// </summary>
    private static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Throws InvalidOperationException instead of a validation error, because a missing session is
    /// not a field problem.
    /// </summary>
    private AuthenticatedUser EnsureSession()
    {
        return _userSession.CurrentUser
            ?? throw new InvalidOperationException("Brak aktywnej sesji użytkownika.");
    }

    /// <summary>
    /// Returns the selected organization account and throws when none is chosen.
    /// </summary>
    private long RequireAccountId()
    {
        return _accountScope.CurrentAccountId
            ?? throw new InvalidOperationException("Brak wybranego konta organizacji.");
    }
}
