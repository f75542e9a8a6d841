/*
 * Drives an accounts status screen. LoadAsync pulls one snapshot from IAccountsStatusService and
 * turns it into three observable row collections plus Polish-language totals, tones, hints and
 * count labels. A history panel for one account is opened by OpenHistoryAsync, which fixes the
 * account id and default date range and then runs ReloadHistoryAsync. Card rows and loan rows are
 * handed to host-supplied navigation delegates instead of opening the panel. IsBusy is shared by
 * loading and history reloads and gates every async command, so the two never run side by side
 * through the commands.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Finance;
using NorlaVia.Desktop.Ui;

namespace NorlaVia.Desktop.ViewModels;

public sealed class AccountsStatusViewModel : ObservableObject
{
    /// <summary>
    /// Polish culture shared by the breakdown number format, the history date format and the second
    /// parsing attempt in FormatNbpDate.
    /// </summary>
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    private readonly IAccountsStatusService _statusService;
    private readonly TimeProvider _timeProvider;
    private bool _isBusy;
    private bool _isHistoryOpen;
    private string _status = string.Empty;
    private bool _hasPfAccounts;
    private bool _hasCardAccounts;
    private bool _hasLoans;
    private bool _hasHistoryItems;
    private string _headerSubtitle = string.Empty;
    private string _pfTotalText = string.Empty;
    private string _pfBreakdownText = string.Empty;
    private string _cardTotalText = string.Empty;
    private string _loansTotalText = string.Empty;
    /// <summary>
    /// Tones hold these defaults until the first successful load, so the loans total starts as
    /// "danger" even before any data exists.
    /// </summary>
    private string _pfTotalTone = "neutral";
    private string _cardTotalTone = "neutral";
    private string _loansTotalTone = "danger";
    private string _activeAccountsHint = string.Empty;
    private string _activeCardsHint = string.Empty;
    private string _activeLoansHint = string.Empty;
    private string _pfAccountsCountLabel = string.Empty;
    private string _cardsCountLabel = string.Empty;
    private string _loansCountLabel = string.Empty;
    private string _loadError = string.Empty;
    private bool _areAmountsVisible = true;
    private string _historyTitle = string.Empty;
    private string _historyError = string.Empty;
    /// <summary>
    /// Only ReloadHistoryAsync reads the range, and it writes back corrected or service-returned
    /// values.
    /// </summary>
    private DateTime? _historyDateFrom;
    private DateTime? _historyDateTo;
    /// <summary>
    /// Non-null only between OpenHistoryAsync and CloseHistory; ReloadHistoryAsync does nothing
    /// while it is null.
    /// </summary>
    private int? _historyAccountId;
    /// <summary>
    /// These starting values match the visible state set by AreAmountsVisible's setter, which swaps
    /// them only when the flag actually changes.
    /// </summary>
    private string _amountsToggleGlyph = "\uE7B3";
    private string _amountsToggleToolTip = "Ukryj kwoty";

    public AccountsStatusViewModel(IAccountsStatusService statusService, TimeProvider timeProvider)
    {
        _statusService = statusService;
        _timeProvider = timeProvider;

        // Can-execute checks read IsBusy; the IsBusy setter raises NotifyCanExecuteChanged on
        // these commands so the buttons re-enable. Close and toggle commands have no condition and
        // stay usable during loads.
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        OpenHistoryCommand = new AsyncRelayCommand<object?>(OpenHistoryAsync, _ => !IsBusy);
        OpenLoanCommand = new AsyncRelayCommand<object?>(OpenLoanAsync, _ => !IsBusy);
        CloseHistoryCommand = new RelayCommand(CloseHistory);
        // Also needs an open panel; IsHistoryOpen's setter re-evaluates this command when the
        // panel opens or closes.
        ReloadHistoryCommand = new AsyncRelayCommand(ReloadHistoryAsync, () => !IsBusy && IsHistoryOpen);
        ToggleAmountsVisibilityCommand = new RelayCommand(ToggleAmountsVisibility);
    }

    /// <summary>
    /// Set by the host after construction; while either is null, the matching card or loan command
    /// returns without doing anything.
    /// </summary>
    public Func<long, Task>? NavigateToLoanAsync { get; set; }
    public Func<int, string, Task>? NavigateToCardTransactionsAsync { get; set; }

    public IAsyncRelayCommand RefreshCommand { get; }
    public IAsyncRelayCommand<object?> OpenHistoryCommand { get; }
    public IAsyncRelayCommand<object?> OpenLoanCommand { get; }
    public IRelayCommand CloseHistoryCommand { get; }
    public IAsyncRelayCommand ReloadHistoryCommand { get; }
    public IRelayCommand ToggleAmountsVisibilityCommand { get; }

    /// <summary>
    /// Get-only collections are cleared and refilled in place, so bindings keep the same instances
    /// across refreshes.
    /// </summary>
    public ObservableCollection<PfRowVm> PfAccounts { get; } = [];
    public ObservableCollection<CardRowVm> CardAccounts { get; } = [];
    public ObservableCollection<LoanRowVm> Loans { get; } = [];
    public ObservableCollection<HistoryRowVm> HistoryItems { get; } = [];

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string HeaderSubtitle
    {
        get => _headerSubtitle;
        private set => SetProperty(ref _headerSubtitle, value);
    }

    public string PfTotalText
    {
        get => _pfTotalText;
        private set => SetProperty(ref _pfTotalText, value);
    }

    public string PfBreakdownText
    {
        get => _pfBreakdownText;
        private set => SetProperty(ref _pfBreakdownText, value);
    }

    public string CardTotalText
    {
        get => _cardTotalText;
        private set => SetProperty(ref _cardTotalText, value);
    }

    public string LoansTotalText
    {
        get => _loansTotalText;
        private set => SetProperty(ref _loansTotalText, value);
    }

    public string PfTotalTone
    {
        get => _pfTotalTone;
        private set => SetProperty(ref _pfTotalTone, value);
    }

    public string CardTotalTone
    {
        get => _cardTotalTone;
        private set => SetProperty(ref _cardTotalTone, value);
    }

    public string LoansTotalTone
    {
        get => _loansTotalTone;
        private set => SetProperty(ref _loansTotalTone, value);
    }

    public string ActiveAccountsHint
    {
        get => _activeAccountsHint;
        private set => SetProperty(ref _activeAccountsHint, value);
    }

    public string ActiveCardsHint
    {
        get => _activeCardsHint;
        private set => SetProperty(ref _activeCardsHint, value);
    }

    public string ActiveLoansHint
    {
        get => _activeLoansHint;
        private set => SetProperty(ref _activeLoansHint, value);
    }

    public string PfAccountsCountLabel
    {
        get => _pfAccountsCountLabel;
        private set => SetProperty(ref _pfAccountsCountLabel, value);
    }

    public string CardsCountLabel
    {
        get => _cardsCountLabel;
        private set => SetProperty(ref _cardsCountLabel, value);
    }

    public string LoansCountLabel
    {
        get => _loansCountLabel;
        private set => SetProperty(ref _loansCountLabel, value);
    }

    public string LoadError
    {
        get => _loadError;
        private set => SetProperty(ref _loadError, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // SetProperty returns false when the value is unchanged, so command notifications fire
            // only on real transitions.
            if (!SetProperty(ref _isBusy, value))
            {
                return;
            }

            RefreshCommand.NotifyCanExecuteChanged();
            OpenHistoryCommand.NotifyCanExecuteChanged();
            OpenLoanCommand.NotifyCanExecuteChanged();
            ReloadHistoryCommand.NotifyCanExecuteChanged();
        }
    }

    public bool IsHistoryOpen
    {
        get => _isHistoryOpen;
        private set
        {
            if (SetProperty(ref _isHistoryOpen, value))
            {
                ReloadHistoryCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool AreAmountsVisible
    {
        get => _areAmountsVisible;
        private set
        {
            if (!SetProperty(ref _areAmountsVisible, value))
            {
                return;
            }

            // Only the toggle button's glyph and tooltip follow this flag; the formatted amount
            // texts in this class are not changed by it.
            AmountsToggleGlyph = value ? "\uE7B3" : "\uE890";
            AmountsToggleToolTip = value ? "Ukryj kwoty" : "Pokaż kwoty";
        }
    }

    public string AmountsToggleGlyph
    {
        get => _amountsToggleGlyph;
        private set => SetProperty(ref _amountsToggleGlyph, value);
    }

    public string AmountsToggleToolTip
    {
        get => _amountsToggleToolTip;
        private set => SetProperty(ref _amountsToggleToolTip, value);
    }

    public bool HasPfAccounts
    {
        get => _hasPfAccounts;
        private set => SetProperty(ref _hasPfAccounts, value);
    }

    public bool HasCardAccounts
    {
        get => _hasCardAccounts;
        private set => SetProperty(ref _hasCardAccounts, value);
    }

    public bool HasLoans
    {
        get => _hasLoans;
        private set => SetProperty(ref _hasLoans, value);
    }

    public bool HasHistoryItems
    {
        get => _hasHistoryItems;
        private set => SetProperty(ref _hasHistoryItems, value);
    }

    public string HistoryTitle
    {
        get => _historyTitle;
        private set => SetProperty(ref _historyTitle, value);
    }

    public string HistoryError
    {
        get => _historyError;
        private set => SetProperty(ref _historyError, value);
    }

    /// <summary>
    /// Public setter lets the view edit the range; values are read only on the next reload.
    /// </summary>
    public DateTime? HistoryDateFrom
    {
        get => _historyDateFrom;
        set => SetProperty(ref _historyDateFrom, value);
    }

    public DateTime? HistoryDateTo
    {
        get => _historyDateTo;
        set => SetProperty(ref _historyDateTo, value);
    }

    /// <summary>
    /// Sets IsBusy, fetches the snapshot, maps all rows, replaces collections, then recomputes
    /// every total, tone and label.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        LoadError = string.Empty;
        Status = "Ładowanie stanu kont...";

        try
        {
            // Everything is mapped before any collection is touched, so a failed fetch or mapping
            // leaves the previous rows and totals on screen and changes only LoadError and Status.
            var snapshot = await _statusService.GetSnapshotAsync();

            var pfRows = snapshot.PfAccounts.Select(row => ToPfRow(row, snapshot.OrgCurrency)).ToList();
            var cardRows = snapshot.CardAccounts.Select(row => ToCardRow(row, snapshot.OrgCurrency)).ToList();
            // A loan with an outstanding amount above zero is "danger"; zero or negative is
            // "success".
            var loanRows = snapshot.Loans
                .Select(row => new LoanRowVm(
                    row.Id,
                    row.Name,
                    $"Kredyt · {row.Currency.ToUpperInvariant()}",
                    Money(row.Outstanding, row.Currency),
                    row.Outstanding > 0m ? "danger" : "success"))
                .ToList();

            PfAccounts.Clear();
            foreach (var row in pfRows)
            {
                PfAccounts.Add(row);
            }

            CardAccounts.Clear();
            foreach (var row in cardRows)
            {
                CardAccounts.Add(row);
            }

            Loans.Clear();
            foreach (var row in loanRows)
            {
                Loans.Add(row);
            }

            // Flags come from the freshly mapped lists, so an empty snapshot hides each section.
            HasPfAccounts = pfRows.Count > 0;
            HasCardAccounts = cardRows.Count > 0;
            HasLoans = loanRows.Count > 0;

            // Totals are formatted in the snapshot's org currency, whatever the row currencies.
            PfTotalText = Money(snapshot.PfTotalOrg, snapshot.OrgCurrency);
            PfTotalTone = UiTone.FromSigned(snapshot.PfTotalOrg);
            PfBreakdownText = FormatBreakdown(snapshot.PfBreakdownOrig, snapshot.OrgCurrency);

            CardTotalText = Money(snapshot.CardAvailableTotalOrg, snapshot.OrgCurrency);
            // Card total uses a plain sign test: zero or more is "success", unlike the PF total,
            // which goes through UiTone.FromSigned.
            CardTotalTone = snapshot.CardAvailableTotalOrg >= 0m ? "success" : "danger";

            LoansTotalText = Money(snapshot.LoansTotal, snapshot.OrgCurrency);
            LoansTotalTone = snapshot.LoansTotal > 0m ? "danger" : "success";

            var activePfCount = pfRows.Count(row => row.IsActive);
            // Counts every non-blank breakdown key, including the org currency, while
            // FormatBreakdown leaves it out. With keys PLN and EUR in a PLN organisation, the hint
            // says 2 currencies but the breakdown text lists only EUR.
            var pfCurrencyCount = snapshot.PfBreakdownOrig.Keys.Count(code => !string.IsNullOrWhiteSpace(code));
            var activeCardCount = cardRows.Count(row => row.IsActive);
            ActiveAccountsHint = FormatActiveAccountsHint(activePfCount, pfCurrencyCount);
            ActiveCardsHint = FormatActiveCardsHint(activeCardCount);
            ActiveLoansHint = FormatActiveLoansHint(loanRows.Count);
            PfAccountsCountLabel = FormatCount(pfRows.Count, "konto", "konta", "kont");
            CardsCountLabel = FormatCount(cardRows.Count, "karta", "karty", "kart");
            LoansCountLabel = FormatCount(loanRows.Count, "kredyt", "kredyty", "kredytów");

            HeaderSubtitle = $"Salda, dostępne limity i kredyty · wartości zbiorcze w {snapshot.OrgCurrency.ToUpperInvariant()}";
            // Counts come from the snapshot lists, which match the row counts because each source
            // row maps to one view row.
            Status = $"Stan kont: {snapshot.PfAccounts.Count} kont, {snapshot.CardAccounts.Count} kart, {snapshot.Loans.Count} kredytów.";
        }
        catch (Exception ex)
        {
            // The exception text is appended to a fixed Polish prefix and shown in both LoadError
            // and Status.
            LoadError = "Nie udało się odświeżyć stanu kont: " + ex.Message;
            Status = LoadError;
        }
        finally
        {
            // Runs on success and failure, so the commands are always re-enabled.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Accepts three parameter shapes: a CardRowVm navigates away, a PfRowVm or a bare int opens
    /// the history panel, and anything else is ignored.
    /// </summary>
    private async Task OpenHistoryAsync(object? parameter)
    {
        if (parameter is CardRowVm cardRow)
        {
            if (NavigateToCardTransactionsAsync is null)
            {
                return;
            }

            await NavigateToCardTransactionsAsync(cardRow.Id, cardRow.Name);
            return;
        }

        // A bare int id gets the generic name "konto" until the reload replaces the title with the
        // service's account name.
        var accountId = parameter is PfRowVm row ? row.Id : parameter is int id ? id : (int?)null;
        if (accountId is null)
        {
            return;
        }

        var accountName = parameter is PfRowVm pfRow ? pfRow.Name : "konto";
        // Default range runs from the first day of the current local month to today; on the 17th
        // it covers the 1st to the 17th.
        var today = DateOnly.FromDateTime(_timeProvider.GetLocalNow().DateTime);
        _historyAccountId = accountId;
        HistoryTitle = "Historia — " + accountName;
        HistoryDateFrom = new DateTime(today.Year, today.Month, 1);
        HistoryDateTo = today.ToDateTime(TimeOnly.MinValue);
        HistoryError = string.Empty;
        HistoryItems.Clear();
        HasHistoryItems = false;
        // Opening the panel before the reload makes ReloadHistoryCommand executable and shows the
        // panel while it fills.
        IsHistoryOpen = true;

        await ReloadHistoryAsync();
    }

    private async Task OpenLoanAsync(object? parameter)
    {
        if (parameter is not LoanRowVm loanRow || NavigateToLoanAsync is null)
        {
            return;
        }

        await NavigateToLoanAsync(loanRow.Id);
    }

    /// <summary>
    /// Clearing the id makes any later ReloadHistoryAsync a no-op until a panel is opened again.
    /// </summary>
    private void CloseHistory()
    {
        IsHistoryOpen = false;
        _historyAccountId = null;
        HistoryItems.Clear();
        HasHistoryItems = false;
        HistoryError = string.Empty;
    }

    private void ToggleAmountsVisibility()
    {
        AreAmountsVisible = !AreAmountsVisible;
    }

    /// <summary>
    /// Validates and normalises the date range, fetches history, then rebuilds HistoryItems. It
    /// runs under IsBusy like LoadAsync.
    /// </summary>
    private async Task ReloadHistoryAsync()
    {
        if (_historyAccountId is null)
        {
            return;
        }

        IsBusy = true;
        HistoryError = string.Empty;

        try
        {
            if (HistoryDateFrom is null || HistoryDateTo is null)
            {
                // Returning inside try still runs finally, so IsBusy is reset.
                HistoryError = "Podaj datę początkową i końcową.";
                return;
            }

            var from = DateOnly.FromDateTime(HistoryDateFrom.Value.Date);
            var to = DateOnly.FromDateTime(HistoryDateTo.Value.Date);
            // A reversed range is swapped, not rejected, and written back so the date pickers show
            // the corrected order.
            if (from > to)
            {
                (from, to) = (to, from);
                HistoryDateFrom = from.ToDateTime(TimeOnly.MinValue);
                HistoryDateTo = to.ToDateTime(TimeOnly.MinValue);
            }

            // Title and dates are then taken from the result, so the service's own account name
            // and effective range replace what was requested.
            var result = await _statusService.GetHistoryAsync(_historyAccountId.Value, from, to);
            HistoryTitle = "Historia — " + result.AccountName;
            HistoryDateFrom = result.DateFrom.ToDateTime(TimeOnly.MinValue);
            HistoryDateTo = result.DateTo.ToDateTime(TimeOnly.MinValue);

            // Old items stay until the fetch succeeds; on failure the catch block clears them.
            HistoryItems.Clear();
            foreach (var item in result.Items)
            {
                HistoryItems.Add(new HistoryRowVm(
                    FormatDisplayDate(item.TransactionDate),
                    TypeLabel(item.Type),
                    HistoryPrimaryLabel(item),
                    FormatSignedAmount(item),
                    ToneFromType(item.Type)));
            }

            HasHistoryItems = HistoryItems.Count > 0;
            Status = $"Historia: {result.Items.Count} transakcji.";
        }
        catch (Exception ex)
        {
            // Only the raw exception message is shown here, with no prefix, unlike LoadError.
            HistoryError = ex.Message;
            HistoryItems.Clear();
            HasHistoryItems = false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Marks a row foreign when its currency differs case-insensitively from the org currency. Only
    /// foreign rows get an FX label: the balance converted to org currency, plus " · NBP " and a
    /// date when FormatNbpDate yields one. Both the display name and the name are row.Name, and
    /// inactive rows get the "Nieaktywne" status label.
    /// </summary>
    private static PfRowVm ToPfRow(AccountsStatusPfRow row, string orgCurrency)
    {
        var isForeign = IsForeign(row.Currency, orgCurrency);
        var fxLabel = string.Empty;
        if (isForeign)
        {
            fxLabel = Money(row.BalanceOrg, orgCurrency);
            var nbpDate = FormatNbpDate(row.FxEffectiveDate);
            if (!string.IsNullOrWhiteSpace(nbpDate))
            {
                fxLabel += " · NBP " + nbpDate;
            }
        }

        return new PfRowVm(
            row.Id,
            row.Name,
            row.Name,
            FinanceLabels.AccountType(row.Type),
            AccountPresentation.AccountIconGlyph(row.Type),
            row.Currency.ToUpperInvariant(),
            Money(row.Balance, row.Currency),
            fxLabel,
            isForeign,
            row.IsActive,
            row.IsActive ? string.Empty : "Nieaktywne",
            UiTone.FromSigned(row.Balance));
    }

    /// <summary>
    /// Used amount is limit minus available. With limit 5000 and available 1200, used is 3800,
    /// ratio 0.76 and percent 76. With available -200, used is 5200, so the ratio is capped at 1
    /// and the percent at 100. A limit of zero or less gives 0 for both, and the detail shows only
    /// the used amount.
    /// </summary>
    private static CardRowVm ToCardRow(AccountsStatusCardRow row, string orgCurrency)
    {
        var used = row.CreditLimit - row.Available;
        var ratio = row.CreditLimit <= 0m ? 0d : Math.Min((double)(used / row.CreditLimit), 1d);
        // Rounds away from zero, so a ratio of 0.765 becomes 76.5 and then 77%.
        var percent = row.CreditLimit <= 0m ? 0 : (int)Math.Round(Math.Min((double)(used / row.CreditLimit) * 100d, 100d), MidpointRounding.AwayFromZero);
        var tone = UiTone.FromBudgetProgress(true, row.CreditLimit, used);
        // Despite its name, this holds the used amount clamped at zero; it becomes UsedText and
        // the first part of the usage detail.
        var availableText = Money(Math.Max(used, 0m), row.Currency);
        var limitText = Money(row.CreditLimit, row.Currency);
        var usageDetail = row.CreditLimit <= 0m ? availableText : $"{availableText} z {limitText}";

        return new CardRowVm(
            row.Id,
            row.Name,
            row.Name,
            row.Currency.ToUpperInvariant(),
            "Limit " + limitText,
            Money(row.Available, row.Currency),
            availableText,
            usageDetail,
            $"Wykorzystano {percent}%",
            ratio,
            row.IsActive,
            row.IsActive ? string.Empty : "Nieaktywne",
            tone);
    }

    /// <summary>
    /// Drops the org currency, sorts the remaining codes case-insensitively, and prints each as an
    /// upper-case code with a Polish N2 amount. For org PLN with EUR 1234.5 and USD 10, the result
    /// is "EUR 1 234,50 · USD 10,00". It returns an empty string when only the org currency is
    /// present.
    /// </summary>
    private static string FormatBreakdown(IReadOnlyDictionary<string, decimal> breakdown, string orgCurrency)
    {
        var parts = breakdown
            .Where(pair => !string.Equals(pair.Key, orgCurrency, StringComparison.OrdinalIgnoreCase))
            .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(pair => $"{pair.Key.ToUpperInvariant()} {pair.Value.ToString("N2", Pl)}")
            .ToList();

        return parts.Count == 0 ? string.Empty : string.Join(" · ", parts);
    }

    private static string Money(decimal amount, string currency)
    {
        return AccountPresentation.FormatMoney(amount, currency);
    }

    private static bool IsForeign(string currency, string orgCurrency)
    {
        return !string.Equals(currency, orgCurrency, StringComparison.OrdinalIgnoreCase);
    }

    private static string TypeLabel(string type)
    {
        return FinanceLabels.TransactionType(type);
    }

    private static string ToneFromType(string type)
    {
        // Type matching ignores case; types other than income and expense are neutral.
        return type.ToUpperInvariant() switch
        {
            "INCOME" => "success",
            "EXPENSE" => "danger",
            _ => "neutral"
        };
    }

    /// <summary>
    /// The first non-blank field wins, in this order: category, payee, description, then the
    /// translated type label.
    /// </summary>
    private static string HistoryPrimaryLabel(AccountsStatusHistoryItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.CategoryName))
        {
            return item.CategoryName;
        }

        if (!string.IsNullOrWhiteSpace(item.Payee))
        {
            return item.Payee;
        }

        if (!string.IsNullOrWhiteSpace(item.Description))
        {
            return item.Description;
        }

        return TypeLabel(item.Type);
    }

    private static string FormatSignedAmount(AccountsStatusHistoryItem item)
    {
        // Expenses get a typographic minus sign rather than a hyphen, and income gets a plus sign.
        // Other types show the amount as formatted, with no sign added.
        return item.Type.ToUpperInvariant() switch
        {
            "EXPENSE" => "−" + Money(item.Amount, item.Currency),
            "INCOME" => "+" + Money(item.Amount, item.Currency),
            _ => Money(item.Amount, item.Currency)
        };
    }

    private static string FormatDisplayDate(DateOnly date)
    {
        // Day without padding, abbreviated Polish month name and four-digit year.
        return date.ToString("d MMM yyyy", Pl);
    }

    /// <summary>
    /// Tries an invariant date, then a Polish-format date, then an invariant date-time, and renders
    /// the first success as dd.MM.yyyy. Blank input gives an empty string, so no NBP suffix is
    /// added. Text that fails all three parses is returned trimmed rather than dropped.
    /// </summary>
    private static string FormatNbpDate(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        if (DateOnly.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
        {
            return d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        }

        if (DateOnly.TryParse(raw, Pl, DateTimeStyles.None, out d))
        {
            return d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        }

        if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dt))
        {
            return DateOnly.FromDateTime(dt).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        }

        return raw.Trim();
    }

    private static string FormatActiveAccountsHint(int activeCount, int currencyCount)
    {
        var accountPart = FormatPolishCount(
            activeCount,
            "1 aktywne konto",
            n => $"{n} aktywne konta",
            n => $"{n} aktywnych kont");

        // With one currency or none, the currency part is omitted and only the account count is
        // shown.
        if (currencyCount <= 1)
        {
            return accountPart;
        }

        var currencyPart = FormatPolishCount(
            currencyCount,
            "1 waluta",
            n => $"{n} waluty",
            n => $"{n} walut");

        return accountPart + " · " + currencyPart;
    }

    private static string FormatActiveCardsHint(int activeCount)
    {
        return FormatPolishCount(
            activeCount,
            "1 aktywna karta kredytowa",
            n => $"{n} aktywne karty kredytowe",
            n => $"{n} aktywnych kart kredytowych");
    }

    private static string FormatActiveLoansHint(int count)
    {
        return FormatPolishCount(
            count,
            "1 aktywny kredyt",
            n => $"{n} aktywne kredyty",
            n => $"{n} aktywnych kredytów");
    }

    /// <summary>
    /// Builds all three plural phrases from bare word forms, putting the number in front of each.
    /// </summary>
    private static string FormatCount(int count, string one, string few, string many)
    {
        return FormatPolishCount(count, "1 " + one, n => $"{n} {few}", n => $"{n} {many}");
    }

    /// <summary>
    /// Polish plural form: 1 = singular, 2-4 (except 12-14) = few, otherwise = many.
    /// </summary>
    private static string FormatPolishCount(int count, string singular,
        Func<int, string> few, Func<int, string> many)
    {
        // Examples: 1 gives the singular form; 3 and 22 give the "few" form; 12, 13, 0, 5 and 25
        // give the "many" form. Negative counts have negative remainders and so always fall
        // through to "many".
        if (count == 1) return singular;
        var mod10 = count % 10;
        if (mod10 >= 2 && mod10 <= 4 && (count % 100 < 12 || count % 100 > 14))
            return few(count);
        return many(count);
    }

    /// <summary>
    /// Fully preformatted row for a PF account; ToPfRow fills DisplayName and Name with the same
    /// value.
    /// </summary>
    public sealed record PfRowVm(
        int Id, string DisplayName, string Name, string TypeLabel, string IconGlyph,
        string Currency, string BalanceText, string FxLabel, bool IsForeignCurrency,
        bool IsActive, string StatusLabel, string Tone);

    /// <summary>
    /// AvailableText is the card's available amount, and UsedText is the used amount clamped at
    /// zero. ProgressRatio is capped at 1 above and is 0 when there is no positive limit.
    /// </summary>
    public sealed record CardRowVm(
        int Id, string DisplayName, string Name, string Currency, string LimitText,
        string AvailableText, string UsedText, string UsageDetailText,
        string ProgressPercentLabel, double ProgressRatio, bool IsActive,
        string StatusLabel, string Tone);

    /// <summary>
    /// Id is long so it can be passed directly to NavigateToLoanAsync.
    /// </summary>
    public sealed record LoanRowVm(long Id, string Name, string Subtitle, string OutstandingText, string Tone);

    /// <summary>
    /// Every field is display text already formatted by ReloadHistoryAsync's helpers.
    /// </summary>
    public sealed record HistoryRowVm(string Date, string Type, string Title, string AmountText, string Tone);
}
