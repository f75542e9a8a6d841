/*
 * Drives a license-gated research dashboard by running six independent pipeline steps (universe
 * sync, OHLCV ingest, features, momentum scoring, status evaluation, Monte Carlo) against injected
 * services and turning each result into display strings. LoadAsync must run first: it sets the
 * private _isUnlocked flag that every command's CanExecute and every step method check, then fills
 * the universe, target/Monte Carlo and top-opportunity summaries. Each step sets IsBusy for its
 * whole run, and IsBusy's setter re-queries all commands, so only one step runs at a time.
 * Failures are never rethrown; they end up as text in Status or a summary property.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Alpha;

namespace NorlaVia.Desktop.ViewModels;

/// <summary>
/// Ekran GPW Alpha (placeholder MVP) oparty o gate licencyjny.
/// </summary>
public sealed class AlphaDashboardViewModel : ObservableObject
{
    /// <summary>
    /// Injected services are stored unchanged and never replaced, so the view model depends on the
    /// container for their lifetime.
    /// </summary>
    private readonly IAlphaLicenseGate _licenseGate;
    private readonly IAlphaUniverseService _universeService;
    private readonly IAlphaUniverseFilterService _filterService;
    private readonly IAlphaMarketDataService _marketDataService;
    private readonly IAlphaFeatureService _featureService;
    private readonly IAlphaScoringService _scoringService;
    private readonly IAlphaOpportunityStatusService _opportunityStatusService;
    private readonly IAlphaTargetEngineService _targetEngine;
    private readonly IAlphaMonteCarloService _monteCarloService;
    private readonly IAlphaScreenerService _screenerService;

    public AlphaDashboardViewModel(
        IAlphaLicenseGate licenseGate,
        IAlphaUniverseService universeService,
        IAlphaUniverseFilterService filterService,
        IAlphaMarketDataService marketDataService,
        IAlphaFeatureService featureService,
        IAlphaScoringService scoringService,
        IAlphaOpportunityStatusService opportunityStatusService,
        IAlphaTargetEngineService targetEngine,
        IAlphaMonteCarloService monteCarloService,
        IAlphaScreenerService screenerService)
    {
        _licenseGate = licenseGate;
        _universeService = universeService;
        _filterService = filterService;
        _marketDataService = marketDataService;
        _featureService = featureService;
        _scoringService = scoringService;
        _opportunityStatusService = opportunityStatusService;
        _targetEngine = targetEngine;
        _monteCarloService = monteCarloService;
        _screenerService = screenerService;

        // Both conditions are read on each CanExecute query, but _isUnlocked is a plain field, so
        // changing it has no effect on buttons until NotifyPipelineCommands is called.
        SyncUniverseCommand = new AsyncRelayCommand(SyncUniverseAsync, () => !IsBusy && _isUnlocked);
        RefreshOhlcvCommand = new AsyncRelayCommand(RefreshOhlcvAsync, () => !IsBusy && _isUnlocked);
        ComputeFeaturesCommand = new AsyncRelayCommand(ComputeFeaturesAsync, () => !IsBusy && _isUnlocked);
        ScoreMomentumCommand = new AsyncRelayCommand(ScoreMomentumAsync, () => !IsBusy && _isUnlocked);
        EvaluateStatusesCommand = new AsyncRelayCommand(EvaluateStatusesAsync, () => !IsBusy && _isUnlocked);
        RunMonteCarloCommand = new AsyncRelayCommand(RunMonteCarloAsync, () => !IsBusy && _isUnlocked);
    }

    public IAsyncRelayCommand SyncUniverseCommand { get; }
    public IAsyncRelayCommand RefreshOhlcvCommand { get; }
    public IAsyncRelayCommand ComputeFeaturesCommand { get; }
    public IAsyncRelayCommand ScoreMomentumCommand { get; }
    public IAsyncRelayCommand EvaluateStatusesCommand { get; }
    public IAsyncRelayCommand RunMonteCarloCommand { get; }

    /// <summary>
    /// Backing fields for the bindable properties below; the dash defaults are what the view shows
    /// before LoadAsync or after a failed read.
    /// </summary>
    private bool _hasRiskBanner;
    private bool _isBusy;
    private bool _isUnlocked;
    private string _status = string.Empty;
    private string _headline = "GPW Alpha";
    private string _summary = string.Empty;
    private string _universeSummary = string.Empty;
    private string _targetSummary = "—";
    private string _mcSummary = "—";
    private string _riskBanner = string.Empty;
    private string _topOpportunities = "—";

    /// <summary>
    /// Sprawdza licencję. Zwraca true gdy moduł może być pokazany.
    /// </summary>
    public async Task<bool> LoadAsync()
    {
        // When the gate says locked, every display field is reset, so nothing from an earlier
        // unlocked load stays on screen, and false tells the caller not to show the module.
        if (!await _licenseGate.IsUnlockedAsync())
        {
            _isUnlocked = false;
            // Required after changing _isUnlocked so bound buttons re-evaluate CanExecute and
            // become disabled.
            NotifyPipelineCommands();
            Status = "Brak licencji gpw_alpha.";
            Headline = "Dostęp zablokowany";
            Summary = "Wróć do ekranu aktywacji i wgraj licencję z modułem gpw_alpha.";
            UniverseSummary = string.Empty;
            TargetSummary = "—";
            McSummary = "—";
            RiskBanner = string.Empty;
            TopOpportunities = "—";
            return false;
        }

        _isUnlocked = true;
        NotifyPipelineCommands();
        Headline = "GPW Alpha — Opportunity Dashboard";
        Summary =
            "Placeholder MVP. Kolejne etapy dodadzą screener, paper portfolio 20k→100k, " +
            "backtest i Monte Carlo. Cel 100k jest monitorem eksperymentu — system maksymalizuje " +
            "risk-adjusted return przy limicie risk of ruin, nie wymusza 5× zwrotu.";
        Status = "Moduł odblokowany (research UI).";
        // The three refreshes each catch their own exceptions, so a failure in one still lets the
        // next run and LoadAsync still returns true.
        await RefreshUniverseCountAsync();
        await RefreshTargetAndMcAsync();
        await RefreshTopOpportunitiesAsync();
        return true;
    }

    /// <summary>
    /// Central point for re-querying the six commands; called whenever IsBusy or _isUnlocked
    /// changes.
    /// </summary>
    private void NotifyPipelineCommands()
    {
        SyncUniverseCommand.NotifyCanExecuteChanged();
        RefreshOhlcvCommand.NotifyCanExecuteChanged();
        ComputeFeaturesCommand.NotifyCanExecuteChanged();
        ScoreMomentumCommand.NotifyCanExecuteChanged();
        EvaluateStatusesCommand.NotifyCanExecuteChanged();
        RunMonteCarloCommand.NotifyCanExecuteChanged();
    }

    private async Task SyncUniverseAsync()
    {
        // Repeats the CanExecute test inside the method, so a call that bypasses CanExecute still
        // cannot start a second concurrent step or run while locked.
        if (IsBusy || !_isUnlocked) return;
        IsBusy = true;
        Status = "Synchronizacja universe Main Market…";

        try
        {
            var result = await _universeService.SyncMainMarketAsync();
            Status =
                $"Sync OK — upserted={result.UpsertedCompanies}, " +
                $"survivorship_controls={result.SurvivorshipControls}, source={result.Source}.";
            // Recounts after a successful sync so the universe summary reflects the new companies;
            // skipped on failure.
            await RefreshUniverseCountAsync();
        }
        catch (AlphaLicenseRequiredException)
        {
            Status = "Sync wymaga licencji gpw_alpha.";
            UniverseSummary = string.Empty;
        }
        catch (Exception ex)
        {
            Status = $"Sync nieudany: {ex.Message}";
        }
        finally
        {
            // Runs on success and failure alike, which clears busy and, through the setter,
            // re-enables the commands.
            IsBusy = false;
        }
    }

    private async Task RefreshOhlcvAsync()
    {
        if (IsBusy || !_isUnlocked) return;
        IsBusy = true;
        Status = "Ingest OHLCV (aktywny universe + WIG)…";

        try
        {
            var result = await _marketDataService.IngestActiveUniverseAndWigAsync();
            // Bar counts for the two hard-coded symbol/market pairs are reported next to the
            // ingest totals as a spot check.
            var pknBars = await _marketDataService.CountBarsAsync("PKN", "GPW_MAIN");
            var wigBars = await _marketDataService.CountBarsAsync("WIG", "GPW_INDEX");
            Status =
                $"OHLCV OK — companies={result.CompaniesProcessed}, bars={result.BarsUpserted}, " +
                $"failed={result.SymbolsFailed}, source={result.Source}. " +
                $"PKN={pknBars}, WIG={wigBars}.";
            await RefreshUniverseCountAsync();
        }
        catch (AlphaLicenseRequiredException)
        {
            Status = "OHLCV wymaga licencji gpw_alpha.";
        }
        catch (Exception ex)
        {
            Status = $"OHLCV nieudany: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ComputeFeaturesAsync()
    {
        if (IsBusy || !_isUnlocked) return;
        IsBusy = true;
        // The as-of date is the current UTC calendar day, which can differ from the local date
        // near midnight; the same rule is used by scoring, status evaluation and the screener
        // refresh.
        var asOf = DateOnly.FromDateTime(DateTime.UtcNow.Date);
        // Invariant culture keeps the date as yyyy-MM-dd regardless of the user's regional
        // settings.
        Status = $"Liczenie features (features_v0.1) na {asOf.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)}…";

        try
        {
            var result = await _featureService.ComputeActiveUniverseAsOfAsync(asOf);
            Status =
                $"Features OK — upserted={result.FeaturesUpserted}, missing={result.FeaturesMissing}, " +
                $"model={result.ModelVersion}.";
            await RefreshUniverseCountAsync();
        }
        catch (AlphaLicenseRequiredException)
        {
            Status = "Features wymagają licencji gpw_alpha.";
        }
        catch (Exception ex)
        {
            Status = $"Features nieudane: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ScoreMomentumAsync()
    {
        if (IsBusy || !_isUnlocked) return;
        IsBusy = true;
        var asOf = DateOnly.FromDateTime(DateTime.UtcNow.Date);
        Status = $"Momentum Score ({asOf.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)})…";

        try
        {
            // Scores are written first and the ranking is then read back for the same date, so the
            // two calls share one asOf.
            var batch = await _scoringService.ScoreActiveUniverseMomentumAsOfAsync(asOf);
            var top = await _scoringService.GetMomentumRankingAsync(asOf);
            // Shows at most three entries in the order the ranking returns them; a score of 72.345
            // formats as 72.3 under "0.0" with invariant culture.
            var topLabel = top.Count == 0
                ? "brak scorów OK"
                : string.Join(", ", top.Take(3).Select(x => $"{x.Ticker}={x.ScoreValue.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}"));
            Status =
                $"Momentum OK — scored={batch.CompaniesScored}, missing={batch.CompaniesMissing}, " +
                $"model={batch.ModelVersion}. TOP: {topLabel}.";
            await RefreshUniverseCountAsync();
            await RefreshTopOpportunitiesAsync();
        }
        catch (AlphaLicenseRequiredException)
        {
            Status = "Momentum wymaga licencji gpw_alpha.";
        }
        catch (Exception ex)
        {
            Status = $"Momentum nieudany: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task EvaluateStatusesAsync()
    {
        if (IsBusy || !_isUnlocked) return;
        IsBusy = true;
        var asOf = DateOnly.FromDateTime(DateTime.UtcNow.Date);
        Status = $"Opportunity status ({asOf.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)})…";

        try
        {
            var batch = await _opportunityStatusService.EvaluateActiveUniverseAsOfAsync(asOf);
            var statuses = await _opportunityStatusService.GetStatusesAsOfAsync(asOf);
            // Exact, case-sensitive comparison on the status strings; any other status value is
            // evaluated but not counted in either total.
            var buyZone = statuses.Count(x => x.Status == "BUY_ZONE");
            var watch = statuses.Count(x => x.Status == "WATCH");
            Status =
                $"Status OK — evaluated={batch.CompaniesEvaluated}, rule={batch.RuleVersion}, " +
                $"BUY_ZONE={buyZone}, WATCH={watch}.";
            await RefreshUniverseCountAsync();
            // Statuses feed the screener snapshot, so the top-opportunity line is reloaded after
            // evaluation as it is after scoring.
            await RefreshTopOpportunitiesAsync();
        }
        catch (AlphaLicenseRequiredException)
        {
            Status = "Status wymaga licencji gpw_alpha.";
        }
        catch (Exception ex)
        {
            Status = $"Status nieudany: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RunMonteCarloAsync()
    {
        if (IsBusy || !_isUnlocked) return;
        IsBusy = true;
        Status = "Monte Carlo (paths)…";

        try
        {
            // A fixed seed with 10,000 paths is sent on every run, so repeated runs use identical
            // request parameters.
            var request = new AlphaMonteCarloRequest(NPaths: 10_000, Seed: 42);
            try
            {
                var result = await _monteCarloService.RunAsync(request);
                ApplyMcResult(result);
                // A non-empty message from the service replaces the default success text entirely.
                Status = string.IsNullOrWhiteSpace(result.Message)
                    ? $"MC OK — run={result.RunId}, paths={result.NPaths}."
                    : result.Message;
            }
            catch (AlphaLicenseRequiredException)
            {
                // On failure McSummary is set to a dash, but the refresh in the finally block
                // reloads the latest stored run and, if one exists, overwrites it with that run's
                // figures.
                Status = "Monte Carlo wymaga licencji gpw_alpha.";
                McSummary = "—";
            }
            catch (Exception ex)
            {
                Status = $"Monte Carlo nieudane: {ex.Message}";
                McSummary = "—";
            }
        }
        finally
        {
            // Busy is cleared before the refresh, so commands are enabled again while target and
            // Monte Carlo data are still being reloaded; the refresh catches its own exceptions
            // and cannot throw out of finally.
            IsBusy = false;
            await RefreshTargetAndMcAsync();
        }
    }

    /// <summary>
    /// Never throws: any service error becomes the summary text, which lets callers await it after
    /// a step without extra handling.
    /// </summary>
    private async Task RefreshUniverseCountAsync()
    {
        try
        {
            var count = await _universeService.CountActiveUniverseAsync();
            // An empty universe returns early, skipping the filter and WIG bar queries entirely.
            if (count == 0)
            {
                UniverseSummary = "Universe pusty — uruchom synchronizację Main Market (stub/EODHD wg AlphaData:Provider).";
                return;
            }

            var filter = await _filterService.GetDefaultAsync();
            var passing = await _filterService.CountPassingAsync(filter.Id);
            var wigBars = await _marketDataService.CountBarsAsync("WIG", "GPW_INDEX");
            // Null limits print as a dash; otherwise N0 groups thousands with commas and no
            // decimals, for example 1500000.4 becomes 1,500,000.
            var turnover = filter.MinAvgTurnover?.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) ?? "—";
            var cap = filter.MinMarketCap?.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) ?? "—";
            UniverseSummary =
                $"Aktywne: {count}. Po filtrze „{filter.Name}”: {passing} " +
                $"(min turnover={turnover}, min cap={cap}, exclude_illiquid={filter.ExcludeIlliquid}). " +
                $"Bary WIG: {wigBars}.";
        }
        catch (Exception ex)
        {
            UniverseSummary = $"Nie udało się odczytać universe: {ex.Message}";
        }
    }

    private async Task RefreshTargetAndMcAsync()
    {
        // Warnings from the target engine and the latest Monte Carlo run are collected here and
        // merged into one banner at the end.
        var riskParts = new List<string>();

        try
        {
            // P1 multiplies by 100 and keeps one decimal, so a required total return of 4 prints
            // as 400.0 with a percent sign.
            var target = await _targetEngine.GetProgressAsync();
            TargetSummary =
                $"NAV={target.CurrentNav.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} → {target.TargetValue.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} " +
                $"({target.ProgressPct.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}%), " +
                $"dni={target.DaysLeft}, " +
                $"req.total={target.RequiredTotalReturn.ToString("P1", System.Globalization.CultureInfo.InvariantCulture)}, " +
                $"req.m/m={target.RequiredMonthlyCompounded.ToString("P1", System.Globalization.CultureInfo.InvariantCulture)}. " +
                target.Message;
            if (!string.IsNullOrWhiteSpace(target.RiskWarning))
                riskParts.Add(target.RiskWarning);
        }
        catch (Exception ex)
        {
            // The target and Monte Carlo reads sit in separate try blocks, so a target failure
            // still lets the Monte Carlo part and the banner update run.
            TargetSummary = $"— (target: {ex.Message})";
        }

        try
        {
            var mc = await _monteCarloService.GetLatestAsync();
            // A null latest run means none has been stored yet; no risk entry is added in that
            // case.
            if (mc is null)
            {
                McSummary = "Brak uruchomienia Monte Carlo — użyj przycisku „Monte Carlo”.";
            }
            else
            {
                ApplyMcResult(mc);
                // Only runs flagged by the service add a ruin warning; the comparison with the
                // limit itself is not done here.
                if (mc.WarnRuinAboveLimit)
                    riskParts.Add(
                        $"P(ruin)={mc.PRuin.ToString("P1", System.Globalization.CultureInfo.InvariantCulture)} " +
                        $"> limit {mc.MaxRuinProbabilityLimit.ToString("P1", System.Globalization.CultureInfo.InvariantCulture)}.");
            }
        }
        catch (Exception ex)
        {
            McSummary = $"— (MC: {ex.Message})";
        }

        // Parts are joined with a space, and an empty list yields an empty banner, which turns
        // HasRiskBanner off through the RiskBanner setter.
        RiskBanner = riskParts.Count == 0 ? string.Empty : string.Join(" ", riskParts);
    }

    /// <summary>
    /// Shared by a fresh run and by the latest stored run, so both produce identical summary text;
    /// a flagged run gets a WARN marker inside the limit parenthesis.
    /// </summary>
    private void ApplyMcResult(AlphaMonteCarloResult result)
    {
        McSummary =
            $"P(100k)={result.PTarget100k.ToString("P1", System.Globalization.CultureInfo.InvariantCulture)}, " +
            $"P(50k)={result.PTarget50k.ToString("P1", System.Globalization.CultureInfo.InvariantCulture)}, " +
            $"P(30k)={result.PTarget30k.ToString("P1", System.Globalization.CultureInfo.InvariantCulture)}, " +
            $"P(<15k)={result.PBelow15k.ToString("P1", System.Globalization.CultureInfo.InvariantCulture)}, " +
            $"P(ruin)={result.PRuin.ToString("P1", System.Globalization.CultureInfo.InvariantCulture)} " +
            $"(limit {result.MaxRuinProbabilityLimit.ToString("P1", System.Globalization.CultureInfo.InvariantCulture)}" +
            (result.WarnRuinAboveLimit ? ", WARN" : string.Empty) +
            $"). paths={result.NPaths}, seed={result.Seed}.";
    }

    private async Task RefreshTopOpportunitiesAsync()
    {
        try
        {
            var asOf = DateOnly.FromDateTime(DateTime.UtcNow.Date);
            var snapshot = await _screenerService.GetSnapshotAsync(asOf);
            // Takes the first three rows in the snapshot's own order; nothing is re-sorted here.
            var top = snapshot.Rows.Take(3).ToList();
            // With no rows the snapshot's message is shown if present, otherwise a dash; each row
            // prints as ticker:score/status.
            TopOpportunities = top.Count == 0
                ? (string.IsNullOrWhiteSpace(snapshot.Message) ? "—" : snapshot.Message)
                : string.Join(", ", top.Select(r => $"{r.Ticker}:{AlphaScreenerFormatting.FormatScore(r.Momentum)}/{r.Status}"));
        }
        catch (Exception ex)
        {
            TopOpportunities = $"— ({ex.Message})";
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        // SetProperty returns true only when the value actually changes, so commands are
        // re-queried once per busy transition rather than on every assignment.
        private set
        {
            if (SetProperty(ref _isBusy, value))
                NotifyPipelineCommands();
        }
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string Headline
    {
        get => _headline;
        private set => SetProperty(ref _headline, value);
    }

    public string Summary
    {
        get => _summary;
        private set => SetProperty(ref _summary, value);
    }

    public string UniverseSummary
    {
        get => _universeSummary;
        private set => SetProperty(ref _universeSummary, value);
    }

    public string TargetSummary
    {
        get => _targetSummary;
        private set => SetProperty(ref _targetSummary, value);
    }

    public string McSummary
    {
        get => _mcSummary;
        private set => SetProperty(ref _mcSummary, value);
    }

    public string RiskBanner
    {
        get => _riskBanner;
        private set
        {
            // HasRiskBanner is updated only when the banner text changes, and whitespace-only text
            // counts as no banner.
            if (SetProperty(ref _riskBanner, value))
                HasRiskBanner = !string.IsNullOrWhiteSpace(value);
        }
    }

    public bool HasRiskBanner
    {
        get => _hasRiskBanner;
        private set => SetProperty(ref _hasRiskBanner, value);
    }

    public string TopOpportunities
    {
        get => _topOpportunities;
        private set => SetProperty(ref _topOpportunities, value);
    }
}
