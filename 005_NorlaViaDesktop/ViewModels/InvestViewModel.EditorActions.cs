/*
 * Runs the add, edit, save and delete flow for the investment editor window, and holds the filter
 * state for the transaction, dividend and cash lists. OpenEditAsync copies the selected row of the
 * active tab into editor fields and opens the window. SaveAsync builds a draft from those fields
 * for the invest service, closes the editor and reloads. DeleteAsync confirms, deletes and
 * reloads. _editingIntId or _editingLongId being non-null marks an edit rather than a new record,
 * and _forcePortfolioEditor routes save, title and help to the portfolio editor whatever tab is
 * selected.
 */
using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using NorlaVia.Application.Invest;
using NorlaVia.Desktop.Ui;
using NorlaVia.Desktop.Views;

using Microsoft.Extensions.Logging;

using System.Text.Json;

using System.Windows;

namespace NorlaVia.Desktop.ViewModels;

public sealed partial class InvestViewModel : ObservableObject
{
    /// <summary>
    /// Loads the selected row of the current tab into the editor fields, then opens the editor
    /// window. For a missing selection or an unhandled tab it returns before opening anything.
    /// Portfolio and instrument tabs set _editingIntId, transactions, dividends and bond events set
    /// _editingLongId, and valuations set _editingIntId. ResolveEditorTitle and SaveAsync read
    /// these ids later.
    /// </summary>
    private async Task OpenEditAsync()
    {
        // Clears any message left from an earlier attempt so that only this call's outcome is
        // shown.
        EditorError = null;
        try
        {
            switch (SelectedTabIndex)
            {
                case 0:
                    if (SelectedPortfolio == null) return;
                    // The portfolio is fetched again from the service rather than read from the
                    // list row. A null result, such as a deleted record, ends the call without
                    // opening the editor.
                    var pd = await _investService.GetPortfolioAsync(SelectedPortfolio.Id);
                    if (pd == null) return;
                    _editingIntId = pd.Id;
                    PName = pd.Name;
                    PType = pd.AccountType;
                    PCurrency = pd.BaseCurrency;
                    PBroker = pd.BrokerName ?? string.Empty;
                    PNote = pd.Note ?? string.Empty;
                    // The initial amount is shown with the Pl culture and two decimals, while the
                    // other numeric editor fields use Inv. Example: 1234.5 shows as 1 234,50.
                    PInitialAmount = pd.InitialValueAmount?.ToString("N2", Pl) ?? string.Empty;
                    PInitialDateValue = ToDateTime(pd.InitialValueDate);
                    break;
                case 1:
                    if (SelectedInstrument == null) return;
                    var i = SelectedInstrument;
                    _editingIntId = i.Id;
                    ISymbol = i.Symbol;
                    IName = i.Name ?? string.Empty;
                    IMarket = i.Market;
                    ICurrency = i.Currency;
                    IStooq = i.StooqTicker ?? string.Empty;
                    IActive = i.Active;
                    break;
                case 3:
                    if (SelectedTxn == null) return;
                    var t = SelectedTxn;
                    _editingLongId = t.Id;
                    // The flag is raised while the transaction fields are assigned, and the
                    // finally block lowers it even if an assignment throws. Code outside this
                    // method reads the flag.
                    _suppressTxnInstrumentRefresh = true;
                    try
                    {
                        TPortfolio = PortfolioOptions.FirstOrDefault(x => x.Id == t.PortfolioId);
                        TSide = t.Side;
                        TDate = t.TradeDate.ToString("yyyy-MM-dd", Inv);
                        TQty = t.Qty.ToString(Inv);
                        TPrice = t.Price.ToString(Inv);
                        TFee = t.Fee.ToString(Inv);
                        TCurrency = t.Currency;
                        TNote = string.Empty;
                        IsTxnNoteExpanded = false;
                        ClearTxnFieldErrors();
                    }
                    finally
                    {
                        _suppressTxnInstrumentRefresh = false;
                    }

                    // Instrument options are rebuilt once, for this transaction's instrument id.
                    // TInstrument is matched only after that, so it is looked up in the refreshed
                    // list.
                    await RefreshTxnInstrumentOptionsAsync(t.InstrumentId);
                    TInstrument = TxnInstrumentOptions.FirstOrDefault(x => x.Id == t.InstrumentId);
                    NotifyTransactionSummary();
                    break;
                case 4:
                    if (SelectedDiv == null) return;
                    var d = SelectedDiv;
                    _editingLongId = d.Id;
                    DPortfolio = PortfolioOptions.FirstOrDefault(x => x.Id == d.PortfolioId);
                    DInstrument = InstrumentOptions.FirstOrDefault(x => x.Id == d.InstrumentId);
                    DPayDate = d.PayDate.ToString("yyyy-MM-dd", Inv);
                    DGross = d.Gross.ToString(Inv);
                    DTax = d.Tax.ToString(Inv);
                    DNet = d.Net.ToString(Inv);
                    DCurrency = d.Currency;
                    DNote = string.Empty;
                    break;
                case 5:
                    // The cash tab has no edit path: the message says cash movements can only be
                    // added or deleted. The editor is not opened.
                    EditorError = "Gotówka — tylko dodawanie / usuwanie (bez edycji).";
                    return;
                case 6:
                    if (SelectedVal == null) return;
                    var v = SelectedVal;
                    _editingIntId = v.Id;
                    VPortfolio = PortfolioOptions.FirstOrDefault(x => x.Id == v.PortfolioId);
                    VYearMonth = v.YearMonth;
                    VAmount = v.ValueAmount.ToString(Inv);
                    VNote = v.Note ?? string.Empty;
                    break;
                case 7:
                    if (SelectedBondEvent == null) return;
                    // Bond events that came from an import are refused. The message says they can
                    // only be changed by importing again.
                    if (SelectedBondEvent.IsImported)
                    {
                        EditorError = "Zdarzenia z importu można edytować tylko przez ponowny import.";
                        return;
                    }
                    var be = SelectedBondEvent;
                    _editingLongId = be.Id;
                    BPortfolio = PortfolioOptions.FirstOrDefault(x => x.Id == be.PortfolioId);
                    BInstrument = BondInstrumentOptions.FirstOrDefault(x => x.Id == be.InstrumentId);
                    BType = be.NormalizedType;
                    BStatus = be.Status;
                    BDate = be.EventDate.ToString("yyyy-MM-dd", Inv);
                    BQty = be.Qty?.ToString(Inv) ?? string.Empty;
                    BAmount = be.Amount.ToString(Inv);
                    BCurrency = be.Currency;
                    BNote = be.Note ?? string.Empty;
                    // The note section opens only when the loaded note has non-blank text.
                    IsBondNoteExpanded = !string.IsNullOrWhiteSpace(BNote);
                    ClearBondFieldErrors();
                    UpdateShowBondQuantity();
                    NotifyBondEffect();
                    break;
            }

            // Raises the tab and chrome notifications before the window opens, so the view binds
            // to the correct editor section and title.
            NotifyEditorModeProperties();
            ShowEditorWindow();
            // Focus goes to the portfolio name, or to a computed transaction or bond field. The
            // other tabs request no focus.
            if (SelectedTabIndex == 0)
                RequestFocus("PortfolioName");
            else if (SelectedTabIndex == 3)
                RequestFocus(ResolveTxnFocusTarget());
            else if (SelectedTabIndex == 7)
                RequestFocus(ResolveBondFocusTarget());
        }
        catch (Exception ex)
        {
            // Any failure while loading shows its message in the editor error. If the failure
            // happens before ShowEditorWindow, the window stays closed.
            EditorError = ex.Message;
        }
    }

    /// <summary>
    /// Validates the editor fields and saves them as a draft for the active tab, or for the
    /// portfolio tab when _forcePortfolioEditor is set. The editor closes and data reloads only
    /// when the save succeeds.
    /// </summary>
    private async Task SaveAsync()
    {
        // Stops a second save from starting while one is running. The finally block resets IsBusy
        // on every exit, including the early validation returns.
        if (IsBusy) return;
        IsBusy = true;
        EditorError = null;
        try
        {
            switch (_forcePortfolioEditor ? 0 : SelectedTabIndex)
            {
                case 0:
                    // A null _editingIntId saves a new portfolio, and a non-null one saves over
                    // the existing record. The optional amount and date go through ParseDec and
                    // ParseDate.
                    await _investService.SavePortfolioAsync(new InvestPortfolioDraft(
                        _editingIntId, PName, PType, PCurrency, PBroker, PNote,
                        ParseDec(PInitialAmount), ParseDate(PInitialDate)));
                    break;
                case 1:
                    await _investService.SaveInstrumentAsync(new InvestInstrumentDraft(
                        _editingIntId, ISymbol, IName, IMarket, ICurrency, IStooq, IActive));
                    break;
                case 3:
                    // Old field errors are cleared first. A failed validation then focuses the
                    // field it reports and returns, leaving the editor open with the entered
                    // values.
                    ClearTxnFieldErrors();
                    if (!TryValidateTransaction(out var txnFocus))
                    {
                        RequestFocus(txnFocus);
                        return;
                    }
                    // The null-forgiving TPortfolio and TInstrument rely on TryValidateTransaction
                    // having passed. The fee falls back to 0 when ParseDec yields null.
                    await _investService.SaveTransactionAsync(new InvestTransactionDraft(
                        _editingLongId, TPortfolio!.Id, TInstrument!.Id, TSide,
                        RequireDate(TDate, "trade_date"), null,
                        RequireLong(TQty, "qty"), RequireDec(TPrice, "price"),
                        ParseDec(TFee) ?? 0m, TCurrency, TNote));
                    break;
                case 4:
                    // Throws a validation exception instead of using per-field errors. The catch
                    // below shows its message in the editor.
                    if (DPortfolio == null || DInstrument == null)
                        throw new InvestValidationException("portfolio_id", "Wybierz portfel i instrument.");
                    var gross = RequireDec(DGross, "gross");
                    var tax = ParseDec(DTax) ?? 0m;
                    // When net is left empty it is derived as gross minus tax. Example: gross 100,
                    // tax 19 and no net gives 81. An empty tax counts as 0, so the net then equals
                    // the gross.
                    var net = ParseDec(DNet) ?? gross - tax;
                    await _investService.SaveDividendAsync(new InvestDividendDraft(
                        _editingLongId, DPortfolio.Id, DInstrument.Id,
                        RequireDate(DPayDate, "pay_date"), null,
                        gross, tax, net, DCurrency, DNote));
                    break;
                case 5:
                    ClearCashFieldErrors();
                    if (!TryValidateCash(out var cashFocus))
                    {
                        RequestFocus(cashFocus);
                        return;
                    }
                    // The cash draft carries no id, so every save here creates a new movement.
                    await _investService.SaveCashAsync(new InvestCashDraft(
                        CPortfolio!.Id, RequireDate(CDate, "movement_date"), CType,
                        RequireDec(CAmount, "amount"), CCurrency, CNote));
                    break;
                case 6:
                    if (VPortfolio == null)
                        throw new InvestValidationException("portfolio_id", "Wybierz portfel.");
                    await _investService.SaveValuationAsync(new InvestValuationDraft(
                        _editingIntId, VPortfolio.Id, VYearMonth,
                        RequireDec(VAmount, "value_amount"), VNote));
                    break;
                case 7:
                    ClearBondFieldErrors();
                    if (!TryValidateBondEvent(out var bondFocus))
                    {
                        RequestFocus(bondFocus);
                        return;
                    }
                    // The quantity is optional through ParseLong, while the date and amount are
                    // required. The portfolio and instrument were checked by TryValidateBondEvent.
                    await _investService.SaveBondEventAsync(new BondEventDraft(
                        _editingLongId, BPortfolio!.Id, BInstrument!.Id,
                        RequireDate(BDate, "event_date"), BType, BStatus,
                        ParseLong(BQty), RequireDec(BAmount, "amount"), BCurrency, BNote));
                    break;
            }

            // The editor closes before the reload. On any exception the catch skips both steps, so
            // the editor stays open with the error shown.
            CloseEditor();
            await LoadCoreAsync();
        }
        catch (Exception ex)
        {
            EditorError = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task DeleteAsync()
    {
        if (!CanDelete) return;
        if (MessageBox.Show("Usunąć wybrany rekord?", "Inwestycje", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        IsBusy = true;
        try
        {
            switch (SelectedTabIndex)
            {
                case 0 when SelectedPortfolio != null:
                    await _investService.DeletePortfolioAsync(SelectedPortfolio.Id);
                    break;
                case 1 when SelectedInstrument != null:
                    await _investService.DeleteInstrumentAsync(SelectedInstrument.Id);
                    break;
                case 3 when SelectedTxn != null:
                    await _investService.DeleteTransactionAsync(SelectedTxn.Id);
                    break;
                case 4 when SelectedDiv != null:
                    await _investService.DeleteDividendAsync(SelectedDiv.Id);
                    break;
                case 5 when SelectedCash is { IsAuto: false }:
                    await _investService.DeleteCashAsync(SelectedCash.Id);
                    break;
                case 6 when SelectedVal != null:
                    await _investService.DeleteValuationAsync(SelectedVal.Id);
                    break;
                case 7 when SelectedBondEvent is { IsImported: false }:
                    await _investService.DeleteBondEventAsync(SelectedBondEvent.Id);
                    break;
            }

            await LoadCoreAsync();
        }
        catch (Exception ex)
        {
            // No editor is open here, so a failure is shown in the general status text instead of
            // EditorError.
            Status = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Uses the selected portfolio when it is a bond portfolio. Otherwise it takes the first bond
    /// portfolio in the list, or null when there is none.
    /// </summary>
    private PortfolioRowVm? ResolveBondPortfolio() =>
        SelectedPortfolio is { IsBond: true } sp ? sp : Portfolios.FirstOrDefault(x => x.IsBond);

    /// <summary>
    /// Turns the bond portfolio into a picker entry. It takes the matching option, or builds a new
    /// entry from the row when the options lack it. With no bond portfolio at all, it tries the
    /// first option whose row is a bond, then the first option. The result is null only when the
    /// options are empty.
    /// </summary>
    private PortfolioPickVm? ResolveBondPortfolioPick()
    {
        var bond = ResolveBondPortfolio();
        if (bond != null)
            return PortfolioOptions.FirstOrDefault(x => x.Id == bond.Id) ?? new PortfolioPickVm(bond.Id, bond.Name);

        return PortfolioOptions.FirstOrDefault(p =>
            Portfolios.FirstOrDefault(x => x.Id == p.Id)?.IsBond == true) ?? PortfolioOptions.FirstOrDefault();
    }

    /// <summary>
    /// Returns null both when nothing is selected and when the selected portfolio has no matching
    /// option.
    /// </summary>
    private PortfolioPickVm? ResolveSelectedPortfolioPick() =>
        SelectedPortfolio != null
            ? PortfolioOptions.FirstOrDefault(x => x.Id == SelectedPortfolio.Id)
            : null;

    /// <summary>
    /// Opens the editor through _editorSession with this view model as context. The portfolio
    /// editor starts at 560 by 640 and the others at 520 by 720, with the height sized to content.
    /// ResetEditorState is handed to the session together with the view factory and title.
    /// </summary>
    private void ShowEditorWindow()
    {
        IsEditorOpen = true;
        NotifyEditorChrome();
        var portfolio = IsPortfolioTab;
        _editorSession.Show(this,
            () => new InvestEditorView(),
            EditorTitle,
            ResetEditorState,
            width: portfolio ? 560 : 520,
            height: portfolio ? 640 : 720,
            sizeToContentHeight: true,
            helpContextId: ResolveInvestHelpContext());
        // Sets the title again after Show returns.
        _editorSession.SetTitle(EditorTitle);
    }

    private string ResolveInvestHelpContext()
    {
        // The same tab selection as SaveAsync, so help matches the editor being saved. Tab 2 and
        // unknown tabs fall back to the overview topic.
        return (_forcePortfolioEditor ? 0 : SelectedTabIndex) switch
        {
            0 => "investments.portfolio-editor",
            1 => "investments.instrument-editor",
            3 => "investments.transaction-editor",
            4 => "investments.dividend-editor",
            5 => "investments.cash-editor",
            6 => "investments.valuation-editor",
            7 => "investments.bond-event",
            _ => "investments.overview",
        };
    }

    private string ResolveEditorTitle()
    {
        // Add or edit is decided by which id is null: the int id for portfolio, instrument and
        // valuation, and the long id for transaction, dividend and bond event. Cash always reads
        // as new.
        return (_forcePortfolioEditor ? 0 : SelectedTabIndex) switch
        {
            0 => _editingIntId == null ? "Dodaj portfel" : "Edytuj portfel",
            1 => _editingIntId == null ? "Nowy instrument" : "Edycja instrumentu",
            3 => _editingLongId == null ? "Nowa transakcja" : "Edycja transakcji",
            4 => _editingLongId == null ? "Nowa dywidenda" : "Edycja dywidendy",
            5 => "Nowy ruch gotówki",
            6 => _editingIntId == null ? "Nowa wycena" : "Edycja wyceny",
            7 => _editingLongId == null ? "Nowe zdarzenie obligacji" : "Edytuj zdarzenie obligacji",
            _ => "Edycja",
        };
    }

    /// <summary>
    /// When no session window is open, the reset that was handed to the session is called directly
    /// instead.
    /// </summary>
    private void CloseEditor()
    {
        if (_editorSession.IsOpen)
            _editorSession.Close();
        else
            ResetEditorState();
    }

    /// <summary>
    /// Clearing both ids and the force flag makes the next open start as a new record on the tab's
    /// own editor.
    /// </summary>
    private void ResetEditorState()
    {
        EditorError = null;
        _editingIntId = null;
        _editingLongId = null;
        _forcePortfolioEditor = false;
        IsEditorOpen = false;
        FocusField = null;
        NotifyEditorModeProperties();
    }

    /// <summary>
    /// Refreshes every tab flag, then the chrome, because both depend on the tab and the force
    /// flag.
    /// </summary>
    private void NotifyEditorModeProperties()
    {
        OnPropertyChanged(nameof(IsPortfolioTab));
        OnPropertyChanged(nameof(IsInstrumentTab));
        OnPropertyChanged(nameof(IsTxnTab));
        OnPropertyChanged(nameof(IsDivTab));
        OnPropertyChanged(nameof(IsCashTab));
        OnPropertyChanged(nameof(IsValTab));
        OnPropertyChanged(nameof(IsBondEventsTab));
        NotifyEditorChrome();
    }

    /// <summary>
    /// Re-raises the title, subtitle, save label, badge and broker label, which all depend on the
    /// editing ids or the selected tab.
    /// </summary>
    private void NotifyEditorChrome()
    {
        OnPropertyChanged(nameof(IsNewPortfolioEditor));
        OnPropertyChanged(nameof(EditorTitle));
        OnPropertyChanged(nameof(EditorSubtitle));
        OnPropertyChanged(nameof(ShowEditorSubtitle));
        OnPropertyChanged(nameof(SaveButtonText));
        OnPropertyChanged(nameof(ShowPortfolioTypeBadge));
        OnPropertyChanged(nameof(PortfolioTypeBadgeLabel));
        OnPropertyChanged(nameof(PBrokerLabel));
    }

    private void NotifyToolbarLabels()
    {
        OnPropertyChanged(nameof(NewButtonLabel));
        OnPropertyChanged(nameof(ShowNewButton));
        OnPropertyChanged(nameof(ShowTabEditDeleteButtons));
    }

    /// <summary>
    /// Makes every command re-check whether it can run, for example after IsBusy or the selection
    /// changes.
    /// </summary>
    private void NotifyCommands()
    {
        LoadCommand.NotifyCanExecuteChanged();
        NewCommand.NotifyCanExecuteChanged();
        EditCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
        OpenPortfolioDetailCommand.NotifyCanExecuteChanged();
        ClosePortfolioDetailCommand.NotifyCanExecuteChanged();
        EditPortfolioCommand.NotifyCanExecuteChanged();
        DeletePortfolioCommand.NotifyCanExecuteChanged();
        RefreshPricesCommand.NotifyCanExecuteChanged();
        RefreshBondInterestCommand.NotifyCanExecuteChanged();
        ImportBosCommand.NotifyCanExecuteChanged();
        ResetBondCommand.NotifyCanExecuteChanged();
        DeleteSelectedBondInstrumentsCommand.NotifyCanExecuteChanged();
        DeleteAllBondInstrumentsCommand.NotifyCanExecuteChanged();
        ToggleSelectAllBondPositionsCommand.NotifyCanExecuteChanged();
        SaveAlertSettingsCommand.NotifyCanExecuteChanged();
        OpenAlertSettingsWindowCommand.NotifyCanExecuteChanged();
        EditPositionAlertCommand.NotifyCanExecuteChanged();
        SavePitRateCommand.NotifyCanExecuteChanged();
        SaveBelkaYearCommand.NotifyCanExecuteChanged();
        MigrateBelkaCommand.NotifyCanExecuteChanged();
        RunWithdrawalSimCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Filtered views that the Refresh methods rebuild from the loaded data whenever a filter below
    /// changes.
    /// </summary>
    public ObservableCollection<TxnRowVm> VisibleTransactions { get; } = [];
    public ObservableCollection<DivRowVm> VisibleDividends { get; } = [];
    public ObservableCollection<CashRowVm> VisibleCashMovements { get; } = [];
    public ObservableCollection<PerformanceRowVm> VisiblePerformanceRows { get; } = [];

    public ObservableCollection<CodeLabelVm> TransactionSideFilterOptions { get; } = [];
    public ObservableCollection<CodeLabelVm> TransactionPeriodOptions { get; } = [];
    public ObservableCollection<CodeLabelVm> DividendYearOptions { get; } = [];
    public ObservableCollection<CodeLabelVm> CashTypeFilterOptions { get; } = [];
    public ObservableCollection<CodeLabelVm> CashPeriodOptions { get; } = [];
    public ObservableCollection<CodeLabelVm> PerformanceStatusOptions { get; } = [];

    public string TransactionSearchText
    {
        get => _transactionSearchText;
        set
        {
            // Null is stored as an empty string. The list is rebuilt only when SetProperty reports
            // an actual change.
            if (SetProperty(ref _transactionSearchText, value ?? string.Empty))
                RefreshVisibleTransactions();
        }
    }

    public InvestTxnSideFilter TransactionSideFilter
    {
        get => _transactionSideFilter;
        set
        {
            if (SetProperty(ref _transactionSideFilter, value))
            {
                // The combo-box selection is derived from the enum, so it is notified together
                // with the filter.
                OnPropertyChanged(nameof(SelectedTransactionSideOption));
                RefreshVisibleTransactions();
            }
        }
    }

    public CodeLabelVm? SelectedTransactionSideOption
    {
        // Matches an option whose Value equals the enum member name. With no match the getter
        // returns null.
        get => TransactionSideFilterOptions.FirstOrDefault(o => o.Value == TransactionSideFilter.ToString());
        set
        {
            // A null from a cleared combo box and a Value that is not an enum name are both
            // ignored, so the current filter stays.
            if (value == null) return;
            if (Enum.TryParse<InvestTxnSideFilter>(value.Value, out var parsed))
                TransactionSideFilter = parsed;
        }
    }

    public string TransactionPeriodKey
    {
        get => _transactionPeriodKey;
        set
        {
            // Null resets the key to "all" rather than to an empty string.
            if (SetProperty(ref _transactionPeriodKey, value ?? "all"))
            {
                OnPropertyChanged(nameof(SelectedTransactionPeriodOption));
                RefreshVisibleTransactions();
            }
        }
    }

    public CodeLabelVm? SelectedTransactionPeriodOption
    {
        // An unknown key falls back to the first option for display, while TransactionPeriodKey
        // itself keeps the unmatched value.
        get => TransactionPeriodOptions.FirstOrDefault(o => o.Value == TransactionPeriodKey)
               ?? TransactionPeriodOptions.FirstOrDefault();
        set
        {
            if (value != null)
                TransactionPeriodKey = value.Value;
        }
    }

    public string DividendSearchText
    {
        get => _dividendSearchText;
        set
        {
            // Null is normalised to an empty search. The dividend list is refreshed only on a real
            // change.
            if (SetProperty(ref _dividendSearchText, value ?? string.Empty))
                RefreshVisibleDividends();
        }
    }

    public string DividendYearKey
    {
        get => _dividendYearKey;
        set
        {
            // Unlike the period keys, a null year becomes an empty string rather than "all".
            if (SetProperty(ref _dividendYearKey, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(SelectedDividendYearOption));
                RefreshVisibleDividends();
            }
        }
    }

    public CodeLabelVm? SelectedDividendYearOption
    {
        // With no matching year the first option is shown, and the stored key is left as it is.
        get => DividendYearOptions.FirstOrDefault(o => o.Value == DividendYearKey)
               ?? DividendYearOptions.FirstOrDefault();
        set
        {
            if (value != null)
                DividendYearKey = value.Value;
        }
    }

    public InvestCashTypeFilter CashTypeFilter
    {
        get => _cashTypeFilter;
        set
        {
            // A changed cash type filter re-notifies its combo-box option and rebuilds the visible
            // cash movements.
            if (SetProperty(ref _cashTypeFilter, value))
            {
                OnPropertyChanged(nameof(SelectedCashTypeOption));
                RefreshVisibleCashMovements();
            }
        }
    }

    public CodeLabelVm? SelectedCashTypeOption
    {
        // Looks up the option by the enum member name. This returns null when the options do not
        // contain that name.
        get => CashTypeFilterOptions.FirstOrDefault(o => o.Value == CashTypeFilter.ToString());
        set
        {
            if (value == null) return;
            // Only values that parse as an InvestCashTypeFilter name are applied. Others leave the
            // filter unchanged.
            if (Enum.TryParse<InvestCashTypeFilter>(value.Value, out var parsed))
                CashTypeFilter = parsed;
        }
    }

    public string CashPeriodKey
    {
        get => _cashPeriodKey;
        set
        {
            // Null becomes "all". The option notification and the cash list refresh run only when
            // the key really changes.
            if (SetProperty(ref _cashPeriodKey, value ?? "all"))
            {
                OnPropertyChanged(nameof(SelectedCashPeriodOption));
                RefreshVisibleCashMovements();
            }
        }
    }
}
