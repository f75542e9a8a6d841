/*
 * Bond-portfolio maintenance and refresh actions for the investments tab: importing a BOŚ XLSX
 * file, resetting bond data, deleting bond instruments, bulk-toggling bond position selection, and
 * refreshing prices and bond interest. The async actions share one pattern. They resolve a target
 * portfolio and ask for any needed confirmation, then return early while IsBusy is set. Otherwise
 * they set IsBusy, call _investService, reload with LoadCoreAsync, restore the portfolio selection
 * by Id, and write the outcome or the exception message to Status. IsBusy is cleared in a finally
 * block. The many fields hold editor, filter, KPI and timeline state behind the tab's bound
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using NorlaVia.Application.Finance;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Invest;
using Microsoft.Win32;
using NorlaVia.Desktop.Ui;

namespace NorlaVia.Desktop.ViewModels;

/// <summary>Zakładka Inwestycje (master–detail portfolio → szczegóły).</summary>
public sealed partial class InvestViewModel : ObservableObject
{

    private int _selectedTabIndex;
    /// <summary>
    /// Placeholder texts like this one are shown until real data is loaded, and the KPI fields
    /// below start as a dash for the same reason.
    /// </summary>
    private string _status = "Zakładka Inwestycje — brak załadowanych danych.";
    private string _summaryText = "Brak portfeli inwestycyjnych. Na początek dodaj pierwszy profil, aby śledzić pozycje i transakcje.";
    private string _cashKpi = "—";
    private string _plKpi = "—";
    private string _instrumentsNetKpi = "—";
    private string _bondNominalKpi = "—";
    private string _bondCurrentKpi = "—";
    private string _plTone = "muted";
    private string _portfoliosCountKpi = "0";
    private string _accountSummaryText = "";
    private string _accountCashTone = "muted";
    private string _accountCashHint = "lista portfeli";
    private string _accountPlHint = "suma P/L";
    private string _accountPortfoliosHint = "portfele";
    private string _cashHint = "suma wpływów i wypływów portfela";
    private string _plHint = "zrealizowany i niezrealizowany";
    private string _instrumentsNetHint = "kapitał = wartość_akt. − dywidendy";
    private string _bondCurrentHint = "suma wartości bieżącej i stanu nominalnego / CPI*qty(t)";
    private string _portfoliosHint = "profile";
    private string _cashTone = "muted";
    private string _portfolioSearchText = "";
    private string _detailSubtitle = "Wybierz portfel z listy, aby zobaczyć transakcje i pozycje.";
    private string _positionsSummary = "";
    private string _accountCashKpi = "—";
    private string _accountPlKpi = "—";
    private string _accountPlTone = "muted";
    private string _accountPortfoliosCountKpi = "0";
    private string _accountNavKpi = "—";
    private string _navKpi = "—";
    /// <summary>
    /// The portfolio list starts filtered to active portfolios, and the instrument list starts on
    /// active instruments.
    /// </summary>
    private InvestPortfolioStatusFilter _portfolioStatusFilter = InvestPortfolioStatusFilter.Active;
    private string _instrumentSearchText = "";
    /// <summary>
    /// Market and currency filters start on the shared "all" selection rather than an empty string.
    /// </summary>
    private string _instrumentMarketFilter = InvestInstrumentListOptions.AllSelection;
    private string _instrumentCurrencyFilter = InvestInstrumentListOptions.AllSelection;
    private InvestInstrumentActivityFilter _instrumentActivityFilter = InvestInstrumentActivityFilter.Active;
    private int _instrumentPageIndex;
    private int _instrumentFilteredCount;
    private int _instrumentFilterVersion;
    /// <summary>
    /// Kept readonly and filled in place, so this list instance stays the same for the object's
    /// lifetime.
    /// </summary>
    private readonly List<InstrumentRowVm> _filteredInstruments = [];
    private bool _isPortfolioDetailMode;
    private bool _forcePortfolioEditor;
    private bool _isBusy;
    private bool _isEditorOpen;
    private string _editorError = "";
    private int? _editingIntId;
    private long? _editingLongId;
    private PortfolioRowVm? _selectedPortfolio;
    private InstrumentRowVm? _selectedInstrument;
    private TxnRowVm? _selectedTxn;
    private DivRowVm? _selectedDiv;
    private CashRowVm? _selectedCash;
    private ValRowVm? _selectedVal;
    private PositionRowVm? _selectedPosition;
    private BondEventRowVm? _selectedBondEvent;
    private BondImportBatchRowVm? _selectedBondBatch;
    private BondKpiRowVm? _selectedBondKpi;
    private int _wrapperTabIndex;
    private string _wrapperStatus = "";
    /// <summary>
    /// Default inputs for the wrapper calculator are kept as text, exactly as shown in the input
    /// fields.
    /// </summary>
    private string _wYears = "30";
    private string _wUsePct = "50";
    private string _wLimitBase = "50000";
    private string _wLimitIndex = "40000";
    private string _wReturn = "8";
    private string _wBelka = "0";
    private string _wPit = "0";
    private string _wExitTax = "0";
    private string _withdrawalSummary = "Podgląd obliczeń po uzupełnieniu pól.";
    /// <summary>
    /// The timeline starts with the "all" range, meaning from the beginning, and a null scope key
    /// labelled as the whole portfolio.
    /// </summary>
    private RangeOptionVm _selectedTimeseriesRange = new("all", "Od początku");
    private TimeseriesScopeOptionVm _selectedTimeseriesScope = new(null, "Cały portfel");
    private string _timeseriesSummary = "Wybierz zakres i portfel, aby wyświetlić timeline.";
    /// <summary>
    /// The series start as empty arrays rather than null, so anything reading them before the first
    /// load gets zero points.
    /// </summary>
    private IList<double> _navSeries = Array.Empty<double>();
    private IList<double> _plSeries = Array.Empty<double>();
    private IList<string> _timeseriesLabels = Array.Empty<string>();
    private string _pName = "";
    private string _pType = "OBLIGACJE";
    private string _pCurrency = "PLN";
    private string _pBroker = "";
    private string _pNote = "";
    private string _pInitialAmount = "0";
    private string _pInitialDate = "";
    private string _iSymbol = "";
    private string _iName = "";
    private string _iMarket = "GPW";
    private string _iCurrency = "PLN";
    private string _iStooq = "";
    private bool _iActive = true;
    private PortfolioPickVm? _tPortfolio;
    private InstrumentPickVm? _tInstrument;
    private string _tSide = "BUY";
    private string _tDate = "";
    private string _tQty = "1";
    private string _tPrice = "0";
    private string _tFee = "0";
    private string _tCurrency = "PLN";
    private string _tNote = "";
    private bool _isTxnNoteExpanded;
    private string? _tPortfolioFieldError;
    private string? _tInstrumentFieldError;
    private string? _tDateFieldError;
    private string? _tQtyFieldError;
    private string? _tPriceFieldError;
    private string? _tFeeFieldError;
    private string? _tCurrencyFieldError;
    private string _tInstrumentValueText = "Wartość instrumentu: brak";
    private string _tFeeSummaryText = "";
    private string _tSettlementLabel = "Do zapłaty";
    private string _tSettlementAmountText = "—";
    private bool _hasTransactionSummary;
    private bool _suppressTxnInstrumentRefresh;
    private int _txnInstrumentOptionsVersion;
    private PortfolioPickVm? _dPortfolio;
    private InstrumentPickVm? _dInstrument;
    private string _dPayDate = "";
    private string _dGross = "0";
    private string _dTax = "0";
    private string _dNet = "0";
    private string _dCurrency = "PLN";
    private string _dNote = "";
    private PortfolioPickVm? _cPortfolio;
    private string _cType = "DEPOSIT";
    private string _cDate = "";
    private string _cAmount = "1000";
    private string _cCurrency = "PLN";
    private string _cNote = "";
    private bool _isCashNoteExpanded;
    private string? _cPortfolioFieldError;
    private string? _cTypeFieldError;
    private string? _cDateFieldError;
    private string? _cAmountFieldError;
    private string? _cCurrencyFieldError;
    private string _cashImpactText = "Wypływ: brak";
    private string _cashImpactTone = "muted";
    private string _cashImpactIconGlyph = "TrendingFlat";
    private bool _hasCashImpact;

    private PortfolioPickVm? _vPortfolio;
    /// <summary>
    /// Defaults to the current month as yyyy-MM, taken once when the view model is constructed.
    /// </summary>
    private string _vYearMonth = DateTime.Today.ToString("yyyy-MM");
    private string _vAmount = "0";
    private string _vNote = "";

    private PortfolioPickVm? _bPortfolio;
    private BondInstrumentPickVm? _bInstrument;
    /// <summary>
    /// Bond events default to a realized interest entry.
    /// </summary>
    private string _bType = BondEventTypes.Interest;
    private string _bStatus = BondEventStatuses.Realized;
    private string _bDate = "";
    private string _bQty = "1";
    private string _bAmount = "0";
    private string _bCurrency = "PLN";
    private string _bNote = "";
    private bool _isBondNoteExpanded;
    private string? _bPortfolioFieldError;
    private string? _bInstrumentFieldError;
    private string? _bTypeFieldError;
    private string? _bStatusFieldError;
    private string? _bDateFieldError;
    private string? _bQtyFieldError;
    private string? _bAmountFieldError;
    private string? _bCurrencyFieldError;
    private string _bondEffectText = "";
    private string _bondEffectTone = "muted";
    private bool _hasBondEffect;
    private bool _showBondQuantity = true;

    private string _transactionSearchText = "";
    private InvestTxnSideFilter _transactionSideFilter = InvestTxnSideFilter.All;
    private string _transactionPeriodKey = InvestPeriodOptions.AllKey;

    private string _dividendSearchText = "";
    private string _dividendYearKey = InvestPeriodOptions.AllKey;

    private InvestCashTypeFilter _cashTypeFilter = InvestCashTypeFilter.All;
    private string _cashPeriodKey = InvestPeriodOptions.AllKey;

    private InvestPerformanceStatusFilter _performanceStatusFilter = InvestPerformanceStatusFilter.Open;

    private string _timeseriesPortfolioValueText = "—";
    private string _timeseriesValueChangeText = "—";
    private string _timeseriesPlText = "—";
    private string _timeseriesValueChangeTone = "muted";
    private string _timeseriesPlTone = "muted";
    private bool _hasTimeseriesData;
    private string _timeseriesEmptyMessage = "Wybierz okres i portfel, aby załadować historię timeline.";
    private string _focusField = "";

    /// <summary>
    /// Index of the loss-alerts sub-tab, public so other code can switch to it by number.
    /// </summary>
    public const int LossAlertsTabIndex = 2;

    private readonly NorlaVia.Desktop.Ui.EditorWindowSession _alertSettingsSession = new();
    private bool _alertSettingsEnabled;
    private string _alertDefaultDropPctText;
    private string _alertSettingsError;
    private string _positionLossAlertBanner;
    private IReadOnlyList<PositionLossAlertItem> _activePositionLossAlerts;

    private async Task ImportBosAsync()
    {
        // The portfolio is resolved before the file dialog opens, so the user is never asked for a
        // file when there is no bond portfolio to import into.
        var portfolio = ResolveBondPortfolio();
        if (portfolio is null)
        {
            Status = "Wybierz portfel obligacji przed importem BOŚ.";
            return;
        }

        var dialog = new OpenFileDialog
        {
            Filter = "Plik BOŚ (*.xlsx)|*.xlsx",
            CheckFileExists = true,
            Multiselect = false,
            Title = "Import operacji — wybierz plik XLSX"
        };
        var chosen = dialog.ShowDialog();
        // Brings the main window back to the foreground after the modal dialog closes.
        WindowOwner.Activate(WindowOwner.ResolveMain());
        // ShowDialog returns bool?, and both null and false are treated as a cancel.
        if (chosen != true)
        {
            return;
        }

        // The busy check runs only after a file was picked, so a file chosen while another
        // operation is running is silently dropped.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // Both the full path and the bare file name are passed; the bare name is derived here
            // with Path.GetFileName.
            var result = await _investService.ImportBondBosAsync(
                portfolio.Id,
                dialog.FileName,
                System.IO.Path.GetFileName(dialog.FileName));
            // The reload replaces the portfolio rows, so the old row reference is stale. The
            // selection is matched again by Id and becomes null if the portfolio no longer exists.
            await LoadCoreAsync();

            SelectedPortfolio = Portfolios.FirstOrDefault(x => x.Id == portfolio.Id);
            Status =
                $"Import operacji: wstawiono {result.Inserted}, pominięto {result.Skipped}, anulowano {result.Cancelled} (łącznie {result.Total}).";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ResetBondAsync()
    {
        var portfolio = ResolveBondPortfolio();
        if (portfolio is null)
        {
            Status = "Wybierz portfel obligacji przed resetem.";
            return;
        }

        // Blocking Yes/No prompt; any answer other than Yes, including closing the box, aborts the
        // reset.
        var confirm = MessageBox.Show(
            $"Zresetować dane obligacji w portfelu „{portfolio.Name}”? Usunie zdarzenia i batche importu.",
            "Reset obligacji",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        // As in the import, the confirmation is asked before the busy check, so a confirmed reset
        // can still be ignored without a message.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _investService.ResetBondPortfolioAsync(portfolio.Id);
            await LoadCoreAsync();
            SelectedPortfolio = Portfolios.FirstOrDefault(x => x.Id == portfolio.Id);
            Status =
                $"Reset obligacji: usunięto {result.EventsDeleted} zdarzeń, {result.BatchesDeleted} batchy.";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task DeleteSelectedBondInstrumentsAsync()
    {
        var portfolio = ResolveBondPortfolio();
        if (portfolio is null)
        {
            Status = "Wybierz portfel obligacji.";
            return;
        }

        // Only bond rows that are ticked count. Distinct matters because several position rows can
        // carry the same InstrumentId, and each instrument should be sent once.
        var ids = Positions
            .Where(p => p.IsBond && p.IsSelected)
            .Select(p => p.InstrumentId)
            .Distinct()
            .ToList();
        if (ids.Count == 0)
        {
            Status = "Zaznacz instrumenty do usunięcia.";
            return;
        }

        // The headline carries the correctly inflected count, and the portfolio name is shown as
        // context.
        if (!ConfirmDialog.Show(
            "Potwierdzenie usunięcia",
            FormatDeleteSelectedHeadline(ids.Count),
            "Z portfela zostaną trwale usunięte zaznaczone instrumenty inwestycyjne.",
            "Usuń zaznaczone",
            "Anuluj",
            warningText: "Usunięte zostaną również wszystkie powiązane zdarzenia obligacji. Tej operacji nie można cofnąć.",
            contextText: portfolio.Name))
        {
            return;
        }

        await DeleteBondInstrumentsCoreAsync(portfolio, ids);
    }

    private async Task DeleteAllBondInstrumentsAsync()
    {
        var portfolio = ResolveBondPortfolio();
        if (portfolio is null)
        {
            Status = "Wybierz portfel obligacji.";
            return;
        }

        // Checks for any bond row at all, ticked or not, because this path removes every bond
        // instrument in the portfolio.
        if (!Positions.Any(p => p.IsBond))
        {
            Status = "Brak instrumentów do usunięcia.";
            return;
        }

        if (!ConfirmDialog.Show(
            "Potwierdzenie usunięcia",
            "Usunąć wszystkie instrumenty?",
            "Z portfela zostaną trwale usunięte wszystkie instrumenty inwestycyjne.",
            "Usuń wszystkie",
            "Anuluj",
            warningText: "Usunięte zostaną również wszystkie powiązane zdarzenia obligacji. Tej operacji nie można cofnąć.",
            contextText: portfolio.Name))
        {
            return;
        }

        // Passes null instead of an id list; that is the only difference from the delete-selected
        // path.
        await DeleteBondInstrumentsCoreAsync(portfolio, null);
    }

    /// <summary>
    /// Builds a Polish headline whose wording depends on the count. A count of 1 uses the singular.
    /// Counts ending in 2–4 use the nominative plural, except when the last two digits are 12–14.
    /// Everything else uses the genitive plural. Examples: 3 and 22 give "zaznaczone instrumenty";
    /// 12, 5 and 21 give "zaznaczonych instrumentów". The caller returns earlier on zero, so 0
    /// never reaches this method.
    /// </summary>
    private static string FormatDeleteSelectedHeadline(int count)
    {
        if (count == 1)
        {
            return "Usunąć 1 zaznaczony instrument?";
        }

        var mod10 = count % 10;
        var mod100 = count % 100;
        // Example: 112 gives mod10 = 2 but mod100 = 12, so it falls through to the genitive form.
        if (mod10 is >= 2 and <= 4 && mod100 is not (12 or 13 or 14))
        {
            return $"Usunąć {count} zaznaczone instrumenty?";
        }

        return $"Usunąć {count} zaznaczonych instrumentów?";
    }

    private async Task DeleteBondInstrumentsCoreAsync(
        PortfolioRowVm portfolio,
        IReadOnlyList<int>? instrumentIds)
    {
        // The busy guard sits here and not in the two callers, so their confirmation dialogs can
        // be shown and then ignored if another operation is running.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The result reports requested, deleted-from-catalogue and deleted-event counts
            // separately, and all three appear in Status.
            var result = await _investService.DeleteBondInstrumentsAsync(portfolio.Id, instrumentIds);
            await LoadCoreAsync();
            SelectedPortfolio = Portfolios.FirstOrDefault(x => x.Id == portfolio.Id);
            Status =
                $"Usunięto instrumenty: {result.InstrumentsDeleted} z katalogu, zdarzeń: {result.EventsDeleted} (wybrane: {result.InstrumentsRequested}).";
            // Called after the reload and reselection, so the selection count and the command
            // enablement reflect the freshly loaded position rows.
            NotifyBondPositionSelectionChanged();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Works as a select-all toggle. If every bond row is already ticked, all are unticked;
    /// otherwise all are ticked. Example: three bond rows with two ticked become three ticked, and
    /// pressing again clears all three. With no bond rows, nothing changes and no notification is
    /// raised.
    /// </summary>
    private void ToggleSelectAllBondPositions()
    {
        var candidates = Positions.Where(p => p.IsBond).ToList();
        if (candidates.Count == 0)
        {
            return;
        }

        var select = !candidates.All(p => p.IsSelected);
        foreach (var row in candidates)
        {
            row.IsSelected = select;
        }

        NotifyBondPositionSelectionChanged();
    }

    /// <summary>
    /// The count, visibility flags and command CanExecute values are derived from row IsSelected
    /// values. They need an explicit refresh after the selection changes in bulk, otherwise the
    /// counter and the delete buttons go stale.
    /// </summary>
    private void NotifyBondPositionSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedBondPositionCount));
        OnPropertyChanged(nameof(HasBondPositions));
        OnPropertyChanged(nameof(ShowBondPositionActions));
        DeleteSelectedBondInstrumentsCommand.NotifyCanExecuteChanged();
        DeleteAllBondInstrumentsCommand.NotifyCanExecuteChanged();
        ToggleSelectAllBondPositionsCommand.NotifyCanExecuteChanged();
    }

    private async Task RefreshPricesAsync()
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The selected Id is captured before the reload replaces the rows. When nothing is
            // selected, null is passed to the service and no reselection happens afterwards.
            var targetPortfolioId = SelectedPortfolio?.Id;
            // This interim status stays visible only while the service call is awaited.
            Status = "Pobieranie kursów…";
            var result = await _investService.RefreshPricesAsync(targetPortfolioId);
            // The summary is built before the reload but assigned after it. It appends at most the
            // first three service messages, joined with "; ".
            var refreshStatus =
                $"Wyceny: zaktualizowano {result.Updated}, błędy {result.Errors}."
                + (result.Messages.Count > 0 ? " " + string.Join("; ", result.Messages.Take(3)) : "");
            await LoadCoreAsync();
            if (targetPortfolioId is int focusPortfolioId)
            {
                SelectedPortfolio = Portfolios.FirstOrDefault(x => x.Id == focusPortfolioId);
            }

            // Written after the reload and reselection, so it replaces any Status those steps may
            // have set.
            Status = refreshStatus;
            // The loss-alert check runs on the freshly loaded data while IsBusy is still true.
            await ShowPositionLossDialogIfNeededAsync();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RefreshBondInterestAsync()
    {
        // Unlike the other bond actions, the busy check comes first, so a busy view model shows no
        // "choose portfolio" message.
        if (IsBusy)
        {
            return;
        }

        var portfolio = ResolveBondPortfolio();
        if (portfolio is null)
        {
            Status = "Wybierz portfel OBLIGACJE.";
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _investService.RefreshBondInterestAsync(portfolio.Id);
            // Reports updated, skipped and error counts, with up to three service messages
            // appended like the price refresh.
            var refreshStatus =
                $"Odsetki: zaktualizowano {result.Updated}, pominięto {result.Skipped}, błędy {result.Errors}."
                + (result.Messages.Count > 0 ? " " + string.Join("; ", result.Messages.Take(3)) : "");
            await LoadCoreAsync();
            // The bond portfolio is always reselected by Id after the reload, even if it was not
            // the selected one before.
            SelectedPortfolio = Portfolios.FirstOrDefault(x => x.Id == portfolio.Id);
            Status = refreshStatus;
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

}
