/*
 * Lists the update reports written by UpdateExecutor. Every matching JSON file in the reports
 * folder is read with the executor's serializer options, and null results are skipped. The list is
 * sorted by start time, newest first, and cut to the limit. A missing folder gives an empty list.
 */
using System.Text.Json;
using NorlaVia.Application.Abstractions;
using NorlaVia.Application.Updates;

namespace NorlaVia.Infrastructure.Updates;

/// <summary>Historia aktualizacji: raporty, które <see cref="UpdateExecutor"/> zapisuje w <c>{UpdatesDirectory}/reports</c>, od najnowszego.</summary>
internal sealed class UpdateHistoryService(IAppPaths appPaths) : IUpdateHistoryService
{
    public async Task<IReadOnlyList<UpdateExecutionReport>> GetHistoryAsync(int limit = 50, CancellationToken cancellationToken = default)
    {
        var reportsDirectory = Path.Combine(appPaths.UpdatesDirectory, "reports");
        if (!Directory.Exists(reportsDirectory))
        {
            return [];
        }

        var reports = new List<UpdateExecutionReport>();
        foreach (var path in Directory.EnumerateFiles(reportsDirectory, "update-report-*.json"))
        {
            await using var stream = File.OpenRead(path);
            var report = await JsonSerializer.DeserializeAsync<UpdateExecutionReport>(stream, UpdateExecutor.ReportJsonOptions, cancellationToken);
            if (report is not null)
            {
                reports.Add(report);
            }
        }

        // All files are read before the limit applies, because the order comes from the StartedAt
        // stored in each report, not from file names.
        return reports.OrderByDescending(report => report.StartedAt).Take(limit).ToList();
    }
}
