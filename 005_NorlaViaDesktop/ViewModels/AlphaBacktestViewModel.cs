/*
 * Lists recent backtest runs and starts runs of three fixed strategies, but only after a license
 * check. LoadAsync must run first: it sets the _isUnlocked field and notifies the commands. When
 * unlocked it fills Runs through RefreshAsync; when locked it empties Runs and returns false. Each
 * run command calls RunStrategyAsync with a strategy name, which submits a one-year request and
 * then refreshes the list. IsBusy and _isUnlocked together gate all four commands, and
 * AlphaBacktestRunVm turns each service summary into display strings.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Alpha;

namespace NorlaVia.Desktop.ViewModels;

public sealed class AlphaBacktestRunVm
{
    public required string RunIdLabel { get; init; }

    public required string StrategyName { get; init; }

    public required string Status { get; init; }

    public required string FillAssumption { get; init; }

    public required string MetricsPreview { get; init; }

    public required string ErrorPreview { get; init; }

    /// <summary>
    /// Maps a summary row to display text. RunId is written in invariant culture and the metrics
    /// JSON is cut to 100 characters. A blank or whitespace-only error shows as a dash; any other
    /// error is cut to 80 characters.
    /// </summary>
    public static AlphaBacktestRunVm FromSummary(AlphaBacktestRunSummary row) => new()
    {
        RunIdLabel = row.RunId.ToString(CultureInfo.InvariantCulture),
        StrategyName = row.StrategyName,
        Status = row.Status,
        FillAssumption = row.FillAssumption,
        MetricsPreview = Truncate(row.MetricsJson, 100),
        ErrorPreview = string.IsNullOrWhiteSpace(row.ErrorMessage) ? "—" : Truncate(row.ErrorMessage, 80),
    };

    private static string Truncate(string value, int max)
    {
        // Null or empty input comes back unchanged. A 150-character value with max 100 yields its
        // first 100 characters plus an ellipsis, 101 characters in all.
        if (string.IsNullOrEmpty(value) || value.Length <= max)
            return value;

        return value[..max] + "…";
    }
}

public sealed class AlphaBacktestViewModel : ObservableObject
{
    private readonly IAlphaLicenseGate _licenseGate;
    private readonly IAlphaBacktestService _backtestService;
    private bool _isBusy;
    private bool _isUnlocked;
    private string _headline = "GPW Alpha — Backtest";
    private string _status = string.Empty;
    private string _metaText = string.Empty;

    /// <summary>
    /// Bound list of run rows. RefreshAsync rebuilds it in place, so the same collection instance
    /// stays attached to the view.
    /// </summary>
    public ObservableCollection<AlphaBacktestRunVm> Runs { get; } = [];

    public AlphaBacktestViewModel(
        IAlphaLicenseGate licenseGate,
        IAlphaBacktestService backtestService)
    {
        _licenseGate = licenseGate;
        _backtestService = backtestService;
        // Every command also needs _isUnlocked, which is a plain field, so any code that changes
        // it must call NotifyCommands itself.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsBusy && _isUnlocked);
        RunBenchmarkWigCommand = new AsyncRelayCommand(
            () => RunStrategyAsync("benchmark_wig"),
            () => !IsBusy && _isUnlocked);
        RunBaselineEqualCommand = new AsyncRelayCommand(
            () => RunStrategyAsync("baseline_equal_liquid"),
            () => !IsBusy && _isUnlocked);
        RunMomentumCommand = new AsyncRelayCommand(
            () => RunStrategyAsync("momentum_v0"),
            () => !IsBusy && _isUnlocked);
    }

    public IAsyncRelayCommand RefreshCommand { get; }

    public IAsyncRelayCommand RunBenchmarkWigCommand { get; }

    public IAsyncRelayCommand RunBaselineEqualCommand { get; }

    public IAsyncRelayCommand RunMomentumCommand { get; }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                RefreshCommand.NotifyCanExecuteChanged();
                RunBenchmarkWigCommand.NotifyCanExecuteChanged();
                RunBaselineEqualCommand.NotifyCanExecuteChanged();
                RunMomentumCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string Headline
    {
        get => _headline;
        private set => SetProperty(ref _headline, value);
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string MetaText
    {
        get => _metaText;
        private set => SetProperty(ref _metaText, value);
    }

    public async Task<bool> LoadAsync()
    {
        var unlocked = await _licenseGate.IsUnlockedAsync();
        if (!unlocked)
        {
            _isUnlocked = false;
            // _isUnlocked raises no notification, so the commands are told to re-query CanExecute
            // right after it changes.
            NotifyCommands();
            Runs.Clear();
            Headline = "Dostęp zablokowany";
            Status = "Brak licencji gpw_alpha.";
            MetaText = string.Empty;
            return false;
        }

        _isUnlocked = true;
        NotifyCommands();
        Headline = "GPW Alpha — Backtest";
        MetaText =
            "Strategie: benchmark_wig, baseline_equal_liquid, momentum_v0 (okno ~1 rok).";
        await RefreshAsync();
        return true;
    }

    private void NotifyCommands()
    {
        RefreshCommand.NotifyCanExecuteChanged();
        RunBenchmarkWigCommand.NotifyCanExecuteChanged();
        RunBaselineEqualCommand.NotifyCanExecuteChanged();
        RunMomentumCommand.NotifyCanExecuteChanged();
    }

    private async Task RefreshAsync()
    {
        // Returns silently when another operation holds IsBusy, so a refresh requested during a
        // run is dropped rather than queued.
        if (IsBusy || !_isUnlocked)
            return;

        IsBusy = true;
        try
        {
            var rows = await _backtestService.ListRunsAsync(20);
            // Runs is cleared only after the service returns, so on failure the previous list
            // stays on screen.
            Runs.Clear();
            foreach (var row in rows)
                Runs.Add(AlphaBacktestRunVm.FromSummary(row));

            Status = Runs.Count == 0
                ? "Brak uruchomień backtestu."
                : $"OK — {Runs.Count} ostatnich runów.";
        }
        catch (AlphaLicenseRequiredException)
        {
            Status = "Backtest wymaga licencji gpw_alpha.";
        }
        catch (Exception ex)
        {
            Status = $"Lista runów nieudana: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RunStrategyAsync(string strategyName)
    {
        if (IsBusy || !_isUnlocked)
            return;

        IsBusy = true;
        Status = $"Uruchamianie {strategyName}…";
        try
        {
            // The window ends on today's UTC date and starts on the same calendar day one year
            // earlier.
            var today = DateOnly.FromDateTime(DateTime.UtcNow.Date);
            var end = today;
            var start = end.AddYears(-1);

            // The inner try turns service failures into Status text, so nothing escapes to the
            // command and the outer finally always runs the refresh.
            try
            {
                var run = await _backtestService.RunAsync(new AlphaBacktestRunRequest(
                    strategyName,
                    start,
                    end,
                    "NEXT_OPEN",
                    "official",
                    null,
                    10,
                    false,
                    null,
                    null));

                // A blank ErrorMessage is read as success; otherwise the run id and the error are
                // shown.
                Status = string.IsNullOrWhiteSpace(run.ErrorMessage)
                    ? $"Run OK id={run.RunId} ({run.StrategyName}, {run.Status})."
                    : $"Run id={run.RunId} failed: {run.ErrorMessage}";
            }
            catch (AlphaLicenseRequiredException)
            {
                Status = "Backtest wymaga licencji gpw_alpha.";
            }
            catch (Exception ex)
            {
                Status = $"Backtest nieudany: {ex.Message}";
            }
        }
        finally
        {
            // IsBusy must be cleared before the refresh, because RefreshAsync returns at once
            // while IsBusy is true.
            IsBusy = false;
            await RefreshAsync();
        }
    }
}
