/*
 * Filters, orders and formats the investment screen's detail lists, and builds live previews and
 * validation for its entry forms. The source collections Transactions, Dividends, CashMovements
 * and PerformanceRows are filtered into the matching Visible* collections. Each refresh raises
 * change notifications for the count labels and Has* flags that depend on those collections.
 * RefreshDetailListFilters rebuilds the period and year options from the dates found in the data,
 * resets any selected key that is no longer offered, re-notifies the selections and then refilters
 * every list. It reads the current source collections, so it has to run again after they change.
 * The remaining methods turn raw form strings into preview texts, tones and per-field errors for
 * transactions, cash movements and bond events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using NorlaVia.Application.Invest;
using NorlaVia.Desktop.Ui;

namespace NorlaVia.Desktop.ViewModels;

public sealed partial class InvestViewModel
{
    /// <summary>
    /// Exposes CashPeriodKey as an option object for a selector. The getter returns the option
    /// whose Value equals the key, falls back to the first option, and returns null only when the
    /// list is empty. The setter ignores null, so clearing the selector leaves the key unchanged.
    /// </summary>
    public CodeLabelVm SelectedCashPeriodOption
    {
        get => CashPeriodOptions.FirstOrDefault(o => o.Value == CashPeriodKey)
               ?? CashPeriodOptions.FirstOrDefault() ?? null!;
        set { if (value is not null) CashPeriodKey = value.Value; }
    }

    public InvestPerformanceStatusFilter PerformanceStatusFilter
    {
        get => _performanceStatusFilter;
        set
        {
            // Side effects run only when the value actually changes. The selector option is
            // re-notified, and the performance list is refiltered at once.
            if (SetProperty(ref _performanceStatusFilter, value))
            {
                OnPropertyChanged(nameof(SelectedPerformanceStatusOption));
                RefreshVisiblePerformanceRows();
            }
        }
    }

    public CodeLabelVm? SelectedPerformanceStatusOption
    {
        // The match is on the enum member name, so option Values must stay equal to
        // InvestPerformanceStatusFilter member names. A filter with no matching option yields
        // null.
        get => PerformanceStatusOptions.FirstOrDefault(
            o => o.Value == PerformanceStatusFilter.ToString());
        set
        {
            if (value is null)
                return;
            // A value that does not parse to the enum is ignored, and the current filter stays in
            // place.
            if (Enum.TryParse<InvestPerformanceStatusFilter>(value.Value, out var filter))
                PerformanceStatusFilter = filter;
        }
    }

    /// <summary>
    /// Uses the singular form only for exactly one row, and the other form for everything else. For
    /// example, 0 gives "0 operacji" and 3 gives "3 operacji".
    /// </summary>
    public string TransactionsCountLabel =>
        VisibleTransactions.Count == 1 ? "1 operacja" : $"{VisibleTransactions.Count} operacji";

    public string DividendsCountLabel =>
        VisibleDividends.Count == 1 ? "1 wypłata" : $"{VisibleDividends.Count} wypłat";

    /// <summary>
    /// Mirrors CashKpi. RefreshVisibleCashMovements raises its change notification, so the label is
    /// re-read after each cash refilter.
    /// </summary>
    public string CashBalanceLabel => CashKpi;

    public string PerformanceCountLabel =>
        VisiblePerformanceRows.Count == 1
            ? "1 instrument"
            : $"{VisiblePerformanceRows.Count} instrumentów";

    public bool HasVisibleTransactions => VisibleTransactions.Count > 0;

    public bool HasVisibleDividends => VisibleDividends.Count > 0;

    public bool HasVisibleCashMovements => VisibleCashMovements.Count > 0;

    public bool HasVisiblePerformanceRows => VisiblePerformanceRows.Count > 0;

    /// <summary>
    /// These time-series display values are read-only from outside. ApplyTimeseriesMetrics writes
    /// them, and each write raises a notification through SetProperty only when the value differs.
    /// </summary>
    public string TimeseriesPortfolioValueText
    {
        get => _timeseriesPortfolioValueText;
        private set => SetProperty(ref _timeseriesPortfolioValueText, value);
    }

    public string TimeseriesValueChangeText
    {
        get => _timeseriesValueChangeText;
        private set => SetProperty(ref _timeseriesValueChangeText, value);
    }

    public string TimeseriesPlText
    {
        get => _timeseriesPlText;
        private set => SetProperty(ref _timeseriesPlText, value);
    }

    public string TimeseriesValueChangeTone
    {
        get => _timeseriesValueChangeTone;
        private set => SetProperty(ref _timeseriesValueChangeTone, value);
    }

    public string TimeseriesPlTone
    {
        get => _timeseriesPlTone;
        private set => SetProperty(ref _timeseriesPlTone, value);
    }

    public bool HasTimeseriesData
    {
        get => _hasTimeseriesData;
        private set => SetProperty(ref _hasTimeseriesData, value);
    }

    public string TimeseriesEmptyMessage
    {
        get => _timeseriesEmptyMessage;
        private set => SetProperty(ref _timeseriesEmptyMessage, value);
    }

    /// <summary>
    /// Depends on IsBondPortfolioSelected. No notification for this property is raised in this part
    /// of the class.
    /// </summary>
    public bool ShowPositionAvgColumn => !IsBondPortfolioSelected;

    /// <summary>
    /// The Count checks make this idempotent: each option list is filled only while it is empty, so
    /// repeated calls never add duplicates. The first Value of each list is the no-filter choice.
    /// </summary>
    private void EnsureDetailFilterOptionsInitialized()
    {
        if (TransactionSideFilterOptions.Count == 0)
        {
            TransactionSideFilterOptions.Add(new CodeLabelVm("All", "Wszystkie"));
            TransactionSideFilterOptions.Add(new CodeLabelVm("Buy", "Kupno"));
            TransactionSideFilterOptions.Add(new CodeLabelVm("Sell", "Sprzedaż"));
        }

        if (CashTypeFilterOptions.Count == 0)
        {
            CashTypeFilterOptions.Add(new CodeLabelVm("All", "Wszystkie"));
            CashTypeFilterOptions.Add(new CodeLabelVm("Deposit", "Wpłata"));
            CashTypeFilterOptions.Add(new CodeLabelVm("Withdraw", "Wypłata"));
        }

        if (PerformanceStatusOptions.Count == 0)
        {
            // "Open" and "Closed" must match InvestPerformanceStatusFilter member names, because
            // SelectedPerformanceStatusOption parses these Values with Enum.TryParse.
            PerformanceStatusOptions.Add(new CodeLabelVm("All", "Wszystkie pozycje"));
            PerformanceStatusOptions.Add(new CodeLabelVm("Open", "Otwarte"));
            PerformanceStatusOptions.Add(new CodeLabelVm("Closed", "Zamknięte"));
        }
    }

    /// <summary>
    /// Options are guaranteed to exist before anything reads them. The period and year lists are
    /// then rebuilt from the years present in the current data.
    /// </summary>
    private void RefreshDetailListFilters()
    {
        EnsureDetailFilterOptionsInitialized();

        // The keys are passed by ref to their backing fields, so a reset bypasses the property
        // setters. No notification or refilter fires from it, which is why both are done
        // explicitly below.
        RebuildPeriodOptions(
            TransactionPeriodOptions,
            Transactions.Select(t => t.TradeDate.Year),
            ref _transactionPeriodKey);

        RebuildPeriodOptions(
            CashPeriodOptions,
            CashMovements.Select(c => c.MovementDate.Year),
            ref _cashPeriodKey);

        RebuildYearOptions(
            DividendYearOptions,
            Dividends.Select(d => d.PayDate.Year),
            ref _dividendYearKey);

        // The option lists were just cleared and refilled, so every selector is re-notified. Each
        // one can then re-resolve its selected option against the new items.
        OnPropertyChanged(nameof(SelectedTransactionPeriodOption));
        OnPropertyChanged(nameof(SelectedCashPeriodOption));
        OnPropertyChanged(nameof(SelectedDividendYearOption));
        OnPropertyChanged(nameof(SelectedTransactionSideOption));
        OnPropertyChanged(nameof(SelectedCashTypeOption));
        OnPropertyChanged(nameof(SelectedPerformanceStatusOption));

        // Refiltering runs last, because the period keys may have been reset above.
        RefreshVisibleTransactions();
        RefreshVisibleDividends();
        RefreshVisibleCashMovements();
        RefreshVisiblePerformanceRows();
    }

    /// <summary>
    /// Rebuilds a period selector with "all", "12m" and one entry per distinct year, newest first.
    /// For example, trade years 2022, 2024 and 2024 give all, 12m, 2024, 2022.
    /// </summary>
    private static void RebuildPeriodOptions(
        ObservableCollection<CodeLabelVm> target,
        IEnumerable<int> years,
        ref string selectedKey)
    {
        var yearsList = years.Distinct().OrderByDescending(y => y).ToList();
        target.Clear();
        target.Add(new CodeLabelVm("all", "Wszystkie"));
        target.Add(new CodeLabelVm("12m", "Ostatnie 12 miesięcy"));
        foreach (var y in yearsList)
            target.Add(new CodeLabelVm(y.ToString(Inv), y.ToString(Inv)));

        // "all" and "12m" are always present, so only a year key can go missing. A key of 2023 in
        // the example above would fall back to "12m".
        var current = selectedKey;
        if (!target.Any(o => o.Value == current))
            selectedKey = "12m";
    }

    /// <summary>
    /// Works like RebuildPeriodOptions but offers no rolling-window entry. An empty Value stands
    /// for all years, and a vanished year key is reset to empty.
    /// </summary>
    private static void RebuildYearOptions(
        ObservableCollection<CodeLabelVm> target,
        IEnumerable<int> years,
        ref string selectedKey)
    {
        var yearsList = years.Distinct().OrderByDescending(y => y).ToList();
        target.Clear();
        target.Add(new CodeLabelVm(string.Empty, "Wszystkie lata"));
        foreach (var y in yearsList)
            target.Add(new CodeLabelVm(y.ToString(Inv), y.ToString(Inv)));

        var current = selectedKey;
        if (!target.Any(o => o.Value == current))
            selectedKey = string.Empty;
    }

    /// <summary>
    /// Clears and refills the collection in place rather than replacing it. Rows are shown newest
    /// trade date first, and Id breaks ties between rows on the same date.
    /// </summary>
    private void RefreshVisibleTransactions()
    {
        VisibleTransactions.Clear();
        foreach (var row in Transactions.Where(MatchesTransactionFilter)
                     .OrderByDescending(t => t.TradeDate)
                     .ThenByDescending(t => t.Id))
        {
            VisibleTransactions.Add(row);
        }

        OnPropertyChanged(nameof(TransactionsCountLabel));
        OnPropertyChanged(nameof(HasVisibleTransactions));
    }

    private void RefreshVisibleDividends()
    {
        VisibleDividends.Clear();
        foreach (var row in Dividends.Where(MatchesDividendFilter)
                     .OrderByDescending(d => d.PayDate)
                     .ThenByDescending(d => d.Id))
        {
            VisibleDividends.Add(row);
        }

        OnPropertyChanged(nameof(DividendsCountLabel));
        OnPropertyChanged(nameof(HasVisibleDividends));
    }

    private void RefreshVisibleCashMovements()
    {
        VisibleCashMovements.Clear();
        foreach (var row in CashMovements.Where(MatchesCashFilter)
                     .OrderByDescending(c => c.MovementDate)
                     .ThenByDescending(c => c.Id))
        {
            VisibleCashMovements.Add(row);
        }

        // Unlike the other lists, no count label is notified here. The cash balance label is
        // re-read instead.
        OnPropertyChanged(nameof(HasVisibleCashMovements));
        OnPropertyChanged(nameof(CashBalanceLabel));
    }

    /// <summary>
    /// Performance rows keep the source order; only the status filter applies.
    /// </summary>
    private void RefreshVisiblePerformanceRows()
    {
        VisiblePerformanceRows.Clear();
        foreach (var row in PerformanceRows.Where(MatchesPerformanceFilter))
            VisiblePerformanceRows.Add(row);

        OnPropertyChanged(nameof(PerformanceCountLabel));
        OnPropertyChanged(nameof(HasVisiblePerformanceRows));
    }

    /// <summary>
    /// All checks must pass. The search, side and period conditions are combined with AND.
    /// </summary>
    private bool MatchesTransactionFilter(TxnRowVm row)
    {
        // The search text is trimmed and matched as a case-insensitive substring of either the
        // symbol or the instrument name. Blank or whitespace-only text disables the search.
        if (!string.IsNullOrWhiteSpace(TransactionSearchText) &&
            !row.Symbol.Contains(TransactionSearchText.Trim(), StringComparison.OrdinalIgnoreCase) &&
            !row.InstrumentName.Contains(TransactionSearchText.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The All filter skips both side checks. Buy and Sell compare row.Side with "BUY" and
        // "SELL" ignoring case, so any other side value is excluded by both.
        if (TransactionSideFilter == InvestTxnSideFilter.Buy &&
            !string.Equals(row.Side, "BUY", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (TransactionSideFilter == InvestTxnSideFilter.Sell &&
            !string.Equals(row.Side, "SELL", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return MatchesPeriod(row.TradeDate, TransactionPeriodKey);
    }

    /// <summary>
    /// Uses the same search rule as transactions, plus an optional calendar-year filter on PayDate.
    /// </summary>
    private bool MatchesDividendFilter(DivRowVm row)
    {
        if (!string.IsNullOrWhiteSpace(DividendSearchText) &&
            !row.Symbol.Contains(DividendSearchText.Trim(), StringComparison.OrdinalIgnoreCase) &&
            !row.InstrumentName.Contains(DividendSearchText.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // An empty key means all years. A key that does not parse as an integer rejects every row.
        if (!string.IsNullOrWhiteSpace(DividendYearKey) &&
            (!int.TryParse(DividendYearKey, out var year) ||
             row.PayDate.Year != year))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Cash rows have no text search. Only the movement type and the period are checked.
    /// </summary>
    private bool MatchesCashFilter(CashRowVm row)
    {
        if (CashTypeFilter == InvestCashTypeFilter.Deposit &&
            !string.Equals(row.MovementType, "DEPOSIT", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (CashTypeFilter == InvestCashTypeFilter.Withdraw &&
            !string.Equals(row.MovementType, "WITHDRAW", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return MatchesPeriod(row.MovementDate, CashPeriodKey);
    }

    private bool MatchesPerformanceFilter(PerformanceRowVm row)
    {
        return PerformanceStatusFilter switch
        {
            InvestPerformanceStatusFilter.Open => !row.IsClosed,
            InvestPerformanceStatusFilter.Closed => row.IsClosed,
            _ => true
        };
    }

    /// <summary>
    /// Returns true for a blank key or "all", true for "12m" when the date falls inside the rolling
    /// window, and true for a numeric key when the calendar year matches. Any other key matches
    /// nothing.
    /// </summary>
    private static bool MatchesPeriod(DateOnly date, string periodKey)
    {
        if (string.IsNullOrWhiteSpace(periodKey) || periodKey == "all")
            return true;

        if (periodKey == "12m")
        {
            // The cutoff is today minus 12 months, and it is inclusive. AddMonths clamps the day
            // to the end of a shorter month, so the 31st maps to that month's last day.
            var cutoff = DateOnly.FromDateTime(DateTime.Today.AddMonths(-12));
            return date >= cutoff;
        }

        return int.TryParse(periodKey, out var year) && date.Year == year;
    }

    /// <summary>
    /// Sets every time-series display value from the first and last points of a series. It also
    /// clears the empty-state message.
    /// </summary>
    private void ApplyTimeseriesMetrics(
        decimal firstNav,
        decimal lastNav,
        decimal lastPl,
        int pointCount,
        string contextLabel)
    {
        // Shows the change as the last NAV minus the first NAV. For example, first 10000 and last
        // 10500 give a change of 500, shown with a "+" sign and the positive tone.
        var change = lastNav - firstNav;
        TimeseriesPortfolioValueText = Money(lastNav);
        TimeseriesValueChangeText = MoneySigned(change);
        TimeseriesPlText = MoneySigned(lastPl);
        TimeseriesValueChangeTone = UiTone.FromSigned(change);
        TimeseriesPlTone = UiTone.FromSigned(lastPl);
        // Any non-zero point count counts as data; zero points sets the flag to false.
        HasTimeseriesData = pointCount > 0;
        TimeseriesEmptyMessage = string.Empty;
        // A blank context label drops the prefix and its separator. Otherwise the summary reads
        // label · count.
        TimeseriesSummary = string.IsNullOrWhiteSpace(contextLabel)
            ? $"{pointCount} punktów historii"
            : $"{contextLabel} · {pointCount} punktów historii";
    }

    /// <summary>
    /// Formats with N2 using the Pl provider and always appends " PLN", whatever currency the value
    /// is in.
    /// </summary>
    private static string Money(decimal value) =>
        value.ToString("N2", Pl) + " PLN";

    /// <summary>
    /// Formats the absolute value so the provider adds no sign of its own, then prefixes "+" for
    /// positive values or the "−" minus character for negative ones. Zero gets no sign. For
    /// example, -12.5 becomes "−" followed by 12.5 in N2 form and " PLN".
    /// </summary>
    private static string MoneySigned(decimal value)
    {
        var abs = Math.Abs(value).ToString("N2", Pl) + " PLN";
        return value > 0 ? "+" + abs : value < 0 ? "−" + abs : abs;
    }

    private static string PortfolioIconGlyph(string accountType)
    {
        // A null account type is canonicalised as an empty string. It therefore falls through to
        // the default glyph unless Canonical maps the empty string elsewhere.
        var canonical = InvestAccountTypes.Canonical(accountType ?? string.Empty);
        return canonical switch
        {
            "IKE" or "IKZE" or "OIPE"
                or "IKZE-JDG" => "\uE72E",
            "OBLIGACJE" => "\uE8C7",
            "PPK" or "OFE" => "\uE825",
            "CRYPTO" => "\uE774",
            _ => "\uE8AB"
        };
    }

    /// <summary>
    /// Maps a canonical account type to a short badge text; "IKZE-JDG" is shown as plain "IKZE".
    /// Unknown types fall back to AccountTypeLabel, which receives the original, non-canonical
    /// value.
    /// </summary>
    private static string PortfolioTypeBadge(string accountType)
    {
        var canonical = InvestAccountTypes.Canonical(accountType ?? string.Empty);
        return canonical switch
        {
            "IKE" => "IKE",
            "IKZE" => "IKZE",
            "IKZE-JDG" => "IKZE",
            "OIPE" => "OIPE",
            "OBLIGACJE" => "Obligacje",
            "PPK" => "PPK",
            "OFE" => "OFE",
            "CRYPTO" => "Crypto",
            "BROKER" => "Broker",
            _ => AccountTypeLabel(accountType)
        };
    }

    /// <summary>
    /// Recomputes the transaction form preview from the raw text fields on each call. It sets the
    /// settlement label, the instrument value, the fee and the settlement amount.
    /// </summary>
    private void NotifyTransactionSummary()
    {
        try
        {
            var qty = ParseLong(TQty);
            var price = ParseDec(TPrice);
            // A blank fee is treated as "0", and an unparsable fee also becomes 0. A bad fee
            // therefore never hides the summary.
            var fee = ParseDec(string.IsNullOrWhiteSpace(TFee) ? "0" : TFee) ?? 0m;
            var currency = string.IsNullOrWhiteSpace(TCurrency) ? "PLN" : TCurrency.Trim().ToUpperInvariant();
            var isSell = string.Equals(TSide, "SELL", StringComparison.OrdinalIgnoreCase);

            TSettlementLabel = isSell ? "Wpływ netto" : "Do zapłaty";
            // The summary needs both a quantity and a price above zero. Otherwise all three
            // amounts show a dash, while the settlement label still follows the side.
            HasTransactionSummary = qty is > 0 && price is > 0;
            if (!HasTransactionSummary)
            {
                TInstrumentValueText = "—";
                TFeeSummaryText = "—";
                TSettlementAmountText = "—";
                return;
            }

            // Multiplies the long quantity by the decimal price. For example, 10 × 25.5 = 255;
            // with a fee of 3 a buy settles at 258 and a sell at 252.
            var instrumentValue = qty!.Value * price!.Value;
            // A negative fee is clamped to 0, so it can never lower a buy total or raise a sell's
            // net proceeds.
            var normalizedFee = fee < 0 ? 0m : fee;
            var settlement = isSell ? instrumentValue - normalizedFee : instrumentValue + normalizedFee;
            TInstrumentValueText = FormatMoney(instrumentValue, currency);
            TFeeSummaryText = FormatMoney(normalizedFee, currency);
            TSettlementAmountText = FormatMoney(settlement, currency);
        }
        catch
        {
            // Any exception, for example a decimal overflow in the multiplication, resets the
            // preview to the no-summary state instead of propagating.
            HasTransactionSummary = false;
            TInstrumentValueText = "—";
            TFeeSummaryText = "—";
            TSettlementAmountText = "—";
        }
    }

    /// <summary>
    /// Builds the cash form's one-line impact preview from the amount, currency and movement type.
    /// </summary>
    private void NotifyCashImpact()
    {
        try
        {
            var amount = ParseDec(CAmount);
            var currency = string.IsNullOrWhiteSpace(CCurrency) ? string.Empty : CCurrency.Trim().ToUpperInvariant();
            var type = (CType ?? string.Empty).Trim().ToUpperInvariant();

            // ADJUST accepts any non-zero amount, including negative ones. Every other type needs
            // a strictly positive amount.
            var hasAmount = type == "ADJUST"
                ? amount is not null && amount.Value != 0m
                : amount is > 0m;

            // Without a usable amount or a currency, the preview is hidden. Tone and icon keep
            // their last values, but the cleared text and the false flag hide them.
            if (!hasAmount || string.IsNullOrWhiteSpace(currency))
            {
                HasCashImpact = false;
                CashImpactText = string.Empty;
                return;
            }

            var formatted = FormatMoney(amount!.Value, currency);

            switch (type)
            {
                case "DEPOSIT":
                    CashImpactText = $"Saldo gotówki zwiększy się o {formatted}.";
                    CashImpactTone = "success";
                    CashImpactIconGlyph = "\uE74B";
                    break;
                case "WITHDRAW":
                    CashImpactText = $"Saldo gotówki zmniejszy się o {formatted}.";
                    CashImpactTone = "warning";
                    CashImpactIconGlyph = "\uE74A";
                    break;
                case "ADJUST":
                    CashImpactText = $"Saldo gotówki zostanie skorygowane o {formatted}.";
                    // A negative adjustment gets the warning tone; a positive one gets info. The
                    // formatted amount keeps its sign from the Pl provider.
                    CashImpactTone = amount.Value < 0m ? "warning" : "info";
                    CashImpactIconGlyph = "\uE713";
                    break;
                // An unknown movement type hides the preview even when the amount and currency are
                // valid.
                default:
                    HasCashImpact = false;
                    CashImpactText = string.Empty;
                    return;
            }

            HasCashImpact = true;
        }
        catch
        {
            HasCashImpact = false;
            CashImpactText = string.Empty;
        }
    }

    /// <summary>
    /// The quantity field is shown only for bond event types that move units: a purchase execution
    /// and the two quantity-based redemptions.
    /// </summary>
    private void UpdateShowBondQuantity()
    {
        var type = (BType ?? string.Empty).Trim().ToUpperInvariant();
        ShowBondQuantity = type == "BUY_EXEC"
                           || type == "REDEEM_EARLY_QTY"
                           || type == "REDEEM_MATURITY_QTY";
    }

    /// <summary>
    /// Builds the bond form's effect preview. The status is checked first, so PENDING and CANCELLED
    /// show a fixed message even when no amount or currency is entered.
    /// </summary>
    private void NotifyBondEffect()
    {
        try
        {
            var status = (BStatus ?? string.Empty).Trim().ToUpperInvariant();
            if (status == "PENDING")
            {
                BondEffectText = "Zdarzenie oczekujące nie zmieni pozycji ani gotówki do czasu realizacji.";
                BondEffectTone = "info";
                HasBondEffect = true;
                return;
            }

            if (status == "CANCELLED")
            {
                BondEffectText = "Anulowane zdarzenie nie wpłynie na pozycję ani rozliczenia.";
                BondEffectTone = "neutral";
                HasBondEffect = true;
                return;
            }

            // Every other status needs a parsed amount and a currency before any text is shown.
            var amount = ParseDec(BAmount);
            var currency = string.IsNullOrWhiteSpace(BCurrency) ? string.Empty : BCurrency.Trim().ToUpperInvariant();
            if (amount is null || string.IsNullOrWhiteSpace(currency))
            {
                HasBondEffect = false;
                BondEffectText = string.Empty;
                return;
            }

            var formatted = FormatMoney(amount.Value, currency);
            var type = (BType ?? string.Empty).Trim().ToUpperInvariant();
            var qty = ParseLong(BQty);

            // A REALIZED purchase with a non-negative quantity reports the position increase. A
            // quantity of 0 passes this check.
            if (status == "REALIZED"
                && type == "BUY_EXEC"
                && qty is not null
                && qty.Value >= 0)
            {
                BondEffectText = $"Po zapisaniu pozycja zwiększy się o {qty.Value.ToString("N0", Pl)} szt., a kwota {formatted} zostanie rozliczona.";
                BondEffectTone = "success";
                HasBondEffect = true;
                return;
            }

            if (status == "REALIZED"
                && (type == "REDEEM_EARLY_QTY" || type == "REDEEM_MATURITY_QTY")
                && qty is not null
                && qty.Value >= 0)
            {
                BondEffectText = $"Po zapisaniu pozycja zmniejszy się o {qty.Value.ToString("N0", Pl)} szt., a kwota {formatted} zostanie rozliczona.";
                BondEffectTone = "warning";
                HasBondEffect = true;
                return;
            }

            // Any other combination falls through to a generic message with the amount only. That
            // includes a REALIZED event whose quantity is missing or negative.
            BondEffectText = $"Zdarzenie zostanie zapisane na kwotę {formatted}.";
            BondEffectTone = "info";
            HasBondEffect = true;
        }
        catch
        {
            // Any exception hides the preview instead of propagating.
            HasBondEffect = false;
            BondEffectText = string.Empty;
        }
    }

    /// <summary>
    /// Resets every bond field error so that a new validation pass starts clean. Stale messages
    /// from an earlier attempt do not remain.
    /// </summary>
    private void ClearBondFieldErrors()
    {
        BPortfolioFieldError = null;
        BInstrumentFieldError = null;
        BTypeFieldError = null;
        BStatusFieldError = null;
        BDateFieldError = null;
        BQtyFieldError = null;
        BAmountFieldError = null;
        BCurrencyFieldError = null;
    }

    /// <summary>
    /// Checks every field rather than stopping at the first error, so the user sees all messages at
    /// once. firstInvalid keeps only the first failure in field order; it is returned as the focus
    /// target, or BAmount when everything is valid.
    /// </summary>
    private bool TryValidateBondEvent(out string focusField)
    {
        ClearBondFieldErrors();
        string? firstInvalid = null;

        if (BPortfolio is null)
        {
            BPortfolioFieldError = "Wybierz portfel.";
            firstInvalid ??= nameof(BPortfolio);
        }

        if (BInstrument is null)
        {
            BInstrumentFieldError = "Wybierz instrument.";
            firstInvalid ??= nameof(BInstrument);
        }

        var type = (BType ?? string.Empty).Trim().ToUpperInvariant();
        // The type must be in BondEventTypes.All, with "ORDER_BUY" accepted in addition to that
        // list. Both type and status are upper-cased and trimmed before the lookup.
        if (string.IsNullOrWhiteSpace(type) || (!BondEventTypes.All.Contains(type) && type != "ORDER_BUY"))
        {
            BTypeFieldError = "Wybierz typ zdarzenia.";
            firstInvalid ??= nameof(BType);
        }

        var status = (BStatus ?? string.Empty).Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(status) || !BondEventStatuses.All.Contains(status))
        {
            BStatusFieldError = "Wybierz status.";
            firstInvalid ??= nameof(BStatus);
        }

        if (ParseDate(BDate) is null)
        {
            BDateFieldError = "Podaj datę zdarzenia.";
            firstInvalid ??= nameof(BDate);
        }

        // The quantity is optional. When present, it must parse with the Inv provider as an
        // integer of zero or more, so "-1" and "1.5" both fail.
        if (!string.IsNullOrWhiteSpace(BQty)
            && (!long.TryParse(BQty.Trim(), System.Globalization.NumberStyles.Integer, Inv, out var qty) || qty < 0))
        {
            BQtyFieldError = "Liczba musi być nieujemną liczbą całkowitą.";
            firstInvalid ??= nameof(BQty);
        }

        var amount = ParseDec(BAmount);
        if (amount is null)
        {
            BAmountFieldError = "Podaj kwotę.";
            firstInvalid ??= nameof(BAmount);
        }

        if (string.IsNullOrWhiteSpace(BCurrency))
        {
            BCurrencyFieldError = "Podaj walutę.";
            firstInvalid ??= nameof(BCurrency);
        }

        focusField = firstInvalid ?? nameof(BAmount);
        return firstInvalid is null;
    }

    /// <summary>
    /// Picks where to put focus without validating: the first empty selector of portfolio or
    /// instrument, otherwise the amount field.
    /// </summary>
    private string ResolveBondFocusTarget()
    {
        if (BPortfolio is null)
            return nameof(BPortfolio);
        if (BInstrument is null)
            return nameof(BInstrument);

        return nameof(BAmount);
    }

    /// <summary>
    /// Unlike Money, this takes the currency code as given and does not add a sign for positive
    /// values.
    /// </summary>
    private static string FormatMoney(decimal amount, string currency) =>
        amount.ToString("N2", Pl) + " " + currency;

    /// <summary>
    /// Resets all transaction field errors, in the same way as the bond and cash variants.
    /// </summary>
    private void ClearTxnFieldErrors()
    {
        TPortfolioFieldError = null;
        TInstrumentFieldError = null;
        TDateFieldError = null;
        TQtyFieldError = null;
        TPriceFieldError = null;
        TFeeFieldError = null;
        TCurrencyFieldError = null;
    }

    /// <summary>
    /// Resets all cash field errors.
    /// </summary>
    private void ClearCashFieldErrors()
    {
        CPortfolioFieldError = null;
        CTypeFieldError = null;
        CDateFieldError = null;
        CAmountFieldError = null;
        CCurrencyFieldError = null;
    }
}
