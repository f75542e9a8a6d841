/*
 * Declares a current snapshot of account status and a per-account history query whose date range
 * is optional at both ends.
 */
namespace NorlaVia.Application.Finance;

public interface IAccountsStatusService
{
    Task<AccountsStatusSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);

    Task<AccountsStatusHistoryResult> GetHistoryAsync(
        int financialAccountId,
        DateOnly? dateFrom = null,
        DateOnly? dateTo = null,
        CancellationToken cancellationToken = default);
}
