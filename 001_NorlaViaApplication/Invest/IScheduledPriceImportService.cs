namespace NorlaVia.Application.Invest;

/// <summary>
/// Zaplanowany import kursów.
/// </summary>
public interface IScheduledPriceImportService
{
    /// <summary>
    /// Returns the same result type as IInvestService.RefreshPricesAsync.
    /// </summary>
    Task<InvestPriceRefreshResult> RunScheduledImportAsync(CancellationToken cancellationToken = default);
}
