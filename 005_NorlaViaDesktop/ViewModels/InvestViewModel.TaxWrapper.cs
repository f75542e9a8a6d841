/*
 * Tax-wrapper features of the investment view model. Service records become display rows for
 * portfolios, contribution limits, PIT relief and Belka entries, and two commands run the Belka
 * cash migration and the IKE/IKZE withdrawal simulation. Both commands set IsBusy while they work,
 * clear it in a finally block, and put any exception message into WrapperStatus. Most of the
 * can-execute predicates at the end check IsBusy, so setting it greys out those commands until the
 * running operation finishes.
 */
using System.Globalization;
using NorlaVia.Application.Invest;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Desktop.Ui;

namespace NorlaVia.Desktop.ViewModels;

public sealed partial class InvestViewModel : ObservableObject
{
    public sealed record PortfolioRowVm(
        int Id, string Name, string AccountType, string TypeLabel, string TypeBadge,
        string TypeDescription, string IconGlyph, string BaseCurrency, string NavText,
        string PositionsText, string CashText, string PlText, string PlTone,
        bool CanRefresh, bool IsManualValuation, bool IsBond)
    {
        /// <summary>
        /// A blank base currency falls back to "PLN", otherwise it is upper-cased. Money amounts go
        /// through Money, and the tone comes from the sign of TotalPl.
        /// </summary>
        public PortfolioRowVm(InvestPortfolioListItem p) : this(
            p.Id, p.Name, p.AccountType, p.TypeLabel,
            InvestViewModel.PortfolioTypeBadge(p.AccountType),
            InvestViewModel.PortfolioTypeDescription(p.AccountType),
            InvestViewModel.PortfolioIconGlyph(p.AccountType),
            string.IsNullOrWhiteSpace(p.BaseCurrency) ? "PLN" : p.BaseCurrency.ToUpperInvariant(),
            Money(p.Nav), Money(p.PositionsValue), Money(p.Cash),
            MoneySigned(p.TotalPl), UiTone.FromSigned(p.TotalPl),
            p.CanRefreshPrices, p.IsManualValuation, p.IsBond)
        {
        }

        /// <summary>
        /// Active status reuses CanRefresh, so a portfolio shows as active exactly when its prices
        /// can be refreshed.
        /// </summary>
        public bool IsActiveStatus => CanRefresh;
        public string StatusAccessibilityName => IsActiveStatus ? "Portfel aktywny" : "Portfel nieaktywny";
        public string PlAccessibilityName => $"Zysk lub strata {PlText}";
    }

    /// <summary>
    /// Nothing happens without a selected portfolio or unless the user answers Yes. After
    /// migrating, the view reloads, so a failure in LoadAsync is also reported through
    /// WrapperStatus.
    /// </summary>
    private async Task MigrateBelkaAsync()
    {
        if (SelectedPortfolio is null) return;
        var ok = System.Windows.MessageBox.Show(
            "Przenieść wpisy gotówkowe z notatką TAX:BELKA do zakładki Podatki i usunąć je z gotówki?",
            "Migracja Belki", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
        if (ok != System.Windows.MessageBoxResult.Yes) return;
        try
        {
            IsBusy = true;
            await _taxWrapperService.MigrateBelkaFromCashAsync(SelectedPortfolio.Id);
            await LoadAsync();
            Status = "Zmigrowano TAX:BELKA z gotówki.";
        }
        catch (Exception ex)
        {
            WrapperStatus = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
    /// <summary>
    /// Rows are cleared before any input is read, so an invalid field leaves the table empty. The
    /// second argument to each Require call names the field. Any parse or simulation exception is
    /// caught below.
    /// </summary>
    private async Task RunWithdrawalSimAsync()
    {
        if (SelectedPortfolio is null) return;
        try
        {
            IsBusy = true;
            WithdrawalRows.Clear();
            var years = (int)RequireLong(WYears, "years");
            var usePct = RequireDec(WUsePct, "use_pct");
            var limitBase = RequireDec(WLimitBase, "limit_base");
            var limitIndex = RequireDec(WLimitIndex, "limit_index");
            var retPct = RequireDec(WReturn, "return");
            var belka = RequireDec(WBelka, "belka");

            // PIT and exit-tax fields are read only on the IKZE path, so invalid values in them do
            // not block an IKE simulation.
            if (IsIkeStyleWithdrawal)
            {
                var sim = _taxWrapperService.SimulateIke(new IkeSimulationInput(
                    years, usePct, limitBase, limitIndex, retPct, belka));

                // Only the last eight rows are shown; a 20-row result displays rows 13 through 20.
                foreach (var row in sim.Rows.TakeLast(8))
                {
                    WithdrawalRows.Add(new WithdrawalYearRowVm(
                        row.Year,
                        Money(row.Contrib),
                        Money(row.IkeBalance),
                        Money(row.TaxableBalance)));
                }

                WithdrawalSummary = $"IKE netto {Money(sim.IkeNet)} vs opodatkowany {Money(sim.TaxableNet)} " +
                                    $"(różnica {Money(sim.Diff)}; {(sim.WorthIt ? "IKE korzystniejsze" : "rachunek zwykły korzystniejszy")})";
                // The return skips the IKZE path; the finally block still clears IsBusy.
                return;
            }

            var pit = RequireDec(WPit, "pit");
            var exitTax = RequireDec(WExitTax, "exit_tax");
            var ikze = _taxWrapperService.SimulateIkze(new IkzeSimulationInput(
                years, usePct, limitBase, limitIndex, retPct, pit, exitTax, belka));

            foreach (var row in ikze.Rows.TakeLast(8))
            {
                WithdrawalRows.Add(new WithdrawalYearRowVm(
                    row.Year,
                    Money(row.Contrib),
                    Money(row.IkzeBalance),
                    Money(row.TaxableBalance)));
            }

            WithdrawalSummary = $"IKZE netto {Money(ikze.IkzeNet)} (podatek wyjścia {Money(ikze.IkzeTax)}) vs " +
                                $"opodatkowany {Money(ikze.TaxableNet)} (różnica {Money(ikze.Diff)}; {(ikze.WorthIt ? "IKZE korzystniejsze" : "rachunek zwykły korzystniejszy")})";
        }
        catch (Exception ex)
        {
            WrapperStatus = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
    /// <summary>
    /// Pl formats displayed percentages. Inv writes text the user edits, with a period decimal
    /// separator whatever the system locale.
    /// </summary>
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public sealed class LimitRowVm
    {
        public LimitRowVm(ContributionLimitYearRow row)
        {
            TaxYear = row.TaxYear;
            ContributionsText = InvestViewModel.Money(row.Contributions);
            LimitText = row.Limit is { } l ? InvestViewModel.Money(l) : "—";
            PercentText = row.PercentUsed is { } p ? p.ToString("N1", InvestViewModel.Pl) + "%" : "—";
            // The ratio is capped at 1: 45% gives 0.45, 120% gives 1.0, and a missing percentage
            // gives 0.
            ProgressRatio = row.PercentUsed is { } pct ? (double)Math.Min(pct / 100m, 1m) : 0d;
            // Thresholds: above 100 is danger, 80 to 100 inclusive is warning, below 80 is
            // success, and null is neutral. Exactly 100% is therefore warning, not danger.
            Tone = row.PercentUsed is null ? "neutral" : row.PercentUsed > 100m ? "danger" : row.PercentUsed >= 80m ? "warning" : "success";
            decimal? remaining = row.Limit is { } limit ? limit - row.Contributions : null;
            // The absolute value is shown, so an overage of 500 reads "500"; StatusHint carries
            // the fact that the limit was exceeded.
            RemainingText = remaining is null
                ? "—"
                : remaining.Value < 0m
                    ? InvestViewModel.Money(Math.Abs(remaining.Value))
                    : InvestViewModel.Money(remaining.Value);
            // The limit counts as exceeded either by percentage above 100 or by negative
            // remaining. A null PercentUsed makes the lifted comparison false, so the remaining
            // check still applies.
            StatusHint = (row.PercentUsed > 100m)
                ? "Przekroczono limit"
                : (remaining is not null && remaining.Value < 0m)
                    ? "Przekroczono limit"
                    : string.Empty;
            // The flag is derived from the hint text, so changing the over-limit wording to empty
            // would also clear IsOverLimit.
            IsOverLimit = !string.IsNullOrEmpty(StatusHint);
        }

        public int TaxYear { get; }
        public string ContributionsText { get; }
        public string LimitText { get; }
        public string PercentText { get; }
        public double ProgressRatio { get; }
        public string Tone { get; }
        public string RemainingText { get; }
        public string StatusHint { get; }
        public bool IsOverLimit { get; }
    }

    /// <summary>
    /// Read-only PIT figures plus an editable rate text that raises change notifications for
    /// binding.
    /// </summary>
    public sealed class PitRowVm : ObservableObject
    {
        private string _selectedRateText;

        public PitRowVm(PitSettlementYearRow row)
        {
            TaxYear = row.TaxYear;
            ContributionsText = InvestViewModel.Money(row.Contributions);
            LimitText = row.IkzeLimit is null ? "—" : InvestViewModel.Money(row.IkzeLimit.Value);
            PercentText = row.PercentUsed is null ? "—" : row.PercentUsed.Value.ToString("N1", InvestViewModel.Pl) + "%";
            ReliefText = InvestViewModel.Money(row.Relief);
            // The rate is stored as a fraction and shown as a whole percent: 0.12 becomes "12". A
            // missing rate gives an empty string.
            _selectedRateText = row.PitRate is null ? "" : (row.PitRate.Value * 100m).ToString("0", InvestViewModel.Inv);
        }

        public int TaxYear { get; }
        public string ContributionsText { get; }
        public string LimitText { get; }
        public string PercentText { get; }
        public string ReliefText { get; }

        public string SelectedRateText
        {
            get => _selectedRateText;
            set => SetProperty(ref _selectedRateText, value);
        }
    }

    public sealed class BelkaRowVm : ObservableObject
    {
        private string _amountText;

        public BelkaRowVm(BelkaYearRow row)
        {
            TaxYear = row.TaxYear;
            // "0.##" keeps at most two decimals and drops trailing zeros, without grouping:
            // 1234.50 becomes "1234.5", 10.00 becomes "10".
            _amountText = row.Amount.ToString("0.##", InvestViewModel.Inv);
            Note = row.Note;
        }

        public int TaxYear { get; }
        public string Note { get; }

        public string AmountText
        {
            get => _amountText;
            set => SetProperty(ref _amountText, value);
        }
    }

    public sealed partial record WithdrawalYearRowVm(int Year, string ContribText, string WrapperText, string TaxableText);

    private bool CanEdit => !IsBusy;
    private bool CanSaveSelected => !IsBusy && CanCreateOnCurrentTab;
    /// <summary>
    /// Deleting is never allowed on tab 5. On tab 7 it needs a selected bond event that is not
    /// imported; a null event fails the pattern.
    /// </summary>
    private bool CanDeleteSelected => !IsBusy && HasSelection && SelectedTabIndex != 5
        && (SelectedTabIndex != 7 || SelectedBondEvent is { IsImported: false });
    private bool CanDeleteReadOnly => !IsBusy && CanDelete;
    private bool CanCancel => !IsBusy && IsEditorOpen;
    private bool CanSaveEditor => IsEditorOpen && !IsBusy;
    /// <summary>
    /// The command parameter is ignored; creation is only offered outside portfolio detail mode.
    /// </summary>
    private bool CanOpenCreate(object? p) => !IsBusy && !IsPortfolioDetailMode;
    private bool CanOpenEdit() => !IsBusy && IsPortfolioDetailMode;
    private bool CanUndoPortfolio() => !IsBusy && SelectedPortfolio is not null;
    private bool CanSavePortfolioColumns() => !IsBusy && SelectedPortfolio is not null;
    private bool CanRefreshBonds() => !IsBusy;
    private bool CanGenerateBondCouponsSelected() => !IsBusy && SelectedPortfolio?.IsBond == true;
    private bool CanClearPortfolioFilters() => HasPortfolioFilters;
    private bool CanClearInstrumentFilters() => HasInstrumentFilters;

    private void InstrumentPreviousPage()
    {
        // No bounds check here; the page limits come from CanExecuteInstrumentPreviousPage and
        // CanExecuteInstrumentNextPage.
        InstrumentPageIndex--;
    }

    private bool CanExecuteInstrumentPreviousPage() => CanGoInstrumentPreviousPage;

    private void InstrumentNextPage()
    {
        InstrumentPageIndex++;
    }

    private bool CanExecuteInstrumentNextPage() => CanGoInstrumentNextPage;
    private bool CanRefreshPrices() => !IsBusy;
    private bool CanRecalculate() => !IsBusy;
    /// <summary>
    /// At least one bond position must be both a bond and selected.
    /// </summary>
    private bool CanGenerateBondCouponsForSelectedPositions() => !IsBusy && IsBondPortfolioSelected
        && Positions.Any(p => p.IsBond && p.IsSelected);
    /// <summary>
    /// Resetting and generating payments need at least one bond position in a bond portfolio,
    /// selected or not.
    /// </summary>
    private bool CanResetBondCashRows() => !IsBusy && IsBondPortfolioSelected
        && Positions.Any(p => p.IsBond);
    private bool CanGenerateBondPayments() => !IsBusy && IsBondPortfolioSelected
        && Positions.Any(p => p.IsBond);
    private bool CanOpenBelkaEditor(BelkaRowVm? p) => !IsBusy;
    private bool CanOpenPitEditor(PitRowVm? p) => !IsBusy;
    /// <summary>
    /// Saving is available only while the matching overlay is open.
    /// </summary>
    private bool CanSaveBelka() => !IsBusy && HasBelkaOverlay;
    private bool CanSavePit() => !IsBusy && HasWithdrawalOverlay;
}
