/*
 * Declares a single query that returns a decimal balance for a financial account, given its int
 * id.
 */
namespace NorlaVia.Application.Finance;

public interface IAccountBalanceService
{
    Task<decimal> GetBalanceAsync(int financialAccountId, CancellationToken cancellationToken = default);
}
