using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NorlaVia.Application.Planner;

namespace NorlaVia.Infrastructure.Planner;

/// <summary>
/// Przypomnienia e-mail Planera: <see cref="IPlannerService.ProcessDueRemindersAsync"/> przy starcie programu i co kwadrans.
/// Bez zalogowanego użytkownika i wybranego konta nic nie wysyła; dziennik planner_mail_logs nie dopuszcza powtórek.
/// </summary>
internal sealed class PlannerReminderBackgroundService(
    IPlannerService plannerService,
    TimeProvider timeProvider,
    ILogger<PlannerReminderBackgroundService> logger) : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);

    private static readonly Action<ILogger, Exception?> LogReminderFailure = LoggerMessage.Define(
        LogLevel.Warning, new EventId(5102, nameof(PlannerReminderBackgroundService)),
        "Przypomnienia Planera nie zostały wysłane.");

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The TimeProvider overload lets tests drive the ticks. do/while runs one pass at startup
        // before the first 15-minute wait. Ticks do not queue: a slow pass leaves at most one
        // pending tick.
        using var timer = new PeriodicTimer(Interval, timeProvider);
        do
        {
            try
            {
                await plannerService.ProcessDueRemindersAsync(stoppingToken);
            }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            {
                LogReminderFailure(logger, exception);
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
