/*
 * Declares a single report query that takes all its criteria in one MonthlyStatusQuery object.
 */
namespace NorlaVia.Application.Finance;

public interface IMonthlyStatusService
{
    Task<MonthlyStatusReport> GetReportAsync(MonthlyStatusQuery query, CancellationToken cancellationToken = default);
}
