/*
 * Manages per-user loss alerts on equity positions: a default drop threshold, per-position
 * overrides, and a list of positions whose last close has fallen that far below average cost.
 * Settings and overrides are upserted rows keyed by user, and by user plus portfolio and
 * instrument for overrides. ListActiveAlertsAsync reads both, evaluates every open equity position
 * in the qualifying portfolios, and returns the breaches. GetPendingDialogReminderAsync wraps that
 * list into a message at most once per local day, and MarkDialogShownAsync records the showing.
 * Callers are expected to call MarkDialogShownAsync after displaying the reminder, because only
 * that log row suppresses it for the rest of the day.
 */
using System.Globalization;
using System.Text;
using NorlaVia.Application.Invest;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Invest;

internal sealed class PositionLossAlertService(
    IDbContextFactory<BranotoDbContext> dbContextFactory,
    IAccountScope accountScope,
    IUserSession userSession,
    TimeProvider timeProvider,
    IAuthorizationService authorization) : IPositionLossAlertService
{
    /// <summary>
    /// Written to NotificationSentLogs with SummaryEntityId, so that one log row per user and local
    /// day records the reminder.
    /// </summary>
    public const string NotificationType = "INVEST_POSITION_LOSS";
    /// <summary>
    /// A fixed entity id marks the daily summary as a whole rather than any single position, so all
    /// alerts share one log row per day.
    /// </summary>
    private const string SummaryEntityId = "summary";

    /// <summary>
    /// Requires an account scope and a logged-in user, and reads without tracking because nothing
    /// is written back.
    /// </summary>
    public async Task<PositionLossAlertSettingsDto> GetSettingsAsync(CancellationToken cancellationToken = default)
    {
        EnsureScope();
        var userId = RequireUserId();
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var row = await context.InvestPositionAlertSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(settings => settings.UserId == userId, cancellationToken);
        // With no stored row, alerts default to enabled with a 10 percent threshold, so new users
        // still receive alerts.
        if (row is null)
            return new PositionLossAlertSettingsDto(true, 10m);

        // The stored threshold is clamped again on read, so rows written outside SaveSettingsAsync
        // still yield an in-range value.
        return new PositionLossAlertSettingsDto(row.Enabled, PositionLossAlertRules.ClampDropPct(row.DefaultDropPct));
    }

    /// <summary>
    /// Upserts the single settings row for the editing user. The row is looked up by user id only,
    /// while the current account id is stored just when the row is created.
    /// </summary>
    public async Task SaveSettingsAsync(PositionLossAlertSettingsDto settings, CancellationToken cancellationToken = default)
    {
        var edit = authorization.RequireEdit();
        var userId = edit.User.Id;
        var orgId = accountScope.CurrentAccountId!.Value;
        // The threshold is clamped before storage, so both the saved and the returned values stay
        // in the rule's range.
        var dropPct = PositionLossAlertRules.ClampDropPct(settings.DefaultDropPct);
        var now = Now();
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var row = await context.InvestPositionAlertSettings
            .FirstOrDefaultAsync(row => row.UserId == userId, cancellationToken);
        // A tracked query result is updated in place, and a missing row is added, so the one
        // SaveChangesAsync below covers both paths.
        if (row is null)
        {
            context.InvestPositionAlertSettings.Add(new InvestPositionAlertSettings
            {
                UserId = userId,
                OrganizationAccountId = orgId,
                Enabled = settings.Enabled,
                DefaultDropPct = dropPct,
                CreatedAt = now,
                UpdatedAt = now
            });
        }
        else
        {
            row.Enabled = settings.Enabled;
            row.DefaultDropPct = dropPct;
            row.UpdatedAt = now;
        }

        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Returns null when the position has no override. A stored null DropPct stays null rather than
    /// being replaced by the default.
    /// </summary>
    public async Task<PositionLossAlertOverrideDto?> GetOverrideAsync(int portfolioId, int instrumentId, CancellationToken cancellationToken = default)
    {
        EnsureScope();
        var userId = RequireUserId();
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var row = await context.InvestPositionAlertOverrides
            .AsNoTracking()
            .FirstOrDefaultAsync(
                o => o.UserId == userId && o.PortfolioId == portfolioId && o.InstrumentId == instrumentId,
                cancellationToken);
        return row is null
            ? null
            : new PositionLossAlertOverrideDto(
                row.PortfolioId,
                row.InstrumentId,
                row.Enabled,
                row.DropPct is { } drop ? PositionLossAlertRules.ClampDropPct(drop) : null);
    }

    /// <summary>
    /// Upserts the override for one portfolio and instrument of the editing user, following the
    /// same pattern as SaveSettingsAsync.
    /// </summary>
    public async Task SaveOverrideAsync(PositionLossAlertOverrideDto overrideDto, CancellationToken cancellationToken = default)
    {
        var edit = authorization.RequireEdit();
        var userId = edit.User.Id;
        var orgId = accountScope.CurrentAccountId!.Value;
        // A null DropPct is kept as null and is not clamped, so the stored override can carry
        // Enabled alone.
        var dropPct = overrideDto.DropPct is { } drop ? PositionLossAlertRules.ClampDropPct(drop) : (decimal?)null;
        var now = Now();
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var row = await context.InvestPositionAlertOverrides
            .FirstOrDefaultAsync(
                o => o.UserId == userId && o.PortfolioId == overrideDto.PortfolioId && o.InstrumentId == overrideDto.InstrumentId,
                cancellationToken);
        if (row is null)
        {
            context.InvestPositionAlertOverrides.Add(new InvestPositionAlertOverride
            {
                UserId = userId,
                OrganizationAccountId = orgId,
                PortfolioId = overrideDto.PortfolioId,
                InstrumentId = overrideDto.InstrumentId,
                Enabled = overrideDto.Enabled,
                DropPct = dropPct,
                CreatedAt = now,
                UpdatedAt = now
            });
        }
        else
        {
            row.Enabled = overrideDto.Enabled;
            row.DropPct = dropPct;
            row.UpdatedAt = now;
        }

        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Deletes the override so the position falls back to the user's defaults. A missing row
    /// returns without saving, so repeated calls are harmless.
    /// </summary>
    public async Task ClearOverrideAsync(int portfolioId, int instrumentId, CancellationToken cancellationToken = default)
    {
        authorization.RequireEdit();
        var userId = RequireUserId();
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var row = await context.InvestPositionAlertOverrides
            .FirstOrDefaultAsync(
                o => o.UserId == userId && o.PortfolioId == portfolioId && o.InstrumentId == instrumentId,
                cancellationToken);
        if (row is null)
            return;

        context.InvestPositionAlertOverrides.Remove(row);
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Builds the breach list from scratch on every call. Calculations run per portfolio, each with
    /// its own position, instrument and price queries, and the result is sorted by drop, largest
    /// first.
    /// </summary>
    public async Task<IReadOnlyList<PositionLossAlertItem>> ListActiveAlertsAsync(CancellationToken cancellationToken = default)
    {
        EnsureScope();
        var settings = await GetSettingsAsync(cancellationToken);
        // A globally disabled setting returns an empty list before any portfolio is loaded,
        // whatever the overrides say.
        if (!settings.Enabled)
            return [];

        var userId = RequireUserId();
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var portfolios = await context.InvestPortfolios
            .AsNoTracking()
            .ToListAsync(cancellationToken);
        // Only portfolios whose account type is equity-refreshable and neither a bond nor a
        // manual-valuation type are checked.
        var refreshable = portfolios
            .Where(p => InvestAccountTypes.IsEquityRefreshable(p.AccountType)
                && !InvestAccountTypes.IsBondPortfolio(p.AccountType)
                && !InvestAccountTypes.IsManualValuation(p.AccountType))
            .ToList();
        if (refreshable.Count == 0)
            return [];

        var overrides = await context.InvestPositionAlertOverrides
            .AsNoTracking()
            .Where(o => o.UserId == userId)
            .ToListAsync(cancellationToken);
        // ToDictionary throws on a duplicate key, so this relies on at most one override per user,
        // portfolio and instrument.
        var overrideByPosition = overrides.ToDictionary(o => (o.PortfolioId, o.InstrumentId));

        var alerts = new List<PositionLossAlertItem>();
        foreach (var portfolio in refreshable)
        {
            // includeClosed is false, so only open positions are computed; a portfolio with none
            // is skipped before any instrument lookup.
            var calcByInstrument = await PortfolioCalcEngine.CalcPositionsAvgCostAsync(
                context, portfolio.Id, includeClosed: false, cancellationToken);
            if (calcByInstrument.Count == 0)
                continue;

            var instrumentIds = calcByInstrument.Keys.ToList();
            var instruments = await context.InvestInstruments
                .AsNoTracking()
                .Where(i => instrumentIds.Contains(i.Id))
                .ToDictionaryAsync(i => i.Id, cancellationToken);
            var lastPrices = await PortfolioCalcEngine.GetLastPricesAsync(context, instrumentIds, cancellationToken);

            foreach (var (instrumentId, calc) in calcByInstrument)
            {
                // Zero or negative shares or average cost can't give a meaningful drop from cost,
                // so such positions are skipped.
                if (calc.Shares <= 0 || calc.AvgCost <= 0)
                    continue;
                if (!instruments.TryGetValue(instrumentId, out var instrument))
                    continue;
                // Only instruments whose asset class is EQUITY, in any letter case, are evaluated.
                if (!string.Equals(instrument.AssetClass, "EQUITY", StringComparison.OrdinalIgnoreCase))
                    continue;

                // A missing override leaves ov null, so null Enabled and DropPct values are passed
                // and the rules fall back to the settings.
                overrideByPosition.TryGetValue((portfolio.Id, instrumentId), out var ov);
                var effectiveDrop = PositionLossAlertRules.ResolveEffectiveDropPct(
                    settings.Enabled,
                    settings.DefaultDropPct,
                    ov?.Enabled,
                    ov?.DropPct);
                // A null effective threshold means the alert is off for this position.
                if (effectiveDrop is null)
                    continue;

                // An instrument with no stored price gives a null lastClose, which is passed on to
                // IsBreached as null.
                lastPrices.TryGetValue(instrumentId, out var lastPrice);
                var lastClose = lastPrice?.Close;
                if (!PositionLossAlertRules.IsBreached(calc.AvgCost, lastClose, effectiveDrop.Value))
                    continue;

                var drop = PositionLossAlertRules.ComputeDropPctFromAvg(calc.AvgCost, lastClose);
                alerts.Add(new PositionLossAlertItem(
                    portfolio.Id,
                    portfolio.Name,
                    instrumentId,
                    instrument.Symbol,
                    instrument.Name ?? instrument.Symbol,
                    Math.Round(calc.AvgCost, 6, MidpointRounding.AwayFromZero),
                    lastClose!.Value,
                    drop!.Value,
                    effectiveDrop.Value));
            }
        }

        // Ties on drop are ordered by symbol, ignoring case, so the order is stable across calls.
        return alerts
            .OrderByDescending(a => a.DropPctFromAvg)
            .ThenBy(a => a.Symbol, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns null rather than throwing when no user is logged in. Otherwise it returns the alerts
    /// plus the message only if today's summary has not been logged yet.
    /// </summary>
    public async Task<PositionLossAlertReminder?> GetPendingDialogReminderAsync(CancellationToken cancellationToken = default)
    {
        EnsureScope();
        var user = userSession.CurrentUser;
        if (user is null)
            return null;

        var alerts = await ListActiveAlertsAsync(cancellationToken);
        if (alerts.Count == 0)
            return null;

        // The day is the local calendar date, so the once-per-day limit resets at local midnight,
        // not UTC midnight.
        var today = DateOnly.FromDateTime(timeProvider.GetLocalNow().DateTime);
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var alreadyShown = await context.NotificationSentLogs
            .AsNoTracking()
            .AnyAsync(
                row => row.UserId == user.Id
                    && row.NotificationType == NotificationType
                    && row.EntityId == SummaryEntityId
                    && row.EntityDate == today,
                cancellationToken);
        if (alreadyShown)
            return null;

        return new PositionLossAlertReminder(alerts, BuildMessage(alerts));
    }

    /// <summary>
    /// Records that today's reminder was shown. It checks for an existing row first, so a second
    /// call on the same day adds nothing. It doesn't check the account scope.
    /// </summary>
    public async Task MarkDialogShownAsync(CancellationToken cancellationToken = default)
    {
        var user = userSession.CurrentUser;
        if (user is null)
            return;

        var today = DateOnly.FromDateTime(timeProvider.GetLocalNow().DateTime);
        // EntityDate uses the local date to match the reminder lookup, while SentAt stores the UTC
        // time.
        var now = timeProvider.GetUtcNow().UtcDateTime;
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var exists = await context.NotificationSentLogs
            .AnyAsync(
                row => row.UserId == user.Id
                    && row.NotificationType == NotificationType
                    && row.EntityId == SummaryEntityId
                    && row.EntityDate == today,
                cancellationToken);
        if (exists)
            return;

        context.NotificationSentLogs.Add(new NotificationSentLog
        {
            UserId = user.Id,
            NotificationType = NotificationType,
            EntityId = SummaryEntityId,
            EntityDate = today,
            SentAt = now
        });
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Guard for the read paths; it throws when no organization account is selected.
    /// </summary>
    private void EnsureScope()
    {
        if (accountScope.CurrentAccountId is null)
            throw new InvalidOperationException("Brak wybranego konta organizacyjnego.");
    }

    private int RequireUserId() =>
        (userSession.CurrentUser ?? throw new InvalidOperationException("Brak zalogowanego użytkownika.")).Id;

    /// <summary>
    /// Timestamps are local wall-clock time with Kind set to Unspecified, so they carry no UTC or
    /// local marker when stored.
    /// </summary>
    private DateTime Now() =>
        DateTime.SpecifyKind(timeProvider.GetLocalNow().DateTime, DateTimeKind.Unspecified);

    /// <summary>
    /// Builds the reminder text with pl-PL formatting. The headline wording depends on the count:
    /// one form for 1, one for 2 to 4, and another for every other count, so 22 uses the last form.
    /// </summary>
    private static string BuildMessage(IReadOnlyList<PositionLossAlertItem> alerts)
    {
        var culture = CultureInfo.GetCultureInfo("pl-PL");
        var sb = new StringBuilder();
        if (alerts.Count == 1)
            sb.Append("1 pozycja akcyjna spadła poniżej progu strat.");
        else
        {
            var label = alerts.Count is >= 2 and <= 4 ? "pozycje akcyjne spadły" : "pozycji akcyjnych spadło";
            sb.Append(culture, $"{alerts.Count} {label} poniżej progu strat.");
        }

        // Lists at most five alerts in sorted order. In pl-PL, a drop of 12.345 formats as "12,3"
        // with N1 and a threshold of 10 as "10" with N0.
        var details = alerts.Take(5).Select(a =>
            $"{a.Symbol} (−{a.DropPctFromAvg.ToString("N1", culture)}%, próg {a.ThresholdPct.ToString("N0", culture)}%)");
        sb.Append(' ');
        sb.Append(string.Join("; ", details));
        // With 7 alerts, five are listed and the suffix reports the remaining 2.
        if (alerts.Count > 5)
            sb.Append(culture, $" i {alerts.Count - 5} więcej.");

        return sb.ToString();
    }
}
