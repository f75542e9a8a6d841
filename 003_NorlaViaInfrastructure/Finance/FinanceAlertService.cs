/*
 * Stores per-user finance alert thresholds and checks them against the current balance, cushion
 * months and recent expenses to build a list of alerts. Each method opens and disposes its own
 * database context from the factory, and settings rows are looked up by user id. Saving rounds
 * thresholds to two decimals and turns non-positive large-transaction and runway values into null.
 * ActiveAlertsAsync reads the settings and asks the insights engine for balance and health. For
 * large expenses it loads the last 30 days, converts them to the base currency in memory, and
 * keeps the newest five at or above the threshold.
 */
using System.Globalization;
using NorlaVia.Application.Finance;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Finance;

public sealed class FinanceAlertService : IFinanceAlertService
{
    private readonly IDbContextFactory<BranotoDbContext> _dbContextFactory;
    private readonly IFinanceInsightsEngine _insights;
    private readonly IAccountScope _accountScope;
    private readonly IUserSession _userSession;
    private readonly TimeProvider _timeProvider;
    private readonly IAuthorizationService _authorization;
    private readonly TransactionFxConverter _fxConverter;

    public FinanceAlertService(
        IDbContextFactory<BranotoDbContext> dbContextFactory,
        IFinanceInsightsEngine insights,
        IAccountScope accountScope,
        IUserSession userSession,
        TimeProvider timeProvider,
        IAuthorizationService authorization,
        TransactionFxConverter fxConverter)
    {
        _dbContextFactory = dbContextFactory;
        _insights = insights;
        _accountScope = accountScope;
        _userSession = userSession;
        _timeProvider = timeProvider;
        _authorization = authorization;
        _fxConverter = fxConverter;
    }

    public async Task<FinanceAlertSettingsDto> GetSettingsAsync(CancellationToken cancellationToken = default)
    {
        // Throws when no organization account is selected, though the query below filters only by
        // user id and returns the first matching row.
        EnsureScope();
        var userId = RequireUserId();

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var settings = await context.FinanceAlertSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.UserId == userId, cancellationToken);

        // No stored row gives an all-null DTO, which ActiveAlertsAsync treats as every threshold
        // being switched off.
        return settings is null
            ? new FinanceAlertSettingsDto(null, null, null)
            : new FinanceAlertSettingsDto(settings.MinBalance, settings.LargeTxThreshold, settings.MinRunwayMonths);
    }

    public async Task SaveSettingsAsync(FinanceAlertSettingsDto settings, CancellationToken cancellationToken = default)
    {
        // The editing user comes from the authorization check rather than the session. If no
        // account is selected, the null-forgiving Value throws InvalidOperationException.
        var editor = _authorization.RequireEdit();
        var userId = editor.User.Id;
        var orgId = _accountScope.CurrentAccountId!.Value;
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Local wall-clock time is stored with Unspecified kind, so no UTC offset is kept.
        var now = DateTime.SpecifyKind(_timeProvider.GetLocalNow().DateTime, DateTimeKind.Unspecified);

        var entity = await context.FinanceAlertSettings.FirstOrDefaultAsync(row => row.UserId == userId, cancellationToken);
        // The minimum balance keeps zero and negative values and is only rounded, so 10.005
        // becomes 10.01. For the two thresholds, 0 or -5 becomes null.
        var minBalance = NullableDecimal(settings.MinBalance);
        var largeTx = PositiveThreshold(settings.LargeTxThreshold);
        var minRunway = PositiveThreshold(settings.MinRunwayMonths);

        // The organization account id is written only when the row is created. Updates change just
        // the thresholds and the timestamp.
        if (entity is null)
        {
            context.FinanceAlertSettings.Add(new FinanceAlertSettings
            {
                UserId = userId,
                OrganizationAccountId = orgId,
                MinBalance = minBalance,
                LargeTxThreshold = largeTx,
                MinRunwayMonths = minRunway,
                CreatedAt = now,
                UpdatedAt = now,
            });
        }
        else
        {
            entity.MinBalance = minBalance;
            entity.LargeTxThreshold = largeTx;
            entity.MinRunwayMonths = minRunway;
            entity.UpdatedAt = now;
        }

        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<FinanceAlertItem>> ActiveAlertsAsync(CancellationToken cancellationToken = default)
    {
        EnsureScope();
        // Repeats the scope check and also throws if no user is logged in.
        var settings = await GetSettingsAsync(cancellationToken);
        var alerts = new List<FinanceAlertItem>();

        var baseCurrency = _fxConverter.BaseCurrency();
        var balanceNow = await _insights.BalanceNowAsync(cancellationToken);
        var health = await _insights.HealthScoreAsync(cancellationToken);

        // The comparison is strict, so a balance equal to the threshold raises no alert.
        if (settings.MinBalance is { } minBalance && balanceNow < minBalance)
        {
            alerts.Add(new FinanceAlertItem(
                "LOW_BALANCE",
                "Niskie saldo",
                "high",
                $"Saldo ({FormatMoney(balanceNow)} {baseCurrency}) jest poniżej progu {FormatMoney(minBalance)} {baseCurrency}."));
        }

        // Values are filtered again on read, so a null or non-positive runway disables this check.
        var minRunway = EffectivePositive(settings.MinRunwayMonths);
        if (minRunway is { } runwayThreshold && health.CushionMonths < runwayThreshold)
        {
            alerts.Add(new FinanceAlertItem(
                "LOW_RUNWAY",
                "Niska rezerwa",
                "medium",
                $"Bufor finansowy ({health.CushionMonths.ToString(CultureInfo.InvariantCulture)} mies.) jest poniżej progu {runwayThreshold.ToString(CultureInfo.InvariantCulture)} mies."));
        }

        var largeTxThreshold = EffectivePositive(settings.LargeTxThreshold);
        if (largeTxThreshold is { } threshold)
        {
            var now = _timeProvider.GetLocalNow();
            // With today's date D, expenses dated D−30 or later are included. The time of day is
            // dropped.
            var from = DateOnly.FromDateTime(now.DateTime).AddDays(-30);

            await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
            var rawExpenses = await context.FinancialTransactions
                .AsNoTracking()
                .Where(txn => txn.Type == "EXPENSE" && txn.TransactionDate >= from)
                .Select(txn => new { txn.Id, txn.TransactionDate, txn.Amount, txn.Currency, txn.Payee })
                .ToListAsync(cancellationToken);
            // Rates for every (currency, date) pair are loaded in one batch, because conversion
            // runs in memory after the query has materialized the rows.
            var rates = await _fxConverter.LoadAsync(
                rawExpenses.Select(txn => (txn.Currency, txn.TransactionDate)),
                baseCurrency,
                cancellationToken);
            // The filter uses the converted amount. For example, with a threshold of 1000, an
            // expense of 300 in a currency worth 4 base units converts to 1200 and qualifies. Ties
            // on date go to the higher Id.
            var expenses = rawExpenses
                .Select(txn => new
                {
                    txn.Id,
                    txn.TransactionDate,
                    txn.Amount,
                    Currency = TransactionFxConverter.NormalizeCurrency(txn.Currency),
                    Converted = rates.Convert(txn.Amount, txn.Currency, baseCurrency, txn.TransactionDate),
                    txn.Payee,
                })
                .Where(txn => txn.Converted >= threshold)
                .OrderByDescending(txn => txn.TransactionDate)
                .ThenByDescending(txn => txn.Id)
                .Take(5)
                .ToList();

            foreach (var txn in expenses)
            {
                var payee = string.IsNullOrWhiteSpace(txn.Payee) ? string.Empty : $" — {txn.Payee}";
                // The normalized currency is compared with the base currency, so the original
                // amount is shown only for foreign-currency expenses.
                var originalAmount = txn.Currency == baseCurrency
                    ? string.Empty
                    : $" ({FormatMoney(txn.Amount)} {txn.Currency})";
                // Only this alert kind carries a transaction id.
                alerts.Add(new FinanceAlertItem(
                    "LARGE_TRANSACTION",
                    "Nietypowo duży wydatek",
                    "low",
                    $"Duży wydatek {txn.TransactionDate:yyyy-MM-dd}: {FormatMoney(txn.Converted)} {baseCurrency}{originalAmount}{payee}",
                    txn.Id));
            }
        }

        // This check ignores the settings, so it can appear alongside LOW_BALANCE or with no
        // thresholds set.
        if (balanceNow < 0)
        {
            alerts.Add(new FinanceAlertItem(
                "NEGATIVE_BALANCE",
                "Ujemne saldo",
                "critical",
                "Saldo kont jest ujemne."));
        }

        // Alerts come out in a fixed order: low balance, runway, large expenses, then negative
        // balance.
        return alerts;
    }

    private void EnsureScope()
    {
        if (_accountScope.CurrentAccountId is null)
        {
            throw new InvalidOperationException("Brak wybranego konta organizacyjnego.");
        }
    }

    private int RequireUserId()
    {
        return (_userSession.CurrentUser ?? throw new InvalidOperationException("Brak zalogowanego użytkownika.")).Id;
    }

    private static decimal? NullableDecimal(decimal? value) => value is { } x ? decimal.Round(x, 2, MidpointRounding.AwayFromZero) : null;

    private static decimal? PositiveThreshold(decimal? value) => value is > 0 ? decimal.Round(value.Value, 2, MidpointRounding.AwayFromZero) : null;

    private static decimal? EffectivePositive(decimal? value) => value is > 0 ? value : null;

    /// <summary>
    /// With pl-PL and N2, 1234.5 formats as 1 234,50, with a space-like group separator and a comma
    /// for decimals.
    /// </summary>
    private static string FormatMoney(decimal value) => value.ToString("N2", CultureInfo.GetCultureInfo("pl-PL"));
}
