/*
 * Validates and parses the transaction and cash-operation form inputs, maps account-type codes to
 * Polish labels, and fills the currency list. It also runs the position-loss alert panel and the
 * tax-wrapper panel (limits, PIT, Belka). The two validators set one error string per invalid
 * field and report the first failing field so the view can move focus there. The Parse helpers
 * return null on bad text, while the Require helpers throw InvestValidationException tagged with a
 * field name. Alert data is cached in _activePositionLossAlerts, and the banner, the alerts-tab
 * rows and the per-position badges are all rebuilt from that cache.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Invest;
using NorlaVia.Desktop.Ui;
using NorlaVia.Desktop.Views;

namespace NorlaVia.Desktop.ViewModels;

public sealed partial class InvestViewModel : ObservableObject
{
    /// <summary>
    /// Runs every check even after one fails, so all invalid fields show their errors together.
    /// Returns true only when none of the seven error properties is set. The out value is the first
    /// failing field in form order (portfolio, instrument, date, quantity, price, fee, currency),
    /// or TQty when everything passes.
    /// </summary>
    private bool TryValidateTransaction(out string focusField)
    {
        // Runs before any check because the result is read back from these error properties, so
        // they must reflect only this pass.
        ClearTxnFieldErrors();

        if (TPortfolio is null)
        {
            TPortfolioFieldError = "Wybierz portfel.";
        }

        if (TInstrument is null)
        {
            TInstrumentFieldError = "Wybierz instrument.";
        }

        if (!ParseDate(TDate).HasValue)
        {
            TDateFieldError = "Podaj datę transakcji.";
        }

        var qty = ParseLong(TQty);
        // Null covers blank or non-integer text: "2.5" fails ParseLong, "0" parses but is
        // rejected, and "10" passes.
        if (qty is null or <= 0)
        {
            TQtyFieldError = "Liczba musi być dodatnią liczbą całkowitą.";
        }

        var price = ParseDec(TPrice);
        if (price is null or <= 0)
        {
            TPriceFieldError = "Cena musi być większa od zera.";
        }

        // The fee is optional. Blank text skips the check, while a given fee may be zero but must
        // parse and must not be negative.
        if (!string.IsNullOrWhiteSpace(TFee))
        {
            var fee = ParseDec(TFee);
            if (fee is null or < 0)
            {
                TFeeFieldError = "Prowizja nie może być ujemna.";
            }
        }

        if (string.IsNullOrWhiteSpace(TCurrency))
        {
            TCurrencyFieldError = "Podaj walutę.";
        }

        // Follows the same order as the checks above, so focus lands on the topmost invalid field.
        focusField = TPortfolioFieldError is not null ? nameof(TPortfolio)
            : TInstrumentFieldError is not null ? nameof(TInstrument)
            : TDateFieldError is not null ? nameof(TDate)
            : TQtyFieldError is not null ? nameof(TQty)
            : TPriceFieldError is not null ? nameof(TPrice)
            : TFeeFieldError is not null ? nameof(TFee)
            : TCurrencyFieldError is not null ? nameof(TCurrency)
            : nameof(TQty);

        return TPortfolioFieldError is null
               && TInstrumentFieldError is null
               && TDateFieldError is null
               && TQtyFieldError is null
               && TPriceFieldError is null
               && TFeeFieldError is null
               && TCurrencyFieldError is null;
    }

    /// <summary>
    /// Same pattern as the transaction validator, for cash operations. The type must be one of
    /// InvestCashTypes.All after trimming and upper-casing, and the amount rule depends on that
    /// type.
    /// </summary>
    private bool TryValidateCash(out string focusField)
    {
        ClearCashFieldErrors();

        if (CPortfolio is null)
        {
            CPortfolioFieldError = "Wybierz portfel.";
        }

        // A null CType becomes empty text, which then fails the blank check. Normalizing first
        // also lets differently cased input match the set.
        var type = (CType ?? string.Empty).Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(type) || !InvestCashTypes.All.Contains(type))
        {
            CTypeFieldError = "Wybierz typ operacji.";
        }

        if (!ParseDate(CDate).HasValue)
        {
            CDateFieldError = "Podaj datę.";
        }

        var amount = ParseDec(CAmount);
        // ADJUST accepts any nonzero amount, including negative ones. For example, -50 passes, and
        // 0 gets the zero-specific message instead of the parse message. Every other type requires
        // an amount greater than zero.
        if (string.Equals(type, "ADJUST", StringComparison.OrdinalIgnoreCase))
        {
            if (amount is null or 0)
            {
                CAmountFieldError = amount is null
                    ? "Nieprawidłowa kwota."
                    : "Kwota korekty nie może być zerowa.";
            }
        }
        else if (amount is null or <= 0)
        {
            CAmountFieldError = "Kwota musi być większa od zera.";
        }

        if (string.IsNullOrWhiteSpace(CCurrency))
        {
            CCurrencyFieldError = "Podaj walutę.";
        }

        focusField = CPortfolioFieldError is not null ? nameof(CPortfolio)
            : CTypeFieldError is not null ? nameof(CType)
            : CDateFieldError is not null ? nameof(CDate)
            : CAmountFieldError is not null ? nameof(CAmount)
            : CCurrencyFieldError is not null ? nameof(CCurrency)
            : nameof(CAmount);

        return CPortfolioFieldError is null
               && CTypeFieldError is null
               && CDateFieldError is null
               && CAmountFieldError is null
               && CCurrencyFieldError is null;
    }

    /// <summary>
    /// Chooses a focus target from the current values without validating them: an unset portfolio,
    /// then an unset instrument, then blank quantity or price text. Otherwise it returns quantity,
    /// so date, fee and currency are never chosen.
    /// </summary>
    private string ResolveTxnFocusTarget()
    {
        if (TPortfolio is null)
        {
            return nameof(TPortfolio);
        }

        if (TInstrument is null)
        {
            return nameof(TInstrument);
        }

        if (string.IsNullOrWhiteSpace(TQty))
        {
            return nameof(TQty);
        }

        if (string.IsNullOrWhiteSpace(TPrice))
        {
            return nameof(TPrice);
        }

        return nameof(TQty);
    }

    /// <summary>
    /// Both later branches return CAmount, so the result is CPortfolio only when no portfolio is
    /// selected.
    /// </summary>
    private string ResolveCashFocusTarget()
    {
        if (CPortfolio is null)
        {
            return nameof(CPortfolio);
        }

        if (string.IsNullOrWhiteSpace(CAmount))
        {
            return nameof(CAmount);
        }

        return nameof(CAmount);
    }

    /// <summary>
    /// Parses with the Inv provider and no style flags. Blank or unparsable text yields null
    /// instead of an exception, which lets the validators treat both cases the same way.
    /// </summary>
    private static DateOnly? ParseDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (DateOnly.TryParse(text.Trim(), Inv, System.Globalization.DateTimeStyles.None, out var d))
        {
            return d;
        }

        return null;
    }

    /// <summary>
    /// A missing date stays null; otherwise the date becomes a DateTime at midnight.
    /// </summary>
    private static DateTime? ToDateTime(DateOnly? value) => value?.ToDateTime(TimeOnly.MinValue);

    /// <summary>
    /// Null becomes an empty string. Otherwise the time of day is dropped and the date is formatted
    /// as yyyy-MM-dd with Inv.
    /// </summary>
    private static string ToDateText(DateTime? value) =>
        value is null ? string.Empty : DateOnly.FromDateTime(value.Value).ToString("yyyy-MM-dd", Inv);

    /// <summary>
    /// Throwing counterpart of ParseDate. The field argument is carried in the exception so callers
    /// can attach the message to the right input.
    /// </summary>
    private static DateOnly RequireDate(string? text, string field)
    {
        var d = ParseDate(text);
        if (d is null)
        {
            throw new InvestValidationException(field, "Nieprawidłowa data (YYYY-MM-DD).");
        }

        return d.Value;
    }

    /// <summary>
    /// Accepts grouped input by stripping spaces, for example "1 234,5" becomes "1234,5". Parsing
    /// is tried with the Pl provider first. Text that provider rejects gets a second try under Inv
    /// with every comma turned into a dot. Null means blank or unparsable in both attempts.
    /// </summary>
    private static decimal? ParseDec(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Non-breaking spaces are turned into ordinary spaces first so the following Replace
        // removes both kinds.
        var cleaned = text.Trim().Replace('\u00A0', ' ').Replace(" ", string.Empty);
        if (decimal.TryParse(
                cleaned,
                System.Globalization.NumberStyles.Number,
                Pl,
                out var pl))
        {
            return pl;
        }

        // Fallback for text the Pl provider rejects. Commas become dots so the Inv attempt reads
        // them as decimal separators.
        if (decimal.TryParse(cleaned.Replace(',', '.'), System.Globalization.NumberStyles.Number, Inv, out var inv))
        {
            return inv;
        }

        return null;
    }

    /// <summary>
    /// Throwing counterpart of ParseDec, used where a blank or bad amount must stop the save with a
    /// field-tagged message.
    /// </summary>
    private static decimal RequireDec(string? text, string field)
    {
        var v = ParseDec(text);
        if (v is null)
        {
            throw new InvestValidationException(field, "Nieprawidłowa kwota.");
        }

        return v.Value;
    }

    /// <summary>
    /// NumberStyles.Integer allows only surrounding whitespace and a leading sign. Group
    /// separators, decimals and values outside the long range all give null.
    /// </summary>
    private static long? ParseLong(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (long.TryParse(
                text.Trim(),
                System.Globalization.NumberStyles.Integer,
                Inv,
                out var v))
        {
            return v;
        }

        return null;
    }

    /// <summary>
    /// Unlike ParseLong, this also rejects zero and negative numbers and reports both with the same
    /// message as unparsable text.
    /// </summary>
    private static long RequireLong(string? text, string field)
    {
        if (!long.TryParse(text.Trim(), System.Globalization.NumberStyles.Integer, Inv, out var v) || v <= 0)
        {
            throw new InvestValidationException(field, "Nieprawidłowa liczba.");
        }

        return v;
    }

    /// <summary>
    /// Gives the long Polish description for a canonical account code. Codes not listed fall
    /// through to AccountTypeLabel, so an unknown type still gets the short label or its raw text.
    /// </summary>
    private static string PortfolioTypeDescription(string accountType) =>
        InvestAccountTypes.Canonical(accountType ?? string.Empty) switch
        {
            "BROKER" => "Rachunek maklerski",
            "IKE" => "Indywidualne konto emerytalne",
            "IKZE" => "Indywidualne konto zabezpieczenia emerytalnego",
            "IKZE-JDG" => "IKZE dla przedsiębiorcy",
            "OIPE" => "Ogólnoeuropejski indywidualny produkt emerytalny",
            "OBLIGACJE" => "Obligacje skarbowe",
            "PPK" => "Pracowniczy plan kapitałowy",
            "OFE" => "Otwarty fundusz emerytalny",
            "CRYPTO" => "Kryptowaluty",
            _ => AccountTypeLabel(accountType),
        };

    /// <summary>
    /// Gives short labels, several of which are the code itself. An unrecognized value returns the
    /// caller's original text rather than the canonical form, and a blank value returns an empty
    /// string.
    /// </summary>
    private static string AccountTypeLabel(string accountType) =>
        InvestAccountTypes.Canonical(accountType ?? string.Empty) switch
        {
            "BROKER" => "Rachunek maklerski",
            "IKE" => "IKE",
            "IKZE" => "IKZE",
            "OBLIGACJE" => "Obligacje skarbowe",
            "PPK" => "PPK",
            "OFE" => "OFE",
            "IKZE-JDG" => "IKZE dla przedsiębiorcy",
            "OIPE" => "OIPE",
            "CRYPTO" => "Kryptowaluty",
            _ => string.IsNullOrWhiteSpace(accountType) ? string.Empty : accountType,
        };

    /// <summary>
    /// Rebuilds CurrencyOptions from the rate service's dictionary. The four current selections are
    /// captured before the list is cleared and added back at the end, so every selected code stays
    /// in the options. Any service failure is swallowed. For example, with the schema not ready and
    /// TCurrency "usd", the options become PLN and USD.
    /// </summary>
    private async Task EnsureCurrencyOptionsSeededAsync()
    {
        var currentSelections = new[]
        {
            PCurrency,
            TCurrency,
            CCurrency,
            BCurrency,
        };

        try
        {
            // If the dictionary read fails partway, the codes already added remain and the PLN
            // fallback below does not apply.
            CurrencyOptions.Clear();
            if (await _nbpRatesService.IsSchemaReadyAsync())
            {
                foreach (var item in await _nbpRatesService.GetDictionaryAsync())
                {
                    CurrencyOptions.Add(item.Code);
                }
            }
        }
        catch
        {
        }

        if (CurrencyOptions.Count == 0)
        {
            CurrencyOptions.Add("PLN");
        }

        foreach (var value in currentSelections)
        {
            EnsureCurrencyOption(value);
        }
    }

    /// <summary>
    /// Adds the trimmed, upper-cased code only if no existing entry matches it case-insensitively,
    /// so "eur" and "EUR" never both appear.
    /// </summary>
    private void EnsureCurrencyOption(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return;
        }

        var normalized = code.Trim().ToUpperInvariant();
        if (!CurrencyOptions.Any(existing =>
                string.Equals(existing, normalized, StringComparison.OrdinalIgnoreCase)))
        {
            CurrencyOptions.Add(normalized);
        }
    }

    public string FocusField
    {
        get => _focusField;
        private set => SetProperty(ref _focusField, value);
    }

    /// <summary>
    /// SetProperty does not notify when the value is equal. Raising PropertyChanged directly lets
    /// the view refocus the same field after repeated failed saves.
    /// </summary>
    private void RequestFocus(string field)
    {
        if (FocusField == field)
        {
            OnPropertyChanged(nameof(FocusField));
        }
        else
        {
            FocusField = field;
        }
    }

    public ObservableCollection<PositionLossAlertRowVm> ActivePositionLossAlerts { get; } = [];

    public IAsyncRelayCommand SaveAlertSettingsCommand { get; private set; } = null!;

    public IAsyncRelayCommand OpenAlertSettingsWindowCommand { get; private set; } = null!;

    public IRelayCommand CloseAlertSettingsWindowCommand { get; private set; } = null!;

    public IAsyncRelayCommand<object?> EditPositionAlertCommand { get; private set; } = null!;

    public bool AlertSettingsEnabled
    {
        get => _alertSettingsEnabled;
        set => SetProperty(ref _alertSettingsEnabled, value);
    }

    public string AlertDefaultDropPctText
    {
        get => _alertDefaultDropPctText;
        set => SetProperty(ref _alertDefaultDropPctText, value);
    }

    public string? AlertSettingsError
    {
        get => _alertSettingsError;
        private set => SetProperty(ref _alertSettingsError, value);
    }

    /// <summary>Zawsze widoczny baner na pozycjach, gdy liczba alertów &gt; 0.</summary>
    public string? PositionLossAlertBanner
    {
        get => _positionLossAlertBanner;
        private set
        {
            // The dependent visibility flag is re-announced only when the banner text actually
            // changed.
            if (SetProperty(ref _positionLossAlertBanner, value))
            {
                OnPropertyChanged(nameof(ShowPositionLossAlertBanner));
            }
        }
    }

    public bool ShowPositionLossAlertBanner => !string.IsNullOrWhiteSpace(_positionLossAlertBanner);

    /// <summary>
    /// A computed flag with no setter of its own, so the alert load paths raise its change
    /// notification explicitly.
    /// </summary>
    public bool ShowEmptyPositionLossAlerts =>
        IsLossAlertsTab && !ShowPositionLossAlertBanner && string.IsNullOrWhiteSpace(AlertSettingsError);

    public bool ShowPositionAlertActions => IsPortfolioDetailMode && !IsBondPortfolioSelected;

    public bool ShowTabLossAlerts => IsOverviewMode;

    /// <summary>
    /// The forced portfolio editor hides the alerts tab even when its index is selected.
    /// </summary>
    public bool IsLossAlertsTab => !_forcePortfolioEditor && SelectedTabIndex == LossAlertsTabIndex;

    /// <summary>
    /// Must run before the view binds to these commands, since their properties start as null!.
    /// Editing an alert is allowed from position rows in detail mode for a non-bond portfolio, or
    /// from the alerts tab.
    /// </summary>
    private void InitPositionAlertCommands()
    {
        SaveAlertSettingsCommand = new AsyncRelayCommand(
            SaveAlertSettingsAsync,
            () => !IsBusy);
        OpenAlertSettingsWindowCommand = new AsyncRelayCommand(
            OpenAlertSettingsWindowAsync,
            () => !IsBusy);
        CloseAlertSettingsWindowCommand = new RelayCommand(() => _alertSettingsSession.Close());
        EditPositionAlertCommand = new AsyncRelayCommand<object?>(
            EditPositionAlertAsync,
            _ => !IsBusy && (ShowPositionAlertActions || IsLossAlertsTab));
    }

    /// <summary>
    /// Reloads settings and active alerts from the alert service. The cache is assigned before the
    /// banner, rows and badges are rebuilt because all three read it. On any failure the message
    /// goes to AlertSettingsError and every alert display is emptied.
    /// </summary>
    private async Task LoadPositionAlertStateAsync()
    {
        try
        {
            var settings = await _positionLossAlertService.GetSettingsAsync();
            AlertSettingsEnabled = settings.Enabled;
            // "0.##" with the invariant culture shows at most two decimals and no trailing zeros,
            // for example 10 becomes "10" and 12.5 becomes "12.5".
            AlertDefaultDropPctText = settings.DefaultDropPct.ToString("0.##", CultureInfo.InvariantCulture);
            AlertSettingsError = null;

            var alerts = await _positionLossAlertService.ListActiveAlertsAsync();
            _activePositionLossAlerts = alerts;
            UpdatePositionLossAlertBanner();
            RefreshActivePositionLossAlertRows();
            ApplyPositionAlertBadges();
            OnPropertyChanged(nameof(ShowEmptyPositionLossAlerts));
        }
        catch (Exception ex)
        {
            AlertSettingsError = ex.Message;
            _activePositionLossAlerts = Array.Empty<PositionLossAlertItem>();
            PositionLossAlertBanner = string.Empty;
            ActivePositionLossAlerts.Clear();
            OnPropertyChanged(nameof(ShowEmptyPositionLossAlerts));
        }
    }

    private void RefreshActivePositionLossAlertRows()
    {
        ActivePositionLossAlerts.Clear();
        foreach (var alert in _activePositionLossAlerts)
        {
            ActivePositionLossAlerts.Add(new PositionLossAlertRowVm(alert));
        }
    }

    /// <summary>
    /// Lists up to six symbols and adds " i N więcej" for the rest. For example, 8 alerts give six
    /// symbols plus " i 2 więcej" with the noun "pozycji", and 3 alerts use "pozycje". A single
    /// alert uses its own fixed sentence.
    /// </summary>
    private void UpdatePositionLossAlertBanner()
    {
        if (_activePositionLossAlerts.Count == 0)
        {
            PositionLossAlertBanner = string.Empty;
            return;
        }

        var names = string.Join(", ", _activePositionLossAlerts.Take(6).Select(a => a.Symbol));
        var suffix = _activePositionLossAlerts.Count > 6
            ? $" i {_activePositionLossAlerts.Count - 6} więcej"
            : string.Empty;
        var count = _activePositionLossAlerts.Count;
        var noun = count == 1
            ? "pozycja"
            : count is >= 2 and <= 4
                ? "pozycje"
                : "pozycji";
        PositionLossAlertBanner = count == 1
            ? $"1 pozycja poniżej progu strat: {names}."
            : $"{count} {noun} poniżej progu strat: {names}{suffix}.";
    }

    /// <summary>
    /// Clears badges on every row when no portfolio is selected or it is a bond portfolio.
    /// Otherwise alerts for the selected portfolio are keyed by instrument id; ToDictionary throws
    /// if two share an instrument. Rows without an alert still get their computed drop from average
    /// cost, and bond rows get no alert state.
    /// </summary>
    private void ApplyPositionAlertBadges()
    {
        if (SelectedPortfolio is null || SelectedPortfolio.IsBond)
        {
            foreach (var row in Positions)
            {
                row.ApplyAlertState(false, null, null);
            }

            return;
        }

        var alertsByInstrument = _activePositionLossAlerts
            .Where(a => a.PortfolioId == SelectedPortfolio.Id)
            .ToDictionary(a => a.InstrumentId);

        foreach (var row in Positions)
        {
            if (row.IsBond)
            {
                row.ApplyAlertState(false, null, null);
                continue;
            }

            if (alertsByInstrument.TryGetValue(row.InstrumentId, out var alert))
            {
                row.ApplyAlertState(true, alert.ThresholdPct, alert.DropPctFromAvg);
                continue;
            }

            // Non-alerting rows still receive the current drop percentage so it can be shown
            // without the alert flag.
            var drop = PositionLossAlertRules.ComputeDropPctFromAvg(row.AvgCost, row.LastPrice);
            row.ApplyAlertState(false, null, drop);
        }
    }

    /// <summary>
    /// Re-reads the stored settings before showing the window, so it opens with saved values rather
    /// than earlier unsaved edits. Errors also go to Status because the window is not shown in that
    /// case.
    /// </summary>
    private async Task OpenAlertSettingsWindowAsync()
    {
        try
        {
            var settings = await _positionLossAlertService.GetSettingsAsync();
            AlertSettingsEnabled = settings.Enabled;
            AlertDefaultDropPctText = settings.DefaultDropPct.ToString("0.##", CultureInfo.InvariantCulture);
            AlertSettingsError = null;
            ShowAlertSettingsWindow();
        }
        catch (Exception ex)
        {
            AlertSettingsError = ex.Message;
            Status = ex.Message;
        }
    }

    private void ShowAlertSettingsWindow()
    {
        _alertSettingsSession.Show(
            this,
            () => new InvestPositionAlertSettingsView(),
            title: "Konfiguracja alertów strat",
            width: 480,
            height: 420,
            helpContextId: "investments.overview");
    }

    /// <summary>
    /// Parses the threshold with Pl, then with the invariant culture. It rejects values outside the
    /// inclusive MinDropPct–MaxDropPct range before calling the service. After a save it reloads
    /// the alert state so the banner and badges use the new threshold, and closes the window only
    /// on success, leaving it open with the error otherwise.
    /// </summary>
    private async Task SaveAlertSettingsAsync()
    {
        AlertSettingsError = null;
        var raw = AlertDefaultDropPctText?.Trim() ?? string.Empty;
        if (!decimal.TryParse(raw, NumberStyles.Number, Pl, out var pct) &&
            !decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out pct))
        {
            AlertSettingsError = "Podaj domyślny próg spadku w procentach (np. 10).";
            return;
        }

        if (pct is < PositionLossAlertRules.MinDropPct or > PositionLossAlertRules.MaxDropPct)
        {
            AlertSettingsError =
                $"Próg musi być w zakresie {PositionLossAlertRules.MinDropPct.ToString("0.#", Pl)}–{PositionLossAlertRules.MaxDropPct.ToString("0.#", Pl)}%.";
            return;
        }

        try
        {
            await _positionLossAlertService.SaveSettingsAsync(
                new PositionLossAlertSettingsDto(AlertSettingsEnabled, pct));
            await LoadPositionAlertStateAsync();
            Status = "Zapisano progi alertów strat.";
            _alertSettingsSession.Close();
        }
        catch (Exception ex)
        {
            AlertSettingsError = ex.Message;
        }
    }

    /// <summary>
    /// The parameter may be an alert row from the alerts tab, which carries its own portfolio id.
    /// It may also be a position row, or null, which falls back to SelectedPosition within
    /// SelectedPortfolio. Bond positions and missing selections are ignored silently.
    /// </summary>
    private async Task EditPositionAlertAsync(object? parameter)
    {
        try
        {
            if (parameter is PositionLossAlertRowVm alertRow)
            {
                await EditAlertOverrideAsync(
                    alertRow.PortfolioId,
                    alertRow.InstrumentId,
                    alertRow.Symbol,
                    alertRow.InstrumentName);
                return;
            }

            var position = parameter as PositionRowVm ?? SelectedPosition;
            var portfolio = SelectedPortfolio;
            if (position is null || position.IsBond || portfolio is null)
            {
                return;
            }

            // Selects the position being edited, which may have come from the command parameter.
            SelectedPosition = position;
            await EditAlertOverrideAsync(
                portfolio.Id,
                position.InstrumentId,
                position.Symbol,
                position.InstrumentName);
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    /// <summary>
    /// Opens the override dialog prefilled with the default threshold and any existing override.
    /// Without one it starts enabled with no percentage. A null result means cancel and nothing is
    /// reloaded. Clear removes the override, Save stores the dialog values, and both end by
    /// reloading the alert state.
    /// </summary>
    private async Task EditAlertOverrideAsync(int portfolioId, int instrumentId, string symbol, string instrumentName)
    {
        var settings = await _positionLossAlertService.GetSettingsAsync();
        var existing = await _positionLossAlertService.GetOverrideAsync(portfolioId, instrumentId);
        var result = PositionAlertOverrideDialog.Show(
            symbol,
            instrumentName,
            settings.DefaultDropPct,
            existing?.Enabled ?? true,
            existing?.DropPct,
            out var dropPct,
            out var enabled);

        if (result is null)
        {
            return;
        }

        if (result == PositionAlertOverrideDialogWindow.DialogResultKind.Clear)
        {
            await _positionLossAlertService.ClearOverrideAsync(portfolioId, instrumentId);
            Status = $"Przywrócono domyślny alert dla {symbol}.";
        }
        else if (result == PositionAlertOverrideDialogWindow.DialogResultKind.Save)
        {
            await _positionLossAlertService.SaveOverrideAsync(
                new PositionLossAlertOverrideDto(portfolioId, instrumentId, enabled, dropPct));
            Status = $"Zapisano alert dla {symbol}.";
        }

        await LoadPositionAlertStateAsync();
    }

    /// <summary>
    /// Acts only in overview mode because the alerts tab is shown only there (ShowTabLossAlerts).
    /// </summary>
    public void SelectLossAlertsTab()
    {
        if (!IsOverviewMode)
        {
            return;
        }

        SelectedTabIndex = LossAlertsTabIndex;
    }

    /// <summary>
    /// Shows the pending reminder, if any, then marks it shown and switches to the alerts tab. The
    /// dialog's return value is ignored, so "Później" is handled the same as "OK". Every exception
    /// is swallowed so startup continues.
    /// </summary>
    public async Task ShowPositionLossDialogIfNeededAsync()
    {
        try
        {
            var reminder = await _positionLossAlertService.GetPendingDialogReminderAsync();
            if (reminder is null)
            {
                return;
            }

            ConfirmDialog.Show(
                title: "Alert strat pozycji",
                headline: reminder.Message,
                message: "Sprawdź zakładkę Alerty strat w module Inwestycje. Próg możesz zmienić w oknie konfiguracji lub dla pojedynczej pozycji.",
                confirmText: "OK",
                cancelText: "Później",
                warningText: "Spadek względem średniej ceny zakupu.");

            await _positionLossAlertService.MarkDialogShownAsync();
            SelectLossAlertsTab();
        }
        catch
        {
            // nie blokuj startu aplikacji
        }
    }

    /// <summary>
    /// These wrapper flags are computed, so their change notifications are raised here to make
    /// bindings re-read them.
    /// </summary>
    private void NotifyWrapperVisibility()
    {
        OnPropertyChanged(nameof(HasLimitsOverlay));
        OnPropertyChanged(nameof(HasPitOverlay));
        OnPropertyChanged(nameof(HasBelkaOverlay));
        OnPropertyChanged(nameof(HasWithdrawalOverlay));
        OnPropertyChanged(nameof(HasWrapperOverlay));
        OnPropertyChanged(nameof(ShowWrapperPanel));
        OnPropertyChanged(nameof(IsIkeStyleWithdrawal));
    }

    /// <summary>
    /// Clears every wrapper table and status first, so a portfolio without an overlay, or a load
    /// that stops early, leaves nothing from the previous portfolio. The limit base comes from the
    /// IKE or IKZE default, depending on the withdrawal style. When both PIT and Belka overlays
    /// apply, the Belka total overwrites the PIT relief text. Withdrawal rows are cleared here but
    /// not filled.
    /// </summary>
    private async Task LoadWrapperAsync()
    {
        LimitRows.Clear();
        PitRows.Clear();
        BelkaRows.Clear();
        WithdrawalRows.Clear();
        WithdrawalSummary = string.Empty;
        WrapperStatus = string.Empty;
        // Both properties are raised after clearing LimitRows and again after refilling, since
        // bindings do not see collection changes on them.
        OnPropertyChanged(nameof(CurrentLimitRow));
        OnPropertyChanged(nameof(HasCurrentLimitRow));

        if (SelectedPortfolio is null || !HasWrapperOverlay)
        {
            return;
        }

        try
        {
            if (!await _taxWrapperService.IsSchemaReadyAsync())
            {
                WrapperStatus = "Brak tabel limitów/PIT/Belka w bazie (wymagane tabele V2).";
                return;
            }

            var defaults = await _taxWrapperService.GetDefaultsAsync();
            WLimitBase = (IsIkeStyleWithdrawal ? defaults.IkeLimit : defaults.IkzeLimit).ToString("0.##", Inv);
            WrapperTabIndex = 0;

            if (HasLimitsOverlay)
            {
                var limits = await _taxWrapperService.GetContributionLimitsAsync(SelectedPortfolio.Id);
                foreach (var row in limits.Items)
                {
                    LimitRows.Add(new LimitRowVm(row));
                }

                OnPropertyChanged(nameof(CurrentLimitRow));
                OnPropertyChanged(nameof(HasCurrentLimitRow));
            }

            if (HasPitOverlay)
            {
                var pit = await _taxWrapperService.GetPitSettlementAsync(SelectedPortfolio.Id);
                foreach (var row in pit.Items)
                {
                    PitRows.Add(new PitRowVm(row));
                }

                WrapperStatus = $"Ulga łącznie: {Money(pit.TotalRelief)}";
            }

            if (HasBelkaOverlay)
            {
                var belka = await _taxWrapperService.GetBelkaLedgerAsync(SelectedPortfolio.Id);
                foreach (var row in belka.Items)
                {
                    BelkaRows.Add(new BelkaRowVm(row));
                }

                WrapperStatus = $"Belka łącznie: {Money(belka.Total)}";
            }
        }
        catch (Exception ex)
        {
            WrapperStatus = ex.Message;
        }
    }

    /// <summary>
    /// Blank rate text saves a null rate. Unparsable text throws from RequireDec and lands in
    /// WrapperStatus. Only the wrapper data is reloaded afterwards, and IsBusy is reset in every
    /// path.
    /// </summary>
    private async Task SavePitRateAsync(PitRowVm? row)
    {
        if (row is null || SelectedPortfolio is null)
        {
            return;
        }

        try
        {
            IsBusy = true;
            decimal? rate = null;
            if (!string.IsNullOrWhiteSpace(row.SelectedRateText))
            {
                rate = RequireDec(row.SelectedRateText, "pit_rate");
            }

            await _taxWrapperService.SavePitRateAsync(SelectedPortfolio.Id, row.TaxYear, rate);
            await LoadWrapperAsync();
            Status = $"Zapisano stawkę PIT dla {row.TaxYear}.";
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
    /// Blank amount text is saved as zero. After saving it calls LoadAsync rather than
    /// LoadWrapperAsync, and errors, including RequireDec's, go to WrapperStatus.
    /// </summary>
    private async Task SaveBelkaYearAsync(BelkaRowVm? row)
    {
        if (row is null || SelectedPortfolio is null)
        {
            return;
        }

        try
        {
            IsBusy = true;
            var amount = string.IsNullOrWhiteSpace(row.AmountText)
                ? decimal.Zero
                : RequireDec(row.AmountText, "amount");
            await _taxWrapperService.SaveBelkaYearAsync(SelectedPortfolio.Id, row.TaxYear, amount, null);
            await LoadAsync();
            Status = $"Zapisano Belkę za {row.TaxYear}.";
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
}
