using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Invest;

/// <summary>
/// Synchronizacja automatycznych ruchów gotówki (<see cref="InvestCashMovement"/>)
/// odzwierciedlających wpływ zdarzeń z modułu budżetu (PF) oraz transakcji
/// i dywidend (INV) na saldo portfela inwestycyjnego. Identyfikacja wpisów
/// syntetycznych odbywa się po prefiksie w polu <c>Note</c>:
/// <list type="bullet">
/// <item><c>AUTO:PF:&lt;txnId&gt;</c> — zasilenie z transferu Finanse → Portfel.</item>
/// <item><c>AUTO:TRX:&lt;txnId&gt;</c> — obciążenie/uznanie gotówki z BUY/SELL.</item>
/// <item><c>AUTO:DIV:&lt;dividendId&gt;</c> — uznanie gotówki z dywidendy.</item>
/// </list>
/// Metody zakładają, że wywołujący posiada już otwarty
/// <see cref="BranotoDbContext"/>; persystencji nie wykonują (tylko dodają/usuwają
/// <c>InvestCashMovement</c> w kontekście trackingu).
/// </summary>
internal static class InvestCashflowSync
{
    /// <summary>
    /// Synchronizuje zasilenie portfela inwestycyjnego po stronie PF, gdy
    /// <paramref name="txn"/> jest transferem pomiędzy kontem budżetowym
    /// a portfelem. W pozostałych przypadkach usuwa ewentualne autowpisy.
    /// </summary>
    public static async Task SyncPfTransferAsync(
        BranotoDbContext context,
        FinancialTransaction txn,
        DateTime now,
        CancellationToken cancellationToken)
    {
        await DeletePfTransferAutosAsync(context, txn.OrganizationAccountId, txn.Id, cancellationToken);

        if (!string.Equals(txn.Type, "TRANSFER", StringComparison.OrdinalIgnoreCase)
            || txn.DestinationPortfolioId is null
            || txn.DestinationPortfolioId.Value <= 0)
        {
            return;
        }

        // Zasilenie inwestycji wylicza się w walucie docelowej. Gdy nie podano
        // dodatniej kwoty docelowej, używamy kwoty transakcji z konta budżetu.
        var amount = txn.DestinationAmount is > 0m ? txn.DestinationAmount!.Value : txn.Amount;
        if (amount <= 0m)
        {
            return;
        }

        var portfolioId = txn.DestinationPortfolioId.Value;

        // Weryfikacja, że portfel istnieje i należy do tego samego konta.
        var portfolioExists = await context.InvestPortfolios
            .AnyAsync(portfolio => portfolio.Id == portfolioId
                && portfolio.OrganizationAccountId == txn.OrganizationAccountId,
                cancellationToken);
        if (!portfolioExists)
        {
            return;
        }

        var description = (txn.Description ?? string.Empty).Trim();
        var payee = (txn.Payee ?? string.Empty).Trim();
        var combined = !string.IsNullOrEmpty(payee) && !string.IsNullOrEmpty(description)
            ? $"{payee} — {description}"
            : payee.Length > 0 ? payee : description;
        var movementNote = string.IsNullOrEmpty(combined)
            ? $"AUTO:PF:{txn.Id}"
            : Truncate($"AUTO:PF:{txn.Id} {combined}", 255);

        context.InvestCashMovements.Add(new InvestCashMovement
        {
            PortfolioId = portfolioId,
            MovementDate = txn.TransactionDate,
            MovementType = "DEPOSIT",
            Amount = amount,
            Currency = string.IsNullOrWhiteSpace(txn.DestinationCurrency)
                ? string.IsNullOrWhiteSpace(txn.Currency) ? "PLN" : txn.Currency
                : txn.DestinationCurrency,
            FxRate = 1m,
            Note = movementNote,
            OrganizationAccountId = txn.OrganizationAccountId,
            CreatedAt = now,
        });
    }

    /// <summary>
    /// Usuwa wszystkie autowpisy <c>InvestCashMovement</c> powiązane z danym transferem PF.
    /// </summary>
    public static Task DeletePfTransferAutosAsync(
        BranotoDbContext context,
        long accountId,
        long transactionId,
        CancellationToken cancellationToken)
        => DeleteByPrefixAsync(context, accountId, $"AUTO:PF:{transactionId}", cancellationToken);

    /// <summary>
    /// Synchronizuje autowpis odzwierciedlający BUY/SELL (cash impact netto).
    /// BUY: <c>WITHDRAW</c> o kwocie <c>qty * price + fee</c>;
    /// SELL: <c>DEPOSIT</c> o kwocie <c>qty * price - fee</c>.
    /// Inne strony bądź brak wpływu na gotówkę → usunięcie ewentualnych autowpisów.
    /// </summary>
    public static async Task SyncTransactionAsync(
        BranotoDbContext context,
        InvestTransaction txn,
        string? symbol,
        DateTime now,
        CancellationToken cancellationToken)
    {
        await DeleteByPrefixAsync(context, txn.OrganizationAccountId, $"AUTO:TRX:{txn.Id}", cancellationToken);

        var side = txn.Side.Trim().ToUpperInvariant();
        if (side != "BUY" && side != "SELL")
        {
            return;
        }

        var grossCash = txn.Qty * txn.Price;
        var cashDelta = side == "BUY" ? grossCash + txn.Fee : grossCash - txn.Fee;
        if (cashDelta <= 0m)
        {
            return;
        }

        var movementNote = string.IsNullOrWhiteSpace(symbol)
            ? $"AUTO:TRX:{txn.Id}"
            : $"AUTO:TRX:{txn.Id} {symbol.Trim()}";

        context.InvestCashMovements.Add(new InvestCashMovement
        {
            PortfolioId = txn.PortfolioId,
            MovementDate = txn.TradeDate,
            MovementType = side == "BUY" ? "WITHDRAW" : "DEPOSIT",
            Amount = cashDelta,
            Currency = string.IsNullOrWhiteSpace(txn.Currency) ? "PLN" : txn.Currency,
            FxRate = txn.FxRate > 0m ? txn.FxRate : 1m,
            Note = Truncate(movementNote, 255),
            OrganizationAccountId = txn.OrganizationAccountId,
            CreatedAt = now,
        });
    }

    /// <summary>
    /// Synchronizuje autowpis z dywidendy netto (DEPOSIT, cash impact = Net po podatku).
    /// Kwota brutto nie trafia do gotówki.
    /// </summary>
    public static async Task SyncDividendAsync(
        BranotoDbContext context,
        InvestDividend dividend,
        string? symbol,
        DateTime now,
        CancellationToken cancellationToken)
    {
        await DeleteByPrefixAsync(context, dividend.OrganizationAccountId, $"AUTO:DIV:{dividend.Id}", cancellationToken);

        if (dividend.Net <= 0m)
        {
            return;
        }

        var movementNote = string.IsNullOrWhiteSpace(symbol)
            ? $"AUTO:DIV:{dividend.Id}"
            : $"AUTO:DIV:{dividend.Id} {symbol.Trim()}";

        context.InvestCashMovements.Add(new InvestCashMovement
        {
            PortfolioId = dividend.PortfolioId,
            MovementDate = dividend.PayDate,
            MovementType = "DEPOSIT",
            Amount = dividend.Net,
            Currency = string.IsNullOrWhiteSpace(dividend.Currency) ? "PLN" : dividend.Currency,
            FxRate = 1m,
            Note = Truncate(movementNote, 255),
            OrganizationAccountId = dividend.OrganizationAccountId,
            CreatedAt = now,
        });
    }

    /// <summary>Usuwa autowpisy <c>AUTO:TRX:&lt;id&gt;</c>.</summary>
    public static Task DeleteTransactionAutosAsync(
        BranotoDbContext context,
        long accountId,
        long transactionId,
        CancellationToken cancellationToken)
        => DeleteByPrefixAsync(context, accountId, $"AUTO:TRX:{transactionId}", cancellationToken);

    /// <summary>Usuwa autowpisy <c>AUTO:DIV:&lt;id&gt;</c>.</summary>
    public static Task DeleteDividendAutosAsync(
        BranotoDbContext context,
        long accountId,
        long dividendId,
        CancellationToken cancellationToken)
        => DeleteByPrefixAsync(context, accountId, $"AUTO:DIV:{dividendId}", cancellationToken);

    private static async Task DeleteByPrefixAsync(
        BranotoDbContext context,
        long accountId,
        string prefix,
        CancellationToken cancellationToken)
    {
        var existing = await context.InvestCashMovements
            .Where(x => x.OrganizationAccountId == accountId
                        && x.Note != null
                        && (x.Note == prefix || EF.Functions.Like(x.Note!, prefix + " %")))
            .ToListAsync(cancellationToken);
        context.InvestCashMovements.RemoveRange(existing);
    }

    private static string Truncate(string value, int max)
        => value.Length > max ? value[..max] : value;
}
