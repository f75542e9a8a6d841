/*
 * Checks a transfer into an investment portfolio against that year's contribution limit, and
 * scores how closely a financial transaction resembles other rows in a set. The limit check opens
 * its own context and looks up the portfolio within the given organization account. It returns
 * early for account types without limits; otherwise it compares the year's recorded contributions
 * plus the incoming amount against the configured global limit. Similarity is a pairwise score:
 * CalculateSimilarity keeps the highest score against every other row, and GetSimilarityColumn
 * first finds the row by id.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Application.Invest;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Invest;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Finance;

public sealed partial class EfTransactionStore : ITransactionStore
{
    /// <summary>
    /// Limit wpłat IKE/OIPE na rok transferu: wpłaty roku (DEPOSIT i zasilenia AUTO:PF z finansów,
    /// bez zasilenia edytowanej transakcji) plus kwota transferu nie mogą przekroczyć limitu z global_contribution_limits.
    /// </summary>
    private async Task AssertTransferWithinContributionLimitAsync(
        long organizationAccountId,
        int destinationPortfolioId,
        DateOnly transactionDate,
        decimal amount,
        decimal? destinationAmount,
        long? excludeTransactionId,
        CancellationToken cancellationToken)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // The portfolio is matched on both its id and the organization account, so a portfolio
        // belonging to another account is reported as not found.
        var portfolio = await context.InvestPortfolios.AsNoTracking()
            .FirstOrDefaultAsync(item => item.Id == destinationPortfolioId && item.OrganizationAccountId == organizationAccountId, cancellationToken)
            ?? throw new TransactionValidationException("to_portfolio_id", "Nie znaleziono portfela.");
        var type = InvestAccountTypes.Canonical(portfolio.AccountType);
        if (!InvestAccountTypes.HasContributionLimits(type))
        {
            return;
        }

        var year = transactionDate.Year;
        var kind = type == InvestAccountTypes.Oipe ? "OIPE" : "IKE";
        // GetValueOrDefault gives null when no limit is stored for the transaction year; the next
        // check rejects that case as well as a zero or negative limit.
        var limit = (await PortfolioTaxWrapperService.GlobalLimitsByKindAsync(context, kind.ToLowerInvariant(), cancellationToken)).GetValueOrDefault(year);
        if (limit is null or <= 0m)
        {
            throw new TransactionValidationException("to_portfolio_id", $"Brak ustawionego limitu {kind} dla roku {year}.");
        }

        // Passing excludeTransactionId leaves the edited transaction's own earlier contribution
        // out of the year's total, so it is not counted twice next to the new deposit.
        var used = (await PortfolioTaxWrapperService.ContributionsByYearForLimitsAsync(context, destinationPortfolioId, cancellationToken, excludeTransactionId))
            .GetValueOrDefault(year);
        // A positive destinationAmount takes precedence. For example, amount 1000 with
        // destinationAmount 4300 counts 4300, while a null or zero destinationAmount falls back to
        // amount.
        var deposit = destinationAmount is > 0m ? destinationAmount.Value : amount;
        // Worked case: limit 26000, used 25000, deposit 1500 gives a total of 26500, so the
        // message reports an excess of 500.00, rounded away from zero to two places. A total
        // exactly equal to the limit passes.
        if (used + deposit > limit.Value)
        {
            throw new TransactionValidationException(
                "to_portfolio_id",
                $"Przekroczono limit {kind} {year} o {Math.Round(used + deposit - limit.Value, 2, MidpointRounding.AwayFromZero):F2} zł.");
        }
    }

    /// <summary>Najwyższe podobieństwo transakcji do pozostałych wierszy zbioru (0–1).</summary>
    private static double CalculateSimilarity(FinancialTransaction tx, IReadOnlyList<FinancialTransaction> rows)
    {
        // Starting at zero means a set with no other rows returns 0.
        var best = 0.0;
        foreach (var other in rows)
        {
            // Rows are compared by Id, so a row sharing the transaction's Id is skipped even if it
            // is a different object.
            if (other.Id != tx.Id)
            {
                best = Math.Max(best, PairSimilarity(tx, other));
            }
        }

        return best;
    }

    /// <summary>
    /// First throws InvalidOperationException when no row in the set has the requested id.
    /// </summary>
    private static double GetSimilarityColumn(long id, IReadOnlyList<FinancialTransaction> rows) =>
        CalculateSimilarity(rows.First(item => item.Id == id), rows);

    /// <summary>
    /// Ten sam typ i kwota w oknie ±3 dni: 0,5; to samo konto +0,2; ta sama data +0,2 (±1 dzień +0,1);
    /// zgodny kontrahent i opis do +0,1.
    /// </summary>
    private static double PairSimilarity(FinancialTransaction left, FinancialTransaction right)
    {
        var days = Math.Abs(left.TransactionDate.DayNumber - right.TransactionDate.DayNumber);
        // All three conditions must hold or the score is 0. Amounts differing by less than one
        // cent count as equal, and type is compared case-insensitively.
        if (!string.Equals(left.Type, right.Type, StringComparison.OrdinalIgnoreCase)
            || Math.Abs(left.Amount - right.Amount) >= 0.01m
            || days > 3)
        {
            return 0.0;
        }

        // Punkty w dwudziestych częściach, żeby progi (np. 0,8) wypadały dokładnie.
        var points = 10;
        if (left.FinancialAccountId == right.FinancialAccountId)
        {
            points += 4;
        }

        // Worked scores: same account, same day and identical text give 10+4+4+2 = 20, which is
        // 1.0. A different account, one day apart and one text containing the other give 10+2+1 =
        // 13, which is 0.65.
        points += days == 0 ? 4 : days == 1 ? 2 : 0;

        var leftText = BankStatementRowParser.NormalizeMatchText($"{left.Payee} {left.Description}");
        var rightText = BankStatementRowParser.NormalizeMatchText($"{right.Payee} {right.Description}");
        if (leftText == rightText)
        {
            points += 2;
        }
        else if (leftText.Length > 0 && rightText.Length > 0
                 && (leftText.Contains(rightText, StringComparison.Ordinal) || rightText.Contains(leftText, StringComparison.Ordinal)))
        {
            points += 1;
        }

        return points / 20.0;
    }
}
