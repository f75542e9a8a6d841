/*
 * Holds the investments page's selection state and its editor form fields as change-notifying
 * properties. Each setter goes through SetProperty, so dependents are notified only when the
 * stored value really changes. On a change, a setter clears its own field-error text, recomputes
 * the summary for its form (transaction summary, cash impact or bond effect) and re-evaluates
 * commands. The initial-portfolio, transaction, cash and bond dates are each kept once as text and
 * exposed both as that text and as a DateTime? for a date picker, with both names notified.
 * Tab-index switches decide whether a row is selected, whether create and delete are allowed and
 * which tabs show, and LoadAsync guards loading against re-entry with IsBusy.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NorlaVia.Application.Invest;

namespace NorlaVia.Desktop.ViewModels;

/// <summary>ViewModel for the Investments page (IKE/IKZE).</summary>
public sealed partial class InvestViewModel : ObservableObject
{
    /// <summary>
    /// The selected portfolio drives the detail view, so a real change notifies every dependent
    /// name the view reads, refreshes the tab visibility and then starts the portfolio-specific
    /// load.
    /// </summary>
    public PortfolioRowVm? SelectedPortfolio
    {
        get => _selectedPortfolio;
        set
        {
            if (SetProperty(ref _selectedPortfolio, value))
            {
                // Commands go first because HasSelection reads SelectedPortfolio on tab 0, so
                // create, edit and delete availability follows the new selection at once.
                NotifyCommands();
                NotifyWrapperVisibility();
                OnPropertyChanged(nameof(IsBondPortfolioSelected));
                OnPropertyChanged(nameof(ShowPositionAvgColumn));
                OnPropertyChanged(nameof(IsEquityDetailTabs));
                OnPropertyChanged(nameof(ShowBondValueKpis));
                OnPropertyChanged(nameof(ShowInstrumentsNetKpi));
                OnPropertyChanged(nameof(PositionsPriceColumnHeader));
                OnPropertyChanged(nameof(PositionsValueColumnHeader));
                OnPropertyChanged(nameof(DetailTitle));
                NotifyTabVisibility();
                // The load task is discarded rather than awaited, so the setter returns as soon as
                // the notifications above have run and the load finishes later on its own.
                _ = OnSelectedPortfolioChangedAsync();
            }
        }
    }

    public InstrumentRowVm? SelectedInstrument
    {
        get => _selectedInstrument;
        // HasSelection and CanDelete read this selection, so a change re-evaluates the commands.
        // The transaction, dividend, cash, valuation and bond-event selections below follow the
        // same pattern.
        set { if (SetProperty(ref _selectedInstrument, value)) NotifyCommands(); }
    }

    public TxnRowVm? SelectedTxn
    {
        get => _selectedTxn;
        set { if (SetProperty(ref _selectedTxn, value)) NotifyCommands(); }
    }

    public DivRowVm? SelectedDiv
    {
        get => _selectedDiv;
        set { if (SetProperty(ref _selectedDiv, value)) NotifyCommands(); }
    }

    public CashRowVm? SelectedCash
    {
        get => _selectedCash;
        set { if (SetProperty(ref _selectedCash, value)) NotifyCommands(); }
    }

    public ValRowVm? SelectedVal
    {
        get => _selectedVal;
        set { if (SetProperty(ref _selectedVal, value)) NotifyCommands(); }
    }

    /// <summary>
    /// No command re-evaluation here, because neither HasSelection nor CanDelete reads the selected
    /// position. The same holds for the selected bond batch and bond KPI below.
    /// </summary>
    public PositionRowVm? SelectedPosition
    {
        get => _selectedPosition;
        set => SetProperty(ref _selectedPosition, value);
    }

    public BondEventRowVm? SelectedBondEvent
    {
        get => _selectedBondEvent;
        set { if (SetProperty(ref _selectedBondEvent, value)) NotifyCommands(); }
    }

    public BondImportBatchRowVm? SelectedBondBatch
    {
        get => _selectedBondBatch;
        set => SetProperty(ref _selectedBondBatch, value);
    }

    public BondKpiRowVm? SelectedBondKpi
    {
        get => _selectedBondKpi;
        set => SetProperty(ref _selectedBondKpi, value);
    }

    public string PName { get => _pName; set => SetProperty(ref _pName, value); }
    public string PType
    {
        get => _pType;
        set
        {
            // The broker label and the type badge depend on the portfolio type, so they are
            // renotified only when the type really changes.
            if (SetProperty(ref _pType, value))
            {
                OnPropertyChanged(nameof(PBrokerLabel));
                OnPropertyChanged(nameof(PortfolioTypeBadgeLabel));
                OnPropertyChanged(nameof(ShowPortfolioTypeBadge));
            }
        }
    }
    public string PCurrency
    {
        get => _pCurrency;
        set
        {
            // Normalization happens before the comparison: blank input becomes "PLN", and " eur "
            // becomes "EUR". Typing "eur" over a stored "EUR" therefore raises nothing, and
            // EnsureCurrencyOption runs only for a new code.
            var normalized = string.IsNullOrWhiteSpace(value) ? "PLN" : value.Trim().ToUpperInvariant();
            if (SetProperty(ref _pCurrency, normalized))
                EnsureCurrencyOption(normalized);
        }
    }
    public string PBroker { get => _pBroker; set => SetProperty(ref _pBroker, value); }
    public string PNote { get => _pNote; set => SetProperty(ref _pNote, value); }

    public string PInitialAmount { get => _pInitialAmount; set => SetProperty(ref _pInitialAmount, value); }

    /// <summary>
    /// The setter is private, so callers change this date through PInitialDateValue or through code
    /// inside the class.
    /// </summary>
    public string PInitialDate
    {
        get => _pInitialDate;
        private set => SetProperty(ref _pInitialDate, value);
    }

    public DateTime? PInitialDateValue
    {
        // The picker value is derived again from the stored text on every read, so the text field
        // is the only stored copy of the date.
        get => ToDateTime(ParseDate(_pInitialDate));
        set
        {
            var next = ToDateText(value);
            // The explicit name reports the change under PInitialDate, which owns the backing
            // field. The picker name is then raised by hand so that both bindings refresh.
            if (SetProperty(ref _pInitialDate, next, nameof(PInitialDate)))
                OnPropertyChanged(nameof(PInitialDateValue));
        }
    }

    public string ISymbol { get => _iSymbol; set => SetProperty(ref _iSymbol, value); }
    public string IName { get => _iName; set => SetProperty(ref _iName, value); }
    public string IMarket { get => _iMarket; set => SetProperty(ref _iMarket, value); }
    public string ICurrency { get => _iCurrency; set => SetProperty(ref _iCurrency, value); }
    public string IStooq { get => _iStooq; set => SetProperty(ref _iStooq, value); }
    public bool IActive { get => _iActive; set => SetProperty(ref _iActive, value); }

    public PortfolioPickVm? TPortfolio
    {
        get => _tPortfolio;
        set
        {
            // Choosing a portfolio clears its validation message. Instrument options depend on
            // both portfolio and side (TSide does the same), so either change reloads them unless
            // _suppressTxnInstrumentRefresh is true.
            if (SetProperty(ref _tPortfolio, value))
            {
                TPortfolioFieldError = null;
                if (!_suppressTxnInstrumentRefresh)
                    _ = RefreshTxnInstrumentOptionsAsync();
            }
        }
    }

    public InstrumentPickVm? TInstrument
    {
        get => _tInstrument;
        set
        {
            if (SetProperty(ref _tInstrument, value))
                TInstrumentFieldError = null;
        }
    }

    public string TSide
    {
        get => _tSide;
        set
        {
            if (SetProperty(ref _tSide, value))
            {
                NotifyTransactionSummary();
                if (!_suppressTxnInstrumentRefresh)
                    _ = RefreshTxnInstrumentOptionsAsync();
            }
        }
    }
    public string TDate
    {
        get => _tDate;
        set
        {
            // Typed text also moves the date picker, which reads the same field, and any earlier
            // date error is cleared.
            if (SetProperty(ref _tDate, value))
            {
                OnPropertyChanged(nameof(TDateValue));
                TDateFieldError = null;
            }
        }
    }

    public DateTime? TDateValue
    {
        get => ToDateTime(ParseDate(_tDate));
        set
        {
            var next = ToDateText(value);
            // The picked date is turned into text and stored in the text field. If the resulting
            // text equals the current one, nothing is notified and the error stays.
            if (SetProperty(ref _tDate, next, nameof(TDate)))
            {
                OnPropertyChanged(nameof(TDateValue));
                TDateFieldError = null;
            }
        }
    }

    public string TQty
    {
        get => _tQty;
        set
        {
            // Quantity, price, fee and currency all feed the transaction summary, so each of them
            // clears its own error and recomputes the summary.
            if (SetProperty(ref _tQty, value))
            {
                TQtyFieldError = null;
                NotifyTransactionSummary();
            }
        }
    }

    public string TPrice
    {
        get => _tPrice;
        set
        {
            if (SetProperty(ref _tPrice, value))
            {
                TPriceFieldError = null;
                NotifyTransactionSummary();
            }
        }
    }

    public string TFee
    {
        get => _tFee;
        set
        {
            if (SetProperty(ref _tFee, value))
            {
                TFeeFieldError = null;
                NotifyTransactionSummary();
            }
        }
    }

    public string TCurrency
    {
        get => _tCurrency;
        set
        {
            // Unlike PCurrency, blank input normalizes to an empty string here rather than to a
            // default code. For example, "  usd" becomes "USD" and "   " becomes "".
            var normalized = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant();
            if (SetProperty(ref _tCurrency, normalized))
            {
                EnsureCurrencyOption(normalized);
                TCurrencyFieldError = null;
                NotifyTransactionSummary();
            }
        }
    }
    public string TNote
    {
        get => _tNote;
        set
        {
            // A non-blank note opens the note panel. Clearing the note does not collapse it again,
            // so the panel never hides text the user has typed.
            if (SetProperty(ref _tNote, value) && !string.IsNullOrWhiteSpace(value))
                IsTxnNoteExpanded = true;
        }
    }

    public bool IsTxnNoteExpanded
    {
        get => _isTxnNoteExpanded;
        set => SetProperty(ref _isTxnNoteExpanded, value);
    }

    /// <summary>
    /// Error texts have private setters, so only code inside the class sets them. Each matching
    /// input setter clears its error as soon as that input changes.
    /// </summary>
    public string? TPortfolioFieldError
    {
        get => _tPortfolioFieldError;
        private set => SetProperty(ref _tPortfolioFieldError, value);
    }

    public string? TInstrumentFieldError
    {
        get => _tInstrumentFieldError;
        private set => SetProperty(ref _tInstrumentFieldError, value);
    }

    public string? TDateFieldError
    {
        get => _tDateFieldError;
        private set => SetProperty(ref _tDateFieldError, value);
    }

    public string? TQtyFieldError
    {
        get => _tQtyFieldError;
        private set => SetProperty(ref _tQtyFieldError, value);
    }

    public string? TPriceFieldError
    {
        get => _tPriceFieldError;
        private set => SetProperty(ref _tPriceFieldError, value);
    }

    public string? TFeeFieldError
    {
        get => _tFeeFieldError;
        private set => SetProperty(ref _tFeeFieldError, value);
    }

    public string? TCurrencyFieldError
    {
        get => _tCurrencyFieldError;
        private set => SetProperty(ref _tCurrencyFieldError, value);
    }

    /// <summary>
    /// These summary outputs have private setters and are written from inside the class. The input
    /// setters trigger them through NotifyTransactionSummary.
    /// </summary>
    public string? TInstrumentValueText
    {
        get => _tInstrumentValueText;
        private set => SetProperty(ref _tInstrumentValueText, value);
    }

    public string? TFeeSummaryText
    {
        get => _tFeeSummaryText;
        private set => SetProperty(ref _tFeeSummaryText, value);
    }

    public string TSettlementLabel
    {
        get => _tSettlementLabel;
        private set => SetProperty(ref _tSettlementLabel, value);
    }

    public string? TSettlementAmountText
    {
        get => _tSettlementAmountText;
        private set => SetProperty(ref _tSettlementAmountText, value);
    }

    public bool HasTransactionSummary
    {
        get => _hasTransactionSummary;
        private set => SetProperty(ref _hasTransactionSummary, value);
    }

    /// <summary>
    /// Opens the transaction note panel without changing the note text.
    /// </summary>
    public void ExpandTxnNote() => IsTxnNoteExpanded = true;

    /// <summary>
    /// Dividend fields only store their values and notify. They clear no errors and compute no
    /// summary.
    /// </summary>
    public PortfolioPickVm? DPortfolio { get => _dPortfolio; set => SetProperty(ref _dPortfolio, value); }
    public InstrumentPickVm? DInstrument { get => _dInstrument; set => SetProperty(ref _dInstrument, value); }
    public string DPayDate { get => _dPayDate; set => SetProperty(ref _dPayDate, value); }
    public string DGross { get => _dGross; set => SetProperty(ref _dGross, value); }
    public string DTax { get => _dTax; set => SetProperty(ref _dTax, value); }
    public string DNet { get => _dNet; set => SetProperty(ref _dNet, value); }
    public string DCurrency { get => _dCurrency; set => SetProperty(ref _dCurrency, value); }
    public string DNote { get => _dNote; set => SetProperty(ref _dNote, value); }

    public PortfolioPickVm? CPortfolio
    {
        get => _cPortfolio;
        set
        {
            // Unlike TPortfolio, changing the cash portfolio reloads no options and only clears
            // its own error.
            if (SetProperty(ref _cPortfolio, value))
                CPortfolioFieldError = null;
        }
    }

    public string CType
    {
        get => _cType;
        set
        {
            // Type, amount and currency feed the cash impact preview, so each of them recomputes
            // it on change.
            if (SetProperty(ref _cType, value))
            {
                CTypeFieldError = null;
                NotifyCashImpact();
            }
        }
    }
    public string CDate
    {
        get => _cDate;
        set
        {
            if (SetProperty(ref _cDate, value))
            {
                OnPropertyChanged(nameof(CDateValue));
                CDateFieldError = null;
            }
        }
    }

    public DateTime? CDateValue
    {
        get => ToDateTime(ParseDate(_cDate));
        set
        {
            var next = ToDateText(value);
            if (SetProperty(ref _cDate, next, nameof(CDate)))
            {
                OnPropertyChanged(nameof(CDateValue));
                CDateFieldError = null;
            }
        }
    }

    public string CAmount
    {
        get => _cAmount;
        set
        {
            if (SetProperty(ref _cAmount, value))
            {
                CAmountFieldError = null;
                NotifyCashImpact();
            }
        }
    }

    public string CCurrency
    {
        get => _cCurrency;
        set
        {
            // Blank input becomes "", and other input is trimmed and upper-cased, as in TCurrency.
            var normalized = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant();
            if (SetProperty(ref _cCurrency, normalized))
            {
                EnsureCurrencyOption(normalized);
                CCurrencyFieldError = null;
                // CashAmountAutomationName is computed from CCurrency, so it has to be renotified
                // by hand.
                OnPropertyChanged(nameof(CashAmountAutomationName));
                NotifyCashImpact();
            }
        }
    }
    public string CNote
    {
        get => _cNote;
        set
        {
            if (SetProperty(ref _cNote, value) && !string.IsNullOrWhiteSpace(value))
                IsCashNoteExpanded = true;
        }
    }

    public bool IsCashNoteExpanded
    {
        get => _isCashNoteExpanded;
        set => SetProperty(ref _isCashNoteExpanded, value);
    }

    public string? CPortfolioFieldError
    {
        get => _cPortfolioFieldError;
        private set => SetProperty(ref _cPortfolioFieldError, value);
    }

    public string? CTypeFieldError
    {
        get => _cTypeFieldError;
        private set => SetProperty(ref _cTypeFieldError, value);
    }

    public string? CDateFieldError
    {
        get => _cDateFieldError;
        private set => SetProperty(ref _cDateFieldError, value);
    }

    public string? CAmountFieldError
    {
        get => _cAmountFieldError;
        private set => SetProperty(ref _cAmountFieldError, value);
    }

    public string? CCurrencyFieldError
    {
        get => _cCurrencyFieldError;
        private set => SetProperty(ref _cCurrencyFieldError, value);
    }

    public string? CashImpactText
    {
        get => _cashImpactText;
        private set => SetProperty(ref _cashImpactText, value);
    }

    public string CashImpactTone
    {
        get => _cashImpactTone;
        private set => SetProperty(ref _cashImpactTone, value);
    }

    public string CashImpactIconGlyph
    {
        get => _cashImpactIconGlyph;
        private set => SetProperty(ref _cashImpactIconGlyph, value);
    }

    public bool HasCashImpact
    {
        get => _hasCashImpact;
        private set => SetProperty(ref _hasCashImpact, value);
    }

    /// <summary>
    /// With CCurrency "EUR" this yields "Kwota, EUR", and with a blank currency it yields just
    /// "Kwota".
    /// </summary>
    public string CashAmountAutomationName =>
        string.IsNullOrWhiteSpace(CCurrency) ? "Kwota" : $"Kwota, {CCurrency}";

    /// <summary>
    /// Opens the cash note panel without changing the note text.
    /// </summary>
    public void ExpandCashNote() => IsCashNoteExpanded = true;

    // Valuations
    public PortfolioPickVm? VPortfolio { get => _vPortfolio; set => SetProperty(ref _vPortfolio, value); }
    /// <summary>
    /// Valuation fields only store their values and notify, with no validation clearing or preview.
    /// </summary>
    public string VYearMonth { get => _vYearMonth; set => SetProperty(ref _vYearMonth, value); }
    public string VAmount { get => _vAmount; set => SetProperty(ref _vAmount, value); }
    public string VNote { get => _vNote; set => SetProperty(ref _vNote, value); }

    // Bond events
    public PortfolioPickVm? BPortfolio
    {
        get => _bPortfolio;
        set
        {
            // Choosing a bond portfolio or instrument only clears the matching error. Neither of
            // them feeds the bond effect preview.
            if (SetProperty(ref _bPortfolio, value))
                BPortfolioFieldError = null;
        }
    }

    public BondInstrumentPickVm? BInstrument
    {
        get => _bInstrument;
        set
        {
            if (SetProperty(ref _bInstrument, value))
                BInstrumentFieldError = null;
        }
    }

    public string BType
    {
        get => _bType;
        set
        {
            // The event type decides whether the quantity input shows, through
            // UpdateShowBondQuantity, and it also feeds the effect preview. Both are refreshed on
            // every real change.
            if (SetProperty(ref _bType, value))
            {
                BTypeFieldError = null;
                UpdateShowBondQuantity();
                NotifyBondEffect();
            }
        }
    }

    public string BStatus
    {
        get => _bStatus;
        set
        {
            // Status, quantity, amount and currency each feed the bond effect preview, so each
            // recomputes it after clearing its own error.
            if (SetProperty(ref _bStatus, value))
            {
                BStatusFieldError = null;
                NotifyBondEffect();
            }
        }
    }

    public string BDate
    {
        get => _bDate;
        set
        {
            // Typed text also moves the bond date picker, which reads the same field.
            if (SetProperty(ref _bDate, value))
            {
                OnPropertyChanged(nameof(BDateValue));
                BDateFieldError = null;
            }
        }
    }

    public DateTime? BDateValue
    {
        get => ToDateTime(ParseDate(_bDate));
        set
        {
            var next = ToDateText(value);
            // The picked date is stored as text under BDate, and then both bindings are notified.
            if (SetProperty(ref _bDate, next, nameof(BDate)))
            {
                OnPropertyChanged(nameof(BDateValue));
                BDateFieldError = null;
            }
        }
    }

    public string BQty
    {
        get => _bQty;
        set
        {
            if (SetProperty(ref _bQty, value))
            {
                BQtyFieldError = null;
                NotifyBondEffect();
            }
        }
    }

    public string BAmount
    {
        get => _bAmount;
        set
        {
            if (SetProperty(ref _bAmount, value))
            {
                BAmountFieldError = null;
                NotifyBondEffect();
            }
        }
    }

    public string BCurrency
    {
        get => _bCurrency;
        set
        {
            // Normalized like the other form currencies: blank becomes "", and other input is
            // trimmed and upper-cased before the comparison.
            var normalized = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant();
            if (SetProperty(ref _bCurrency, normalized))
            {
                EnsureCurrencyOption(normalized);
                BCurrencyFieldError = null;
                NotifyBondEffect();
            }
        }
    }
    public string BNote
    {
        get => _bNote;
        set
        {
            // A non-blank note opens the bond note panel, and clearing the note leaves the panel
            // open.
            if (SetProperty(ref _bNote, value) && !string.IsNullOrWhiteSpace(value))
                IsBondNoteExpanded = true;
        }
    }

    public bool IsBondNoteExpanded
    {
        get => _isBondNoteExpanded;
        set => SetProperty(ref _isBondNoteExpanded, value);
    }

    public string? BPortfolioFieldError
    {
        get => _bPortfolioFieldError;
        private set => SetProperty(ref _bPortfolioFieldError, value);
    }

    public string? BInstrumentFieldError
    {
        get => _bInstrumentFieldError;
        private set => SetProperty(ref _bInstrumentFieldError, value);
    }

    public string? BTypeFieldError
    {
        get => _bTypeFieldError;
        private set => SetProperty(ref _bTypeFieldError, value);
    }

    public string? BStatusFieldError
    {
        get => _bStatusFieldError;
        private set => SetProperty(ref _bStatusFieldError, value);
    }

    public string? BDateFieldError
    {
        get => _bDateFieldError;
        private set => SetProperty(ref _bDateFieldError, value);
    }

    public string? BQtyFieldError
    {
        get => _bQtyFieldError;
        private set => SetProperty(ref _bQtyFieldError, value);
    }

    public string? BAmountFieldError
    {
        get => _bAmountFieldError;
        private set => SetProperty(ref _bAmountFieldError, value);
    }

    public string? BCurrencyFieldError
    {
        get => _bCurrencyFieldError;
        private set => SetProperty(ref _bCurrencyFieldError, value);
    }

    /// <summary>
    /// Written only inside the class, by UpdateShowBondQuantity when BType changes.
    /// </summary>
    public bool ShowBondQuantity
    {
        get => _showBondQuantity;
        private set => SetProperty(ref _showBondQuantity, value);
    }

    public string? BondEffectText
    {
        get => _bondEffectText;
        private set => SetProperty(ref _bondEffectText, value);
    }

    public string BondEffectTone
    {
        get => _bondEffectTone;
        private set => SetProperty(ref _bondEffectTone, value);
    }

    public bool HasBondEffect
    {
        get => _hasBondEffect;
        private set => SetProperty(ref _hasBondEffect, value);
    }

    /// <summary>
    /// Opens the bond note panel without changing the note text.
    /// </summary>
    public void ExpandBondNote() => IsBondNoteExpanded = true;

    /// <summary>
    /// Maps the active tab to its selection property. Tabs 8 to 11, LossAlertsTabIndex and any
    /// other unlisted index report no selection.
    /// </summary>
    private bool HasSelection => SelectedTabIndex switch
    {
        0 => SelectedPortfolio is not null,
        1 => SelectedInstrument is not null,
        3 => SelectedTxn is not null,
        4 => SelectedDiv is not null,
        5 => SelectedCash is not null,
        6 => SelectedVal is not null,
        7 => SelectedBondEvent is not null,
        _ => false
    };

    /// <summary>
    /// The portfolio tab allows create only outside detail mode. The loss-alert tab and tabs 9 to
    /// 11 never do, and every other index, including 8, does.
    /// </summary>
    private bool CanCreateOnCurrentTab => SelectedTabIndex switch
    {
        0 => !IsPortfolioDetailMode,
        LossAlertsTabIndex or 9 or 10 or 11 => false,
        _ => true
    };

    /// <summary>
    /// Cases are tried in order, so the cash and bond-event rules win over the HasSelection
    /// fallback. A null selection also fails the property pattern: with SelectedCash null, or with
    /// IsAuto true, tab 5 returns false. Imported bond events cannot be deleted either.
    /// </summary>
    private bool CanDelete => SelectedTabIndex switch
    {
        0 => false,
        5 => SelectedCash is { IsAuto: false },
        7 => SelectedBondEvent is { IsImported: false },
        LossAlertsTabIndex or 8 or 9 or 10 or 11 => false,
        _ => HasSelection
    };

    /// <summary>
    /// Maps each tab index to its visibility flag. Any index not listed counts as hidden.
    /// </summary>
    private bool IsTabVisible(int tabIndex) => tabIndex switch
    {
        0 => ShowPortfoliosOrPositionsTab,
        1 => ShowTabInstruments,
        LossAlertsTabIndex => ShowTabLossAlerts,
        3 => ShowTabTransactions,
        4 => ShowTabDividends,
        5 => ShowTabCash,
        6 => ShowTabValuations,
        7 => ShowTabBondEvents,
        8 => ShowTabBondImport,
        9 => ShowTabBondKpi,
        10 => ShowTabPerformance,
        11 => ShowTabRentability,
        _ => false
    };

    /// <summary>
    /// A portfolio valued manually opens on tab 6, which IsTabVisible ties to ShowTabValuations.
    /// Both no selection and a non-manual portfolio open on 0, because null == true is false.
    /// </summary>
    private int DefaultDetailTabIndex =>
        SelectedPortfolio?.IsManualValuation == true ? 6 : 0;

    /// <summary>
    /// A call made while a load is running returns at once without waiting for it.
    /// </summary>
    public async Task LoadAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        // The finally block resets IsBusy even when LoadCoreAsync throws. The exception still
        // reaches the caller, but it does not block the next load.
        try { await LoadCoreAsync(); }
        finally { IsBusy = false; }
    }
}
