/*
 * Declares a single report query taking a scope string plus a year and a month.
 */
namespace NorlaVia.Application.Finance;

public interface IFinanceSummaryService
{
    Task<FinanceSummaryReport> GetReportAsync(string scope, int year, int month, CancellationToken cancellationToken = default);
}
