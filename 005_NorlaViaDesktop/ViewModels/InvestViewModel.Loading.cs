/*
 * Loads and refreshes the investment screen's view-model state, either account-wide across every
 * portfolio or scoped to one portfolio in detail mode. LoadCoreAsync rebuilds all option lists,
 * portfolio and instrument rows and cached account KPIs from the invest service, then calls the
 * same scoped loaders the navigation methods use. IsPortfolioDetailMode together with
 * SelectedPortfolio decides the scope, so each navigation method sets them before reloading lists.
 * The _account* fields cache the account-level KPI texts so the overview cards can be restored
 * after leaving detail mode. Portfolio and instrument lists are filtered in memory, and
 * instruments are also paged, without calling the service again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Invest;
using NorlaVia.Desktop.Ui;

namespace NorlaVia.Desktop.ViewModels;

public sealed partial class InvestViewModel : ObservableObject
{
    /// <summary>
    /// Full reload used at start-up and after changes such as deleting a portfolio. Any exception
    /// from the service ends the load early and only its message is shown in Status.
    /// </summary>
    private async Task LoadCoreAsync()
    {
        EditorError = null;
        // The id is captured before the rows are rebuilt, because the reload creates new
        // PortfolioRowVm objects and the selection is matched again by Id below.
        var previousPortfolioId = SelectedPortfolio?.Id;

        try
        {
            // When the schema is not ready, the method returns before touching any list, so
            // collections keep whatever they held before.
            if (!await _investService.IsSchemaReadyAsync())
            {
                Status = "Brak tabel inwestycji w bazie.";
                SummaryText = string.Empty;
                return;
            }

            var overview = await _investService.GetOverviewAsync();
            var options = await _investService.GetFormOptionsAsync();
            var summary = overview.Summary;

            // The account texts are computed on every reload, even in detail mode, so
            // RestoreAccountKpis always has fresh values to show when the user leaves a portfolio.
            _accountSummaryText =
                FormatCount(summary.PortfoliosCount, "portfel", "portfele", "portfeli")
                + " · " + FormatCount(summary.EquityPortfolios, "aktywny", "aktywne", "aktywnych")
                + " · " + FormatCount(summary.InstrumentsCount, "instrument", "instrumenty", "instrumentów");
            _accountNavKpi = Money(summary.TotalNav);
            _accountCashKpi = Money(summary.TotalCash);
            _accountPlKpi = MoneySigned(summary.TotalPl);
            _accountPlTone = UiTone.FromSigned(summary.TotalPl);
            _accountCashTone = UiTone.FromSigned(summary.TotalCash);
            _accountPortfoliosCountKpi = summary.PortfoliosCount.ToString(Pl);
            // A zero net value leaves the cash hint empty and avoids dividing by zero. Otherwise
            // it shows cash as a percentage of net value with one decimal.
            _accountCashHint = summary.TotalNav == 0
                ? string.Empty
                : (summary.TotalCash / summary.TotalNav * 100).ToString("N1", Pl) + "% wartości netto";
            _accountPlHint = "niezrealizowany i zrealizowany wynik";
            // This hint does not go through FormatCount: exactly one gives "1 aktywny", while any
            // other count, zero included, uses the "aktywne" form.
            _accountPortfoliosHint = summary.EquityPortfolios == 1
                ? "1 aktywny"
                : summary.EquityPortfolios + " aktywne";

            // Keep the overview cards visible while returning from portfolio detail.
            // Do not overwrite _account* with portfolio-scoped summary values here.
            if (!IsPortfolioDetailMode)
            {
                RestoreAccountKpis();
            }

            AccountTypeOptions.Clear();
            foreach (var code in options.AccountTypes)
                AccountTypeOptions.Add(new CodeLabelVm(code, AccountTypeLabel(code)));
            await EnsureCurrencyOptionsSeededAsync();

            SideOptions.Clear();
            foreach (var code in options.TxnSides)
                SideOptions.Add(new CodeLabelVm(code, InvestTxnSides.Label(code)));

            CashTypeOptions.Clear();
            foreach (var code in options.CashTypes)
                CashTypeOptions.Add(new CodeLabelVm(code, InvestCashTypes.Label(code)));

            PortfolioOptions.Clear();
            foreach (var p in options.Portfolios)
                PortfolioOptions.Add(new PortfolioPickVm(p.Id, p.Name + " (" + p.TypeLabel + ")"));

            InstrumentOptions.Clear();
            // The instrument pickers list only active instruments, while the Instruments grid
            // below is built from all of them.
            foreach (var i in options.Instruments.Where(x => x.Active))
                InstrumentOptions.Add(new InstrumentPickVm(i.Id, i.Symbol + " — " + (i.Name ?? i.Symbol)));
            await RefreshTxnInstrumentOptionsAsync();

            BondInstrumentOptions.Clear();
            var bondOptions = await _investService.ListBondInstrumentsAsync();
            foreach (var b in bondOptions)
                BondInstrumentOptions.Add(new BondInstrumentPickVm(b));

            Portfolios.Clear();
            foreach (var p in options.Portfolios)
                Portfolios.Add(new PortfolioRowVm(p));
            RefreshVisiblePortfolios();
            OnPropertyChanged(nameof(HasMultiplePortfolios));

            Instruments.Clear();
            foreach (var i in options.Instruments)
                Instruments.Add(new InstrumentRowVm(i));
            RebuildInstrumentFilterOptions();
            // resetPage is false so that a reload keeps the user's current instrument page,
            // clamped if the filtered list got shorter.
            ApplyInstrumentFilter(resetPage: false);

            if (previousPortfolioId is { } pid)
            {
                // The backing field is set directly and the dependent notifications are raised by
                // hand. If the portfolio no longer exists, FirstOrDefault yields null and the
                // selection is dropped.
                _selectedPortfolio = Portfolios.FirstOrDefault(x => x.Id == pid);
                OnPropertyChanged(nameof(SelectedPortfolio));
                OnPropertyChanged(nameof(IsBondPortfolioSelected));
                OnPropertyChanged(nameof(ShowPositionAvgColumn));
                OnPropertyChanged(nameof(IsEquityDetailTabs));
                OnPropertyChanged(nameof(ShowBondValueKpis));
                OnPropertyChanged(nameof(ShowInstrumentsNetKpi));
                OnPropertyChanged(nameof(PositionsPriceColumnHeader));
                OnPropertyChanged(nameof(PositionsValueColumnHeader));
                OnPropertyChanged(nameof(DetailTitle));
                NotifyWrapperVisibility();
                NotifyTabVisibility();
            }

            // Scoped lists load only after the selection is restored, because
            // ReloadScopedListsAsync derives its scope from IsPortfolioDetailMode and
            // SelectedPortfolio.
            await ReloadScopedListsAsync();
            await LoadPositionsAsync();
            if (SelectedPortfolio?.IsBond == true)
                await LoadBondBatchesAndKpiAsync(SelectedPortfolio.Id);
            else
            {
                BondImportBatches.Clear();
                BondKpiRows.Clear();
            }

            if (IsPortfolioDetailMode)
            {
                // ApplyDetailKpis runs after LoadPositionsAsync here, so the positions summary it
                // builds counts the freshly loaded positions.
                ApplyDetailKpis();
                EnsureValidDetailTab();
                await LoadWrapperAsync();
                // Only the data for the open tab is loaded: the timeseries for the performance tab
                // and the performance rows for the rentability tab.
                if (IsPerformanceTab)
                    await LoadTimeseriesAsync();
                else if (IsRentabilityTab)
                    await LoadPerformanceAsync();
            }

            await LoadPositionAlertStateAsync();

            Status = "Inwestycje załadowane.";
        }
        catch (Exception ex)
        {
            // EditorError was cleared at the start, so a failure here is reported only through
            // Status.
            Status = ex.Message;
        }
    }

    /// <summary>
    /// Loads transactions, dividends, cash, valuations and bond events for the current scope.
    /// Account-level view (all portfolios): scopeId = null → everything across all portfolios.
    /// Portfolio detail view: scopeId = portfolio id → only that portfolio's records.
    /// </summary>
    private async Task ReloadScopedListsAsync()
    {
        // Outside detail mode the scope is null, and a null SelectedPortfolio in detail mode also
        // gives null.
        var scopeId = IsPortfolioDetailMode ? SelectedPortfolio?.Id : null;

        Transactions.Clear();
        var txns = await _investService.ListTransactionsAsync(scopeId);
        foreach (var t in txns)
            Transactions.Add(new TxnRowVm(t));

        Dividends.Clear();
        var divs = await _investService.ListDividendsAsync(scopeId);
        foreach (var d in divs)
            Dividends.Add(new DivRowVm(d));

        // Transactions and dividends must be loaded before cash, since each cash row is built with
        // these id lookups. ToDictionary throws on a duplicate Id, and that exception goes up to
        // the caller.
        var txnLookup = Transactions.ToDictionary(t => t.Id,
            t => (t.Side, t.Qty, t.Symbol));
        var divLookup = Dividends.ToDictionary(d => d.Id, d => d.Symbol);

        CashMovements.Clear();
        var cash = await _investService.ListCashAsync(scopeId);
        foreach (var c in cash)
            CashMovements.Add(CashRowVm.Create(c, txnLookup, divLookup));

        Valuations.Clear();
        var vals = await _investService.ListValuationsAsync(scopeId);
        foreach (var v in vals)
            Valuations.Add(new ValRowVm(v));

        BondEvents.Clear();
        var events = await _investService.ListBondEventsAsync(scopeId);
        foreach (var ev in events)
            BondEvents.Add(new BondEventRowVm(ev));

        // The detail list filters are applied again because every collection above was replaced.
        RefreshDetailListFilters();
    }

    /// <summary>
    /// Fired when the user clicks a row in the portfolio list. Only switches the
    /// detail tabs (Pozycje, Transakcje, …) to point at that portfolio — does NOT
    /// navigate away from the "Wszystkie portfele" list. Double-click drills in.
    /// </summary>
    private async Task OnSelectedPortfolioChangedAsync()
    {
        // In account mode the scoped lists are not reloaded, because they already cover all
        // portfolios. Only positions, bond batches, KPIs and the wrapper follow the new selection.
        await LoadPositionsAsync();
        if (SelectedPortfolio?.IsBond == true)
            await LoadBondBatchesAndKpiAsync(SelectedPortfolio.Id);
        else
        {
            BondImportBatches.Clear();
            BondKpiRows.Clear();
        }

        if (IsPortfolioDetailMode)
        {
            // The tab is checked before the reload, so the performance and rentability checks
            // below read a tab that is valid for the new portfolio.
            EnsureValidDetailTab();
            ApplyDetailKpis();
            await ReloadScopedListsAsync();
            await LoadWrapperAsync();
            if (IsPerformanceTab)
                await LoadTimeseriesAsync();
            else if (IsRentabilityTab)
                await LoadPerformanceAsync();
        }
        else
        {
            // Stay in account view; user drills in via double-click.
            await LoadWrapperAsync();
        }
    }

    /// <summary>
    /// Double-click drill-in into a portfolio's detail view. Lists ALL relevant
    /// records (transactions, dividends, cash, valuations, bond events) for this
    /// portfolio and lets the user inspect each one.
    /// </summary>
    private async Task OpenPortfolioDetailAsync(object? parameter)
    {
        // A PortfolioRowVm parameter becomes the selection. Any other parameter, or null, falls
        // back to the current selection, and with no selection the method does nothing.
        if (parameter is PortfolioRowVm portfolio)
            SelectedPortfolio = portfolio;

        if (SelectedPortfolio is null) return;

        // Detail mode is switched on before ReloadScopedListsAsync, so the lists are loaded for
        // this portfolio's id rather than for all portfolios.
        IsPortfolioDetailMode = true;

        // Detail view is per-portfolio by default.
        SelectedTimeseriesScope = TimeseriesScopeOptions.FirstOrDefault(x => string.Equals(x.Value, "portfolio", StringComparison.OrdinalIgnoreCase))
            ?? SelectedTimeseriesScope;

        // The tab is reset before the performance and rentability checks, so what loads at the end
        // depends on the default detail tab.
        SelectedTabIndex = DefaultDetailTabIndex;
        ApplyDetailKpis();
        await ReloadScopedListsAsync();
        await LoadPositionsAsync();
        if (SelectedPortfolio.IsBond)
            await LoadBondBatchesAndKpiAsync(SelectedPortfolio.Id);
        await LoadWrapperAsync();

        if (IsPerformanceTab)
            await LoadTimeseriesAsync();
        else if (IsRentabilityTab)
            await LoadPerformanceAsync();

        Status = "Portfel: " + SelectedPortfolio.Name;
    }

    /// <summary>
    /// The portfolio is fetched again from the service rather than read from the row, so the editor
    /// opens with stored values. A missing record returns without showing the editor.
    /// </summary>
    private async Task EditPortfolioAsync()
    {
        if (SelectedPortfolio is null) return;
        EditorError = null;
        try
        {
            var d = await _investService.GetPortfolioAsync(SelectedPortfolio.Id);
            if (d is null) return;

            _forcePortfolioEditor = true;
            // The int editing id is set and the long id cleared, which marks the editor as working
            // on this portfolio.
            _editingIntId = d.Id;
            _editingLongId = null;
            PName = d.Name;
            PType = d.AccountType;
            PCurrency = d.BaseCurrency;
            PBroker = d.BrokerName ?? string.Empty;
            PNote = d.Note ?? string.Empty;
            // A missing initial amount becomes an empty field. Otherwise it is shown with two
            // decimals using the Pl format provider.
            PInitialAmount = d.InitialValueAmount?.ToString("N2", Pl) ?? string.Empty;
            PInitialDateValue = ToDateTime(d.InitialValueDate);
            NotifyEditorModeProperties();
            ShowEditorWindow();
            RequestFocus("PortfolioName");
        }
        catch (Exception ex)
        {
            // The forced-editor flag is reset on failure so it does not stay set after an editor
            // that never opened.
            _forcePortfolioEditor = false;
            EditorError = ex.Message;
        }
    }

    private async Task DeletePortfolioAsync()
    {
        if (SelectedPortfolio is null) return;

        // A blank type badge falls back to the type label, and a blank net value becomes a dash
        // followed by the base currency, so the dialog summary always has text.
        var typeBadge = !string.IsNullOrWhiteSpace(SelectedPortfolio.TypeBadge)
            ? SelectedPortfolio.TypeBadge
            : SelectedPortfolio.TypeLabel;
        var navText = string.IsNullOrWhiteSpace(SelectedPortfolio.NavText)
            ? "— " + SelectedPortfolio.BaseCurrency
            : SelectedPortfolio.NavText;

        // Nothing is deleted unless the user confirms the dialog.
        if (!ConfirmDialog.Delete(
                "Sprawdź portfel przed trwałym usunięciem.",
                caption: "Usuwanie portfela",
                heading: "Usunąć ten portfel?",
                confirmText: "Usuń portfel",
                warningText: "Portfel można usunąć tylko wtedy, gdy nie zawiera operacji, dywidend ani przepływów gotówkowych. Tej operacji nie można cofnąć.",
                summary: new ConfirmationDialogSummary(
                    PrimaryLabel: string.Empty,
                    PrimaryValue: SelectedPortfolio.Name,
                    AmountText: navText,
                    DetailText: null,
                    AmountLabel: "Wartość netto",
                    BadgeText: typeBadge,
                    AmountIsDanger: false,
                    BadgeTone: ConfirmationBadgeTone.Success,
                    Metrics: null,
                    Layout: ConfirmationSummaryLayout.StackedDetail),
                contextLabel: "Portfel: "))
        {
            return;
        }

        IsBusy = true;
        try
        {
            await _investService.DeletePortfolioAsync(SelectedPortfolio.Id);
            // Closing detail first turns off detail mode, so the LoadCoreAsync that follows
            // reloads account-wide data and does not try to restore the deleted portfolio's detail
            // view.
            await ClosePortfolioDetailAsync();
            await LoadCoreAsync();
            // Status is set after LoadCoreAsync because that method writes its own "loaded"
            // message, which would otherwise replace this one.
            Status = "Usunięto portfel.";
        }
        catch (InvestValidationException ex)
        {
            // Validation errors and other errors are handled the same way: the message is shown
            // and nothing is reloaded.
            Status = ex.Message;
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

    private async Task ClosePortfolioDetailAsync()
    {
        // Detail mode is cleared before the reload so ReloadScopedListsAsync uses the null,
        // all-portfolio scope.
        IsPortfolioDetailMode = false;
        SelectedTabIndex = 0;
        RestoreAccountKpis();

        await ReloadScopedListsAsync();
        // Positions, performance, bond, limit, tax and withdrawal rows belong only to the
        // portfolio detail view, so they are emptied instead of reloaded.
        Positions.Clear();
        PerformanceRows.Clear();
        BondImportBatches.Clear();
        BondKpiRows.Clear();
        LimitRows.Clear();
        PitRows.Clear();
        BelkaRows.Clear();
        WithdrawalRows.Clear();
        WrapperStatus = string.Empty;

        Status = "Lista portfeli";
    }

    /// <summary>
    /// Copies the selected row's prebuilt texts into the shared KPI properties that the account
    /// view otherwise fills from the _account* cache. Without a selection it does nothing.
    /// </summary>
    private void ApplyDetailKpis()
    {
        if (SelectedPortfolio is null) return;
        DetailSubtitle = SelectedPortfolio.TypeLabel + " · " + SelectedPortfolio.BaseCurrency;
        SummaryText = DetailSubtitle;
        InstrumentsNetKpi = SelectedPortfolio.PositionsText;
        CashKpi = SelectedPortfolio.CashText;
        PlKpi = SelectedPortfolio.PlText;
        PlTone = SelectedPortfolio.PlTone;
        // In detail mode the cash tone is always neutral, while the account view takes it from the
        // sign of the total cash.
        CashTone = "neutral";
        InstrumentsNetHint = string.Empty;
        CashHint = string.Empty;
        PlHint = "wynik portfela";
        PortfoliosHint = string.Empty;
        OnPropertyChanged(nameof(DetailTypeBadge));
        OnPropertyChanged(nameof(DetailCurrency));
        OnPropertyChanged(nameof(ShowKpiPortfoliosCard));
        OnPropertyChanged(nameof(ShowBondValueKpis));
        OnPropertyChanged(nameof(ShowInstrumentsNetKpi));
        OnPropertyChanged(nameof(PositionsPriceColumnHeader));
        OnPropertyChanged(nameof(PositionsValueColumnHeader));
        UpdatePositionsSummary();
        UpdateBondValueKpis();
        OnPropertyChanged(nameof(CashBalanceLabel));
        OnPropertyChanged(nameof(ShowPositionAvgColumn));
    }

    /// <summary>
    /// Copies the cached _account* values back into the shared KPI properties and clears the bond
    /// KPIs and detail subtitle that only detail mode shows.
    /// </summary>
    private void RestoreAccountKpis()
    {
        // Keep the overview cards visible after returning from portfolio detail.
        SummaryText = _accountSummaryText;
        InstrumentsNetKpi = "—";
        NavKpi = _accountNavKpi;
        CashKpi = _accountCashKpi;
        PlKpi = _accountPlKpi;
        PlTone = _accountPlTone;
        CashTone = _accountCashTone;
        PortfoliosCountKpi = _accountPortfoliosCountKpi;
        InstrumentsNetHint = string.Empty;
        CashHint = _accountCashHint;
        PlHint = _accountPlHint;
        PortfoliosHint = _accountPortfoliosHint;
        ClearBondValueKpis();
        DetailSubtitle = string.Empty;
        OnPropertyChanged(nameof(ShowKpiPortfoliosCard));
        OnPropertyChanged(nameof(ShowOverviewNavKpi));
        OnPropertyChanged(nameof(ShowBondValueKpis));
        OnPropertyChanged(nameof(ShowInstrumentsNetKpi));
        OnPropertyChanged(nameof(PositionsPriceColumnHeader));
        OnPropertyChanged(nameof(PositionsValueColumnHeader));
        OnPropertyChanged(nameof(DetailTypeBadge));
        OnPropertyChanged(nameof(DetailCurrency));
    }

    /// <summary>
    /// Rebuilds VisiblePortfolios from the full Portfolios list: first by active status, then by
    /// the trimmed search text against name, type label, badge, description and account type,
    /// ignoring case.
    /// </summary>
    private void RefreshVisiblePortfolios()
    {
        VisiblePortfolios.Clear();

        var query = PortfolioSearchText?.Trim() ?? string.Empty;
        IEnumerable<PortfolioRowVm> visible = Portfolios;

        visible = PortfolioStatusFilter switch
        {
            InvestPortfolioStatusFilter.Active => visible.Where(p => p.IsActiveStatus),
            InvestPortfolioStatusFilter.Inactive => visible.Where(p => !p.IsActiveStatus),
            _ => visible
        };

        // A query that is empty or only whitespace applies no text filter, so only the status
        // filter limits the list.
        if (!string.IsNullOrWhiteSpace(query))
        {
            visible = visible.Where(p =>
                p.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || p.TypeLabel.Contains(query, StringComparison.OrdinalIgnoreCase)
                || p.TypeBadge.Contains(query, StringComparison.OrdinalIgnoreCase)
                || p.TypeDescription.Contains(query, StringComparison.OrdinalIgnoreCase)
                || p.AccountType.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        foreach (var portfolio in visible)
            VisiblePortfolios.Add(portfolio);

        NotifyPortfolioFilterState();
    }

    /// <summary>
    /// Resets the search text and sets the status filter back to All.
    /// </summary>
    private void ClearPortfolioFilters()
    {
        PortfolioSearchText = string.Empty;
        PortfolioStatusFilter = InvestPortfolioStatusFilter.All;
    }

    private void ClearInstrumentFilters()
    {
        InstrumentSearchText = string.Empty;
        InstrumentMarketFilter = string.Empty;
        InstrumentCurrencyFilter = string.Empty;
        // The cleared state still shows only active instruments, not all of them.
        InstrumentActivityFilter = InvestInstrumentActivityFilter.Active;
    }

    /// <summary>
    /// Each call takes a new version number, waits 250 ms and applies the filter only if no later
    /// call has changed the version in the meantime. For three keystrokes within 250 ms, only the
    /// third call filters, and it goes back to the first page.
    /// </summary>
    private async Task DebounceInstrumentFilterAsync()
    {
        var version = Interlocked.Increment(ref _instrumentFilterVersion);
        await Task.Delay(250);
        if (version != Volatile.Read(ref _instrumentFilterVersion))
            return;
        ApplyInstrumentFilter(resetPage: true);
    }

    /// <summary>
    /// Builds the market and currency filter choices from all instruments, not only the visible
    /// ones. Blank values are skipped, duplicates that differ only in case are merged, and the rest
    /// is sorted ignoring case.
    /// </summary>
    private void RebuildInstrumentFilterOptions()
    {
        var markets = Instruments
            .Select(i => i.Market)
            .Where(m => !string.IsNullOrWhiteSpace(m))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(m => m, StringComparer.OrdinalIgnoreCase)
            .ToList();

        InstrumentMarketOptions.Clear();
        // The empty entry comes first and means no filter, since ApplyInstrumentFilter skips a
        // blank market or currency.
        InstrumentMarketOptions.Add(string.Empty);
        foreach (var market in markets)
            InstrumentMarketOptions.Add(market);

        var currencies = Instruments
            .Select(i => i.Currency)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
            .ToList();

        InstrumentCurrencyFilterOptions.Clear();
        InstrumentCurrencyFilterOptions.Add(string.Empty);
        foreach (var currency in currencies)
            InstrumentCurrencyFilterOptions.Add(currency);
    }

    /// <summary>
    /// Filters run in order: activity, market, currency, then the search text over symbol, name and
    /// ticker. Market and currency match exactly but ignore case. Name and ticker may be null and
    /// then do not match.
    /// </summary>
    private void ApplyInstrumentFilter(bool resetPage)
    {
        var query = InstrumentSearchText?.Trim() ?? string.Empty;
        IEnumerable<InstrumentRowVm> visible = Instruments;

        visible = InstrumentActivityFilter switch
        {
            InvestInstrumentActivityFilter.Active => visible.Where(i => i.Active),
            InvestInstrumentActivityFilter.Inactive => visible.Where(i => !i.Active),
            _ => visible
        };

        if (!string.IsNullOrWhiteSpace(InstrumentMarketFilter))
        {
            visible = visible.Where(i =>
                string.Equals(i.Market, InstrumentMarketFilter, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(InstrumentCurrencyFilter))
        {
            visible = visible.Where(i =>
                string.Equals(i.Currency, InstrumentCurrencyFilter, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(query))
        {
            visible = visible.Where(i =>
                i.Symbol.Contains(query, StringComparison.OrdinalIgnoreCase)
                || (i.Name?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
                || (i.StooqTicker?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        // _filteredInstruments holds the whole filtered result, while VisibleInstruments holds
        // only the current page taken from it.
        _filteredInstruments.Clear();
        _filteredInstruments.AddRange(visible);
        InstrumentFilteredCount = _filteredInstruments.Count;

        if (resetPage)
        {
            _instrumentPageIndex = 0;
            OnPropertyChanged(nameof(InstrumentPageIndex));
        }
        else
        {
            // Without a reset, an index past the last page is moved back to it. For example, page
            // index 5 with 3 pages becomes 2. With no pages at all the index becomes 0.
            var maxIndex = InstrumentPageCount == 0 ? 0 : InstrumentPageCount - 1;
            if (_instrumentPageIndex > maxIndex)
            {
                _instrumentPageIndex = maxIndex;
                OnPropertyChanged(nameof(InstrumentPageIndex));
            }
        }

        RebuildVisibleInstrumentsPage();
        NotifyInstrumentFilterState();
        NotifyInstrumentPagingState();
    }

    /// <summary>
    /// With a page size of 20, page index 2 skips 40 rows and shows rows 41 to 60. The last page
    /// may be shorter.
    /// </summary>
    private void RebuildVisibleInstrumentsPage()
    {
        VisibleInstruments.Clear();
        if (_filteredInstruments.Count == 0)
            return;

        var skip = InstrumentPageIndex * InstrumentPageSize;
        foreach (var item in _filteredInstruments.Skip(skip).Take(InstrumentPageSize))
            VisibleInstruments.Add(item);
    }

    /// <summary>
    /// Raises change notifications for the portfolio list's computed empty-state and filter
    /// properties and refreshes whether the clear-filters command can run.
    /// </summary>
    private void NotifyPortfolioFilterState()
    {
        OnPropertyChanged(nameof(HasPortfolios));
        OnPropertyChanged(nameof(HasVisiblePortfolios));
        OnPropertyChanged(nameof(ShowPortfolioEmptyState));
        OnPropertyChanged(nameof(ShowPortfolioFilterEmptyState));
        OnPropertyChanged(nameof(HasPortfolioFilters));
        OnPropertyChanged(nameof(VisiblePortfoliosCountLabel));
        ClearPortfolioFiltersCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Does the same for the instrument list's computed state and labels and for its clear-filters
    /// command.
    /// </summary>
    private void NotifyInstrumentFilterState()
    {
        OnPropertyChanged(nameof(HasInstruments));
        OnPropertyChanged(nameof(HasVisibleInstruments));
        OnPropertyChanged(nameof(ShowInstrumentEmptyState));
        OnPropertyChanged(nameof(ShowInstrumentFilterEmptyState));
        OnPropertyChanged(nameof(HasInstrumentFilters));
        OnPropertyChanged(nameof(InstrumentMarketFilterLabel));
        OnPropertyChanged(nameof(InstrumentCurrencyFilterLabel));
        ClearInstrumentFiltersCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Refreshes the paging label, the previous/next flags and their commands after the page index
    /// or the filtered count changes.
    /// </summary>
    private void NotifyInstrumentPagingState()
    {
        OnPropertyChanged(nameof(InstrumentPageLabel));
        OnPropertyChanged(nameof(CanGoInstrumentPreviousPage));
        OnPropertyChanged(nameof(CanGoInstrumentNextPage));
        OnPropertyChanged(nameof(ShowInstrumentPaging));
        InstrumentPreviousPageCommand.NotifyCanExecuteChanged();
        InstrumentNextPageCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Chooses the Polish plural form. Exactly 1 uses one. Counts whose last digit is 2 to 4,
    /// excluding 12 to 14, use few: 3 gives "3 portfele" and 22 gives "22 portfele". All others use
    /// many: 0, 5, 12 and 21 give "portfeli".
    /// </summary>
    private static string FormatCount(int count, string one, string few, string many)
    {
        var abs = Math.Abs(count) % 100;
        var last = abs % 10;
        if (count == 1)
            return "1 " + one;
        // The pattern combinators bind before &&, so this reads as (last is 2 to 4) && (abs below
        // 10 or at least 20).
        if (last is >= 2 and <= 4 && abs is < 10 or >= 20)
            return count + " " + few;
        return count + " " + many;
    }

    /// <summary>
    /// The summary is shown only in detail mode with at least one position. The bond value KPIs are
    /// updated on both paths.
    /// </summary>
    private void UpdatePositionsSummary()
    {
        if (!IsPortfolioDetailMode || Positions.Count == 0)
        {
            PositionsSummary = string.Empty;
            UpdateBondValueKpis();
            return;
        }

        // Exactly one position gives "1 instrument". Every other count uses the "instrumentów"
        // form.
        PositionsSummary = Positions.Count == 1
            ? "1 instrument"
            : Positions.Count + " instrumentów";
        UpdateBondValueKpis();
    }
}
