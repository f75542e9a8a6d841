/*
 * Shows a single company card looked up by ticker, behind the same license check as the other
 * views. LoadAsync only records whether the module is unlocked and sets the headline and prompt.
 * The data is fetched when LoadCompanyCommand runs LoadCompanyAsync, which asks the dashboard
 * service for the trimmed ticker and copies each field of the result into a string property. Every
 * label starts as a dash and goes back to a dash through ClearCompany when no company is found,
 * the license is refused or the call fails, so none of those outcomes leaves figures from an
 * earlier lookup.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Alpha;

namespace NorlaVia.Desktop.ViewModels;

public sealed class AlphaCompanyViewModel : ObservableObject
{
    private readonly IAlphaLicenseGate _licenseGate;
    private readonly IAlphaCompanyDashboardService _companyService;
    private bool _isBusy;
    private bool _isUnlocked;
    private bool _hasCompany;
    private string _headline = "GPW Alpha — Company";
    private string _status = string.Empty;
    /// <summary>
    /// Default ticker prefilled for the first lookup. It is the only property with a public setter,
    /// so the view can write to it.
    /// </summary>
    private string _ticker = "PKN";
    private string _nameLabel = "—";
    private string _sectorLabel = "—";
    private string _lastCloseLabel = "—";
    private string _momentumLabel = "—";
    private string _fundamentalLabel = "—";
    private string _riskLabel = "—";
    private string _alphaLabel = "—";
    private string _opportunityStatus = "—";
    private string _momentumExplain = "—";
    private string _fundamentalExplain = "—";
    private string _riskExplain = "—";
    private string _alphaExplain = "—";
    private string _probabilitySummary = "—";
    private string _dataQuality = "—";

    public AlphaCompanyViewModel(
        IAlphaLicenseGate licenseGate,
        IAlphaCompanyDashboardService companyService)
    {
        _licenseGate = licenseGate;
        _companyService = companyService;
        // CanExecute looks only at IsBusy and _isUnlocked. An empty ticker is caught inside
        // LoadCompanyAsync instead, because changing Ticker does not make the command re-query.
        LoadCompanyCommand = new AsyncRelayCommand(LoadCompanyAsync, () => !IsBusy && _isUnlocked);
    }

    public IAsyncRelayCommand LoadCompanyCommand { get; }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
                LoadCompanyCommand.NotifyCanExecuteChanged();
        }
    }

    public bool HasCompany
    {
        get => _hasCompany;
        private set => SetProperty(ref _hasCompany, value);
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

    public string Ticker
    {
        get => _ticker;
        set => SetProperty(ref _ticker, value);
    }

    public string NameLabel
    {
        get => _nameLabel;
        private set => SetProperty(ref _nameLabel, value);
    }

    public string SectorLabel
    {
        get => _sectorLabel;
        private set => SetProperty(ref _sectorLabel, value);
    }

    public string LastCloseLabel
    {
        get => _lastCloseLabel;
        private set => SetProperty(ref _lastCloseLabel, value);
    }

    public string MomentumLabel
    {
        get => _momentumLabel;
        private set => SetProperty(ref _momentumLabel, value);
    }

    public string FundamentalLabel
    {
        get => _fundamentalLabel;
        private set => SetProperty(ref _fundamentalLabel, value);
    }

    public string RiskLabel
    {
        get => _riskLabel;
        private set => SetProperty(ref _riskLabel, value);
    }

    public string AlphaLabel
    {
        get => _alphaLabel;
        private set => SetProperty(ref _alphaLabel, value);
    }

    public string OpportunityStatus
    {
        get => _opportunityStatus;
        private set => SetProperty(ref _opportunityStatus, value);
    }

    public string MomentumExplain
    {
        get => _momentumExplain;
        private set => SetProperty(ref _momentumExplain, value);
    }

    public string FundamentalExplain
    {
        get => _fundamentalExplain;
        private set => SetProperty(ref _fundamentalExplain, value);
    }

    public string RiskExplain
    {
        get => _riskExplain;
        private set => SetProperty(ref _riskExplain, value);
    }

    public string AlphaExplain
    {
        get => _alphaExplain;
        private set => SetProperty(ref _alphaExplain, value);
    }

    public string ProbabilitySummary
    {
        get => _probabilitySummary;
        private set => SetProperty(ref _probabilitySummary, value);
    }

    public string DataQuality
    {
        get => _dataQuality;
        private set => SetProperty(ref _dataQuality, value);
    }

    public async Task<bool> LoadAsync()
    {
        var unlocked = await _licenseGate.IsUnlockedAsync();
        if (!unlocked)
        {
            _isUnlocked = false;
            // _isUnlocked raises no notification of its own, so the command is told to re-evaluate
            // CanExecute here and in the unlocked branch.
            LoadCompanyCommand.NotifyCanExecuteChanged();
            ClearCompany();
            Headline = "Dostęp zablokowany";
            Status = "Brak licencji gpw_alpha.";
            return false;
        }

        _isUnlocked = true;
        LoadCompanyCommand.NotifyCanExecuteChanged();
        // An unlocked load leaves any card loaded earlier in place and only resets the headline
        // and prompt.
        Headline = "GPW Alpha — karta spółki";
        Status = "Podaj ticker i wczytaj kartę spółki.";
        return true;
    }

    private async Task LoadCompanyAsync()
    {
        // Guards against a second call while one is running or while locked, and returns without
        // changing Status.
        if (IsBusy || !_isUnlocked)
            return;

        if (string.IsNullOrWhiteSpace(Ticker))
        {
            Status = "Ticker jest wymagany.";
            return;
        }

        IsBusy = true;
        try
        {
            // The ticker is trimmed before the lookup, so spaces typed around it do not cause a
            // miss.
            var company = await _companyService.GetByTickerAsync(Ticker.Trim());
            if (company is null)
            {
                ClearCompany();
                Status = $"Brak spółki dla tickera „{Ticker.Trim()}”.";
                return;
            }

            HasCompany = true;
            NameLabel = company.Name;
            // Sector and OpportunityStatus use the same blank-to-dash rule inline; Name is copied
            // as it is.
            SectorLabel = string.IsNullOrWhiteSpace(company.Sector) ? "—" : company.Sector;
            // Each nullable score goes through FormatScore and each optional text through
            // NullDash, so a missing value shows as a dash rather than as a blank.
            LastCloseLabel = FormatScore(company.LastClose, "N2");
            MomentumLabel = FormatScore(company.MomentumScore, "0.0");
            FundamentalLabel = FormatScore(company.FundamentalScore, "0.0");
            RiskLabel = FormatScore(company.RiskScore, "0.0");
            AlphaLabel = FormatScore(company.AlphaScore, "0.0");
            OpportunityStatus = string.IsNullOrWhiteSpace(company.OpportunityStatus)
                ? "—"
                : company.OpportunityStatus;
            MomentumExplain = NullDash(company.MomentumExplain);
            FundamentalExplain = NullDash(company.FundamentalExplain);
            RiskExplain = NullDash(company.RiskExplain);
            AlphaExplain = NullDash(company.AlphaExplain);
            ProbabilitySummary = NullDash(company.ProbabilitySummary);
            DataQuality = NullDash(company.DataQuality);
            // A non-blank message from the service replaces the default OK line, which shows the
            // ticker and CompanyId from the result.
            Status = string.IsNullOrWhiteSpace(company.Message)
                ? $"OK — {company.Ticker} (id={company.CompanyId})."
                : company.Message;
        }
        catch (AlphaLicenseRequiredException)
        {
            // A license refusal at lookup time empties the card and leaves only the message.
            ClearCompany();
            Status = "Karta spółki wymaga licencji gpw_alpha.";
        }
        catch (Exception ex)
        {
            ClearCompany();
            Status = $"Nie udało się wczytać: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Resets HasCompany and all fourteen display labels to their initial dash, but leaves Ticker,
    /// Headline and Status alone.
    /// </summary>
    private void ClearCompany()
    {
        HasCompany = false;
        NameLabel = "—";
        SectorLabel = "—";
        LastCloseLabel = "—";
        MomentumLabel = "—";
        FundamentalLabel = "—";
        RiskLabel = "—";
        AlphaLabel = "—";
        OpportunityStatus = "—";
        MomentumExplain = "—";
        FundamentalExplain = "—";
        RiskExplain = "—";
        AlphaExplain = "—";
        ProbabilitySummary = "—";
        DataQuality = "—";
    }

    /// <summary>
    /// Formats in invariant culture, so decimals always use a dot: 12.34 with "0.0" gives 12.3,
    /// 1234.5 with N2 gives 1,234.50, and null gives a dash.
    /// </summary>
    private static string FormatScore(double? value, string format) =>
        value is { } v ? v.ToString(format, CultureInfo.InvariantCulture) : "—";

    /// <summary>
    /// Blank or whitespace-only text shows as a dash; any other text is passed through untrimmed.
    /// </summary>
    private static string NullDash(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "—" : value;
}
