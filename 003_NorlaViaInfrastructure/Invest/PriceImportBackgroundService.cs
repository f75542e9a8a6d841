/*
 * Runs a daily quote import inside the host as a background loop. ExecuteAsync reads options once,
 * returns at once when disabled, and falls back to 07:00 when the schedule time does not parse. It
 * then repeatedly asks PriceImportSchedule for the wait until the next run, sleeps, runs the
 * import and records the local date of that pass. Each import resolves
 * IScheduledPriceImportService from a new async scope behind a one-slot semaphore, so an
 * overlapping run is skipped rather than queued. Loop errors are logged and retried after five
 * minutes, and cancellation of the stopping token ends the loop.
 */
using NorlaVia.Application.Configuration;
using NorlaVia.Application.Invest;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorlaVia.Infrastructure.Invest;

/// <summary>
///     Codzienny import notowań.
/// </summary>
internal sealed class PriceImportBackgroundService : BackgroundService
{
    /// <summary>
    /// Messages are predefined with LoggerMessage.Define so each template is parsed once; event ids
    /// 3201 to 3205 are this service's.
    /// </summary>
    private static readonly Action<ILogger, string, Exception?> LogStarted =
        LoggerMessage.Define<string>(
            LogLevel.Information,
            new EventId(3201, nameof(PriceImportBackgroundService)),
            "Usługa harmonogramu notowań uruchomiona (godzina={ScheduleTime}).");

    private static readonly Action<ILogger, double, Exception?> LogWaiting =
        LoggerMessage.Define<double>(
            LogLevel.Debug,
            new EventId(3202, nameof(PriceImportBackgroundService)),
            "Oczekiwanie {Seconds:F0}s do następnego importu notowań.");

    private static readonly Action<ILogger, Exception?> LogSkippedOverlap =
        LoggerMessage.Define(
            LogLevel.Information,
            new EventId(3203, nameof(PriceImportBackgroundService)),
            "Import notowań pominięty — poprzednie uruchomienie nadal trwa.");

    private static readonly Action<ILogger, Exception?> LogCancelled =
        LoggerMessage.Define(
            LogLevel.Information,
            new EventId(3204, nameof(PriceImportBackgroundService)),
            "Usługa harmonogramu notowań anulowana.");

    private static readonly Action<ILogger, Exception?> LogLoopError =
        LoggerMessage.Define(
            LogLevel.Error,
            new EventId(3205, nameof(PriceImportBackgroundService)),
            "Błąd pętli harmonogramu notowań — ponowna próba po opóźnieniu.");

    /// <summary>
    /// One-slot gate allowing at most one import at a time in this instance.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<PriceImportBackgroundService> _logger;
    private readonly IOptions<PriceImportOptions> _options;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Local date of the last finished pass, null until the first one; it is passed into every
    /// delay calculation.
    /// </summary>
    private DateOnly? _lastRunLocalDate;

    public PriceImportBackgroundService(
        IServiceScopeFactory scopeFactory,
        IOptions<PriceImportOptions> options,
        TimeProvider timeProvider,
        ILogger<PriceImportBackgroundService> logger)
    {
        _scopeFactory = scopeFactory;
        _options = options;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Options are read once, so later changes take effect only after a restart.
        var options = _options.Value;
        if (!options.Enabled)
        {
            return;
        }

        if (!PriceImportSchedule.TryParseScheduleTime(options.ScheduleTime, out var runAt))
        {
            runAt = new TimeOnly(7, 0);
        }

        LogStarted(_logger, runAt.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture), null);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var delay = PriceImportSchedule.GetDelayUntilNextRun(_timeProvider.GetLocalNow(), runAt, _lastRunLocalDate);
                if (delay > TimeSpan.Zero)
                {
                    LogWaiting(_logger, delay.TotalSeconds, null);
                    await Task.Delay(delay, stoppingToken);
                }

                await RunImportGuardedAsync(stoppingToken);
                // Recorded after the import returns, including when the gate skipped it, but not
                // when it threw.
                _lastRunLocalDate = DateOnly.FromDateTime(_timeProvider.GetLocalNow().DateTime);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Only cancellation from stoppingToken counts as shutdown; any other
                // OperationCanceledException falls to the general handler and is retried.
                LogCancelled(_logger, null);
                break;
            }
            catch (Exception ex)
            {
                LogLoopError(_logger, ex);
                try
                {
                    // Five-minute back-off keeps a persistent failure from spinning; cancellation
                    // during this wait also exits the loop.
                    await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
            }
        }
    }

    private async Task RunImportGuardedAsync(CancellationToken cancellationToken)
    {
        // A zero timeout means no waiting: the call returns false at once when the gate is already
        // taken.
        if (!await _gate.WaitAsync(0, cancellationToken))
        {
            LogSkippedOverlap(_logger, null);
            return;
        }

        try
        {
            // A fresh async scope per run gives the import its own scoped services, disposed
            // asynchronously when the run ends.
            await using var scope = _scopeFactory.CreateAsyncScope();
            var import = scope.ServiceProvider.GetRequiredService<IScheduledPriceImportService>();
            await import.RunScheduledImportAsync(cancellationToken);
        }
        finally
        {
            // Releasing in finally means an exception or cancellation inside the import never
            // leaves the gate closed.
            _gate.Release();
        }
    }

    public override void Dispose()
    {
        // The semaphore is disposed before the base service.
        _gate.Dispose();
        base.Dispose();
    }
}
