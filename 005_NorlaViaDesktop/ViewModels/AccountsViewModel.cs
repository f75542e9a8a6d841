/*
 * Drives the accounts screen. It loads financial accounts into display rows, tracks the selected
 * account and that account's payment cards, and backs two editor windows: one for accounts and one
 * for cards. Choosing an account starts a card reload in the background, and a version counter
 * stops a slower, earlier request from overwriting a newer one. Service calls run under IsBusy,
 * and each change of IsBusy re-evaluates every command predicate. Editors are filled either from
 * the selection or from defaults. Amounts and the bank URL are checked locally, then the data goes
 * to the services as a draft and the lists are reloaded.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Finance;
using NorlaVia.Desktop.Ui;
using NorlaVia.Desktop.Views;
using System.Windows;

namespace NorlaVia.Desktop.ViewModels;

public sealed partial class AccountsViewModel : ObservableObject
{
    /// <summary>
    /// Immutable display snapshot of one account, built once from the service item; every label and
    /// tone string is computed in the constructor, so a changed account needs a new row from a
    /// reload rather than an update in place.
    /// </summary>
    public sealed class AccountRow
    {
        private AccountRow(FinancialAccountListItem source)
        {
            Source = source;
            Name = source.Name;
            TypeLabel = FinanceLabels.AccountType(source.Type);
            // Null currency becomes an empty string, and " eur " becomes "EUR", so the subtitle
            // and the money format get a consistent code.
            Currency = (source.Currency ?? string.Empty).Trim().ToUpperInvariant();
            IdentitySubtitle = TypeLabel + " · " + Currency;
            // The balance is formatted in the account's own currency, while the base label below
            // uses BalanceOrg in OrgCurrency, giving the same balance in two currencies side by
            // side.
            BalanceLabel = AccountPresentation.FormatMoney(source.Balance, Currency);
            BalanceContext = AccountPresentation.BalanceContext(source);
            BalanceBaseLabel = AccountPresentation.FormatMoney(source.BalanceOrg, source.OrgCurrency);
            BalanceBaseContext = AccountPresentation.BalanceBaseContext(source);
            // The test is strict: zero counts as non-negative, so only a balance below zero
            // switches BalanceTone to the warning tone.
            IsNegativeBalance = source.Balance < 0m;
            IsActive = source.IsActive;
            IncludeInCashflow = source.IncludeInCashflow;
            IsDefault = source.IsDefault;
            ActiveLabel = source.IsActive ? "Aktywne" : "Nieaktywne";
            ActiveTone = source.IsActive ? "success" : "neutral";
            CashflowLabel = source.IncludeInCashflow ? "Uwzględniane" : "Pominięte";
            CashflowTone = source.IncludeInCashflow ? "info" : "neutral";
            DefaultLabel = source.IsDefault ? "Domyślne" : "Nie";
            DefaultTone = source.IsDefault ? "success" : "neutral";
            AccountIconGlyph = AccountPresentation.AccountIconGlyph(source.Type);
            BalanceTone = IsNegativeBalance ? "warning" : "neutral";
        }

        public FinancialAccountListItem Source { get; }
        public string Name { get; }
        public string TypeLabel { get; }
        public string Currency { get; }
        public string IdentitySubtitle { get; }
        public string BalanceLabel { get; }
        public string BalanceContext { get; }
        public string BalanceBaseLabel { get; }
        public string BalanceBaseContext { get; }
        public string ActiveLabel { get; }
        public string ActiveTone { get; }
        public string CashflowLabel { get; }
        public string CashflowTone { get; }
        public string DefaultLabel { get; }
        public string DefaultTone { get; }
        public string AccountIconGlyph { get; }
        public string BalanceTone { get; }
        public bool IsNegativeBalance { get; }
        public bool IsActive { get; }
        public bool IncludeInCashflow { get; }
        public bool IsDefault { get; }
        /// <summary>
        /// Mirrors IsDefault so the view can bind a badge's visibility separately from the default
        /// flag itself.
        /// </summary>
        public bool ShowDefaultBadge => IsDefault;

        public static AccountRow From(FinancialAccountListItem source) => new(source);
    }

    /// <summary>
    /// Immutable display snapshot of one card, with the number masked for display and fallback
    /// labels for a blank expiry or note.
    /// </summary>
    public sealed class AccountCardRow
    {
        private AccountCardRow(AccountCardListItem source)
        {
            Source = source;
            MaskedNumber = AccountPresentation.MaskCardNumber(source.CardNumber);
            TypeLabel = FinanceLabels.AccountCardType(source.CardType);
            // Whitespace-only expiry text counts as missing, so the fallback label appears instead
            // of an empty cell.
            ValidThruLabel = string.IsNullOrWhiteSpace(source.ValidThru) ? "Bez terminu" : source.ValidThru!;
            ActiveLabel = source.IsActive ? "Aktywna" : "Nieaktywna";
            ActiveTone = source.IsActive ? "success" : "neutral";
            NoteLabel = string.IsNullOrWhiteSpace(source.Note) ? "Brak notatki" : source.Note!;
            CardIconGlyph = "\uE8C7";
        }

        public AccountCardListItem Source { get; }
        public string MaskedNumber { get; }
        public string TypeLabel { get; }
        public string ValidThruLabel { get; }
        public string ActiveLabel { get; }
        public string ActiveTone { get; }
        public string NoteLabel { get; }
        public string CardIconGlyph { get; }

        public static AccountCardRow From(AccountCardListItem source) => new(source);
    }

    /// <summary>
    /// Services injected by the constructor: accounts, cards, and the source of the currency
    /// dictionary used by LoadCurrencyOptionsAsync.
    /// </summary>
    private readonly IFinancialAccountService _accountService;
    private readonly IAccountCardService _cardService;
    private readonly INbpRatesService _nbpRatesService;
    /// <summary>
    /// Incremented by each card load that passes the null check; a load whose captured value no
    /// longer matches on return drops its results.
    /// </summary>
    private int _cardsLoadVersion;
    private bool _isBusy;
    private bool _isEditorOpen;
    private bool _isCardEditorOpen;
    private string? _editorError;
    private string? _openingBalanceFieldError;
    private string? _creditLimitFieldError;
    private string? _cardEditorError;
    /// <summary>
    /// Null means the account editor is in create mode; IsEditingExisting reads this field, so any
    /// change must be followed by NotifyEditorChrome.
    /// </summary>
    private int? _editingId;
    /// <summary>
    /// Same create-versus-edit switch for the card editor, read by IsEditingExistingCard and raised
    /// through NotifyCardEditorChrome.
    /// </summary>
    private long? _editingCardId;
    private FinancialAccountListItem? _selectedItem;
    private AccountCardListItem? _selectedCard;
    private string? _focusField;
    private bool _isDefault;
    /// <summary>
    /// Each editor has its own window session, so the account editor and the card editor can be
    /// open at the same time.
    /// </summary>
    private readonly EditorWindowSession _editorSession = new();
    private readonly EditorWindowSession _cardEditorSession = new();
    private bool _loginSecuritySms;
    private bool _loginSecurityApp;

    public ObservableCollection<AccountRow> Items { get; } = [];
    public ObservableCollection<AccountCardRow> Cards { get; } = [];
    /// <summary>
    /// Copied from the shared label tables at construction, so each view model gets its own
    /// collection instance.
    /// </summary>
    public ObservableCollection<UiCodeOption> Types { get; } = [.. FinanceLabels.AccountTypeOptions];
    /// <summary>
    /// Starts with PLN only; LoadCurrencyOptionsAsync replaces it with the dictionary list when one
    /// is available.
    /// </summary>
    public ObservableCollection<UiCodeOption> CurrencyOptions { get; } = [];
    public ObservableCollection<UiCodeOption> CardTypes { get; } = [.. FinanceLabels.AccountCardTypeOptions];
    public string EditorDescription { get; } = "Skonfiguruj rachunek, saldo początkowe i sposób uwzględniania w analizach.";
    public string CardEditorDescription { get; } = "Uzupełnij dane karty przypisanej do wybranego konta.";

    public AccountsViewModel(
        IFinancialAccountService accountService,
        IAccountCardService cardService,
        INbpRatesService nbpRatesService)
    {
        _accountService = accountService;
        _cardService = cardService;
        _nbpRatesService = nbpRatesService;
        CurrencyOptions.Add(new UiCodeOption("PLN", "PLN"));

        // Every command except the two cancel commands has a can-execute predicate built from
        // IsBusy and the current selection or editor state; none of them re-evaluate by
        // themselves, so NotifyCommands must run whenever those inputs change.
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        NewCommand = new AsyncRelayCommand(OpenCreateAsync, () => !IsBusy);
        EditCommand = new AsyncRelayCommand(OpenEditAsync, () => !IsBusy && SelectedItem is not null);
        DeleteCommand = new AsyncRelayCommand(DeleteAsync, () => !IsBusy && SelectedItem is not null);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => !IsBusy && IsEditorOpen);
        // The cancel commands have no predicate, so they stay enabled even while a save is in
        // progress.
        CancelEditCommand = new RelayCommand(CloseEditor);

        NewCardCommand = new RelayCommand(OpenCreateCard, () => !IsBusy && SelectedItem is not null);
        EditCardCommand = new RelayCommand(OpenEditCard, () => !IsBusy && SelectedCard is not null);
        DeleteCardCommand = new AsyncRelayCommand(DeleteCardAsync, () => !IsBusy && SelectedCard is not null);
        ToggleCardCommand = new AsyncRelayCommand(ToggleCardAsync, () => !IsBusy && SelectedCard is not null);
        SaveCardCommand = new AsyncRelayCommand(SaveCardAsync, () => !IsBusy && IsCardEditorOpen);
        CancelCardEditCommand = new RelayCommand(CloseCardEditor);
    }

    public IAsyncRelayCommand RefreshCommand { get; }
    public IAsyncRelayCommand NewCommand { get; }
    public IAsyncRelayCommand EditCommand { get; }
    public IAsyncRelayCommand DeleteCommand { get; }
    public IAsyncRelayCommand SaveCommand { get; }
    public IRelayCommand CancelEditCommand { get; }
    public IRelayCommand NewCardCommand { get; }
    public IRelayCommand EditCardCommand { get; }
    public IAsyncRelayCommand DeleteCardCommand { get; }
    public IAsyncRelayCommand ToggleCardCommand { get; }
    public IAsyncRelayCommand SaveCardCommand { get; }
    public IRelayCommand CancelCardEditCommand { get; }

    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public string SummaryText { get => _summaryText; private set => SetProperty(ref _summaryText, value); }

    /// <summary>
    /// Flipping the busy flag disables or re-enables all guarded commands at once; the notification
    /// fires only on a real change.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
                NotifyCommands();
        }
    }

    public bool IsEditorOpen { get => _isEditorOpen; private set => SetProperty(ref _isEditorOpen, value); }
    public bool IsCardEditorOpen { get => _isCardEditorOpen; private set => SetProperty(ref _isCardEditorOpen, value); }
    /// <summary>
    /// Computed from a plain field rather than a notifying property, so it and the titles below
    /// change in the view only when NotifyEditorChrome raises them.
    /// </summary>
    public bool IsEditingExisting => _editingId is not null;
    public string EditorTitle => !IsEditingExisting ? "Dodaj konto" : "Edytuj konto";
    public string PrimaryActionLabel => !IsEditingExisting ? "Dodaj konto" : "Zapisz zmiany";
    public string TypeLabel => FinanceLabels.AccountType(Type);
    public bool ShowTypeBadge => !string.IsNullOrWhiteSpace(Type);
    /// <summary>
    /// Both flags are false only for the CASH type, compared without regard to case; a null or
    /// blank type still shows the banking and credit-limit fields.
    /// </summary>
    public bool ShowBankingFields => !string.Equals(Type, "CASH", StringComparison.OrdinalIgnoreCase);
    public bool ShowCreditLimit => !string.Equals(Type, "CASH", StringComparison.OrdinalIgnoreCase);

    public string? EditorError { get => _editorError; private set => SetProperty(ref _editorError, value); }

    /// <summary>
    /// Setting or clearing the message also raises HasOpeningBalanceFieldError, so the view's error
    /// state follows the text.
    /// </summary>
    public string? OpeningBalanceFieldError
    {
        get => _openingBalanceFieldError;
        private set
        {
            if (SetProperty(ref _openingBalanceFieldError, value))
                OnPropertyChanged(nameof(HasOpeningBalanceFieldError));
        }
    }

    public string? CreditLimitFieldError
    {
        get => _creditLimitFieldError;
        private set
        {
            if (SetProperty(ref _creditLimitFieldError, value))
                OnPropertyChanged(nameof(HasCreditLimitFieldError));
        }
    }

    public bool HasOpeningBalanceFieldError => !string.IsNullOrWhiteSpace(OpeningBalanceFieldError);
    public bool HasCreditLimitFieldError => !string.IsNullOrWhiteSpace(CreditLimitFieldError);
    public string? CardEditorError { get => _cardEditorError; private set => SetProperty(ref _cardEditorError, value); }
    public bool IsEditingExistingCard => _editingCardId is not null;
    public string CardEditorTitle => !IsEditingExistingCard ? "Dodaj kartę" : "Edytuj kartę";
    public string CardPrimaryActionLabel => !IsEditingExistingCard ? "Dodaj kartę" : "Zapisz zmiany";
    public string CardTypeLabel => FinanceLabels.AccountCardType(CardType);
    public bool ShowCardTypeBadge => !string.IsNullOrWhiteSpace(CardType);
    public string CardAccountName => SelectedItem?.Name ?? "—";

    /// <summary>
    /// Shows the em dash placeholder when no account is selected or its currency is blank;
    /// otherwise it shows the code upper-cased.
    /// </summary>
    public string CardAccountCurrency
        => !string.IsNullOrWhiteSpace(SelectedItem?.Currency) ? SelectedItem!.Currency.ToUpperInvariant() : "—";

    public string? FocusField { get => _focusField; private set => SetProperty(ref _focusField, value); }

    /// <summary>
    /// Changing the selected account refreshes card-related labels and command states, then starts
    /// a card reload without awaiting it; LoadCardsAsync catches its own service errors.
    /// </summary>
    public FinancialAccountListItem? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (SetProperty(ref _selectedItem, value))
            {
                NotifyCardPresentation();
                NotifyCommands();
                _ = LoadCardsAsync();
            }
        }
    }

    /// <summary>
    /// Holds the service item, not the AccountCardRow wrapper, so edit, delete and toggle read its
    /// Id and fields directly.
    /// </summary>
    public AccountCardListItem? SelectedCard
    {
        get => _selectedCard;
        set
        {
            if (SetProperty(ref _selectedCard, value))
            {
                NotifyCardPresentation();
                NotifyCommands();
            }
        }
    }

    public bool HasSelectedAccount => SelectedItem is not null;
    public bool HasCards => Cards.Count > 0;
    public bool HasSelectedCard => SelectedCard is not null;
    public string SelectedAccountName => SelectedItem?.Name ?? string.Empty;

    /// <summary>
    /// Counts active and total cards from the loaded rows and prefixes the account name; it is
    /// empty when no account is selected, and it must be raised through NotifyCardPresentation
    /// after Cards changes.
    /// </summary>
    public string CardSummaryText
    {
        get
        {
            if (SelectedItem is null)
                return string.Empty;

            var activeCount = Cards.Count(card => card.Source.IsActive);
            var totalCount = Cards.Count;
            var cardsSummary = AccountPresentation.FormatActiveCardsSummary(activeCount, totalCount);
            return SelectedItem.Name + " · " + cardsSummary;
        }
    }

    /// <summary>
    /// A null card compares as not true, so with nothing selected the label offers activation.
    /// </summary>
    public string ToggleCardActionLabel => SelectedCard?.IsActive == true ? "Wyłącz" : "Aktywuj";

    public string? Name { get => _name; set => SetProperty(ref _name, value); }

    public string? Type
    {
        get => _type;
        set
        {
            if (SetProperty(ref _type, value))
            {
                OnPropertyChanged(nameof(TypeLabel));
                OnPropertyChanged(nameof(ShowTypeBadge));
                OnPropertyChanged(nameof(ShowBankingFields));
                OnPropertyChanged(nameof(ShowCreditLimit));
            }
        }
    }

    /// <summary>
    /// Input is trimmed and upper-cased before storing, and a code missing from the options list is
    /// added, so a currency outside the dictionary can still be shown and selected.
    /// </summary>
    public string? Currency
    {
        get => _currency;
        set
        {
            var normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
            if (SetProperty(ref _currency, normalized))
                EnsureCurrencyOption(normalized);
        }
    }

    /// <summary>
    /// Editing the text clears its own field error, so the message goes away as soon as the user
    /// types a correction.
    /// </summary>
    public string? OpeningBalanceText
    {
        get => _openingBalanceText;
        set
        {
            if (SetProperty(ref _openingBalanceText, value))
                OpeningBalanceFieldError = null;
        }
    }

    public string? CreditLimitText
    {
        get => _creditLimitText;
        set
        {
            if (SetProperty(ref _creditLimitText, value))
                CreditLimitFieldError = null;
        }
    }

    public string? BankAccountNumber
    {
        get => _bankAccountNumber;
        set => SetProperty(ref _bankAccountNumber, value);
    }

    public string? BankUrl
    {
        get => _bankUrl;
        set => SetProperty(ref _bankUrl, value);
    }

    public string? Note { get => _note; set => SetProperty(ref _note, value); }
    public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }
    public bool IncludeInCashflow { get => _includeInCashflow; set => SetProperty(ref _includeInCashflow, value); }
    public bool IsDefault { get => _isDefault; set => SetProperty(ref _isDefault, value); }
    public bool LoginSecuritySms { get => _loginSecuritySms; set => SetProperty(ref _loginSecuritySms, value); }
    public bool LoginSecurityApp { get => _loginSecurityApp; set => SetProperty(ref _loginSecurityApp, value); }
    public string? CardNumber { get => _cardNumber; set => SetProperty(ref _cardNumber, value); }

    public string? CardType
    {
        get => _cardType;
        set
        {
            if (SetProperty(ref _cardType, value))
            {
                OnPropertyChanged(nameof(CardTypeLabel));
                OnPropertyChanged(nameof(ShowCardTypeBadge));
            }
        }
    }

    public string? ValidThru { get => _validThru; set => SetProperty(ref _validThru, value); }
    public string? CardNote { get => _cardNote; set => SetProperty(ref _cardNote, value); }
    public bool CardIsActive { get => _cardIsActive; set => SetProperty(ref _cardIsActive, value); }

    /// <summary>
    /// Reloads currency options and accounts, rebuilds the rows and the summary, then restores the
    /// previous selection by Id. Errors are shown in Status instead of being thrown, and the busy
    /// flag is always reset.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        Status = "Ładowanie kont...";
        try
        {
            await LoadCurrencyOptionsAsync();
            var list = await _accountService.ListAsync();
            // Captured before Items is cleared, because the selection is restored by Id against
            // the new list.
            var selectedId = SelectedItem?.Id;
            Items.Clear();
            foreach (var item in list)
                Items.Add(AccountRow.From(item));

            var activeCount = list.Count(a => a.IsActive);
            var defaultName = list.FirstOrDefault(a => a.IsDefault)?.Name;

            // For example, three accounts, two of them active, with the default named Main give "3
            // kont · 2 aktywnych · Domyślne: Main"; the default part is left out when no account
            // is marked default.
            SummaryText = $"{list.Count} kont · {activeCount} aktywnych" +
                          (list.Any(a => a.IsDefault) ? " · Domyślne: " + defaultName : string.Empty);

            // If the old account is gone, as after a delete, the selection falls back to the first
            // account, or to null when the list is empty; setting it triggers the card reload.
            SelectedItem = selectedId.HasValue
                ? list.FirstOrDefault(a => a.Id == selectedId.Value) ?? (list.Count > 0 ? list[0] : null)
                : list.Count > 0
                    ? list[0]
                    : null;

            Status = $"Załadowano {list.Count} kont";
        }
        catch (Exception ex)
        {
            Status = "Błąd: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Clears the card state synchronously, so the previous account's cards never remain visible,
    /// then fetches cards for the current account.
    /// </summary>
    private async Task LoadCardsAsync()
    {
        // Switching accounts or reloading closes any open card editor, since its draft would be
        // tied to the old account.
        CloseCardEditor();
        SelectedCard = null;
        Cards.Clear();
        NotifyCardPresentation();
        NotifyCommands();

        if (SelectedItem is null)
            return;

        var accountId = SelectedItem.Id;
        // Tags this request. If the user selects another account during the await, that selection
        // starts a newer load and this one is dropped.
        var loadVersion = Interlocked.Increment(ref _cardsLoadVersion);

        try
        {
            var cards = await _cardService.ListAsync(accountId);
            // Both checks are needed: the version rejects superseded requests, and the Id check
            // rejects results when the selection has since moved.
            if (loadVersion != _cardsLoadVersion || SelectedItem?.Id != accountId)
                return;

            Cards.Clear();
            foreach (var card in cards)
                Cards.Add(AccountCardRow.From(card));

            // The first card becomes selected after each load, so toggling or saving moves the
            // selection back to the first card.
            SelectedCard = Cards.Count > 0 ? Cards[0].Source : null;
            NotifyCardPresentation();
            NotifyCommands();
        }
        catch (Exception ex)
        {
            // Failures of stale requests are swallowed so they do not overwrite the status of the
            // current view.
            if (loadVersion == _cardsLoadVersion && SelectedItem?.Id == accountId)
                Status = "Błąd kart: " + ex.Message;
        }
    }

    /// <summary>
    /// Refreshes currency options, then resets every field to the create defaults and opens the
    /// editor with focus on Name.
    /// </summary>
    private async Task OpenCreateAsync()
    {
        await LoadCurrencyOptionsAsync();
        _editingId = null;
        ClearFieldErrors();
        EditorError = null;
        Name = string.Empty;
        Type = "BANK";
        Currency = "PLN";
        // Formatted with the Polish culture, so zero appears as "0,00", the same as the
        // backing-field defaults.
        OpeningBalanceText = FormatAmount(0m);
        CreditLimitText = FormatAmount(0m);
        BankAccountNumber = BankUrl = Note = string.Empty;
        IsActive = true;
        IncludeInCashflow = true;
        IsDefault = false;
        LoginSecuritySms = LoginSecurityApp = false;
        // Raised explicitly because _editingId was just changed and the titles derive from it.
        NotifyEditorChrome();
        ShowAccountEditor();
        RequestFocus(nameof(Name));
    }

    /// <summary>
    /// Copies the selected account into the editor fields, turning null optional texts into empty
    /// strings so the bound text boxes never get null.
    /// </summary>
    private async Task OpenEditAsync()
    {
        if (SelectedItem is null)
            return;

        await LoadCurrencyOptionsAsync();
        var item = SelectedItem;
        _editingId = item.Id;
        ClearFieldErrors();
        EditorError = null;
        Name = item.Name;
        Type = item.Type;
        Currency = item.Currency;
        OpeningBalanceText = FormatAmount(item.OpeningBalance);
        CreditLimitText = FormatAmount(item.CreditLimit);
        BankAccountNumber = item.BankAccountNumber ?? string.Empty;
        BankUrl = item.BankUrl ?? string.Empty;
        Note = item.Note ?? string.Empty;
        IsActive = item.IsActive;
        IncludeInCashflow = item.IncludeInCashflow;
        IsDefault = item.IsDefault;
        LoginSecuritySms = item.LoginSecuritySms;
        LoginSecurityApp = item.LoginSecurityApp;
        NotifyEditorChrome();
        ShowAccountEditor();
        RequestFocus(nameof(Name));
    }

    /// <summary>
    /// Validates in a fixed order: opening balance, credit limit, then bank URL. The first failure
    /// sets its message and a focus request and stops before anything is saved. On success it saves
    /// the draft, closes the editor and reloads the accounts.
    /// </summary>
    private async Task SaveAsync()
    {
        EditorError = null;
        ClearFieldErrors();
        if (!TryParseAmount(OpeningBalanceText, out var openingBal))
        {
            OpeningBalanceFieldError = "Nieprawidłowe saldo otwarcia.";
            EditorError = OpeningBalanceFieldError;
            // Focus keys here are string literals, not property names, so they must stay in step
            // with whatever consumes FocusField.
            RequestFocus("OpeningBalance");
            return;
        }

        if (!TryParseAmount(CreditLimitText, out var creditLimit))
        {
            CreditLimitFieldError = "Nieprawidłowy limit kredytowy.";
            EditorError = CreditLimitFieldError;
            RequestFocus("CreditLimit");
            return;
        }

        if (!IsValidOptionalUrl(BankUrl))
        {
            EditorError = "Nieprawidłowy adres strony banku.";
            RequestFocus(nameof(BankUrl));
            return;
        }

        IsBusy = true;
        try
        {
            var draft = new FinancialAccountDraft(
                _editingId,
                Name,
                Type,
                Currency,
                BankAccountNumber,
                BankUrl,
                LoginSecuritySms,
                LoginSecurityApp,
                openingBal,
                creditLimit,
                IsActive,
                IncludeInCashflow,
                IsDefault,
                Note);

            // The draft carries _editingId first; it is null in create mode. Service errors of
            // both kinds stay in the open editor as EditorError, so the user's input is kept.
            await _accountService.SaveAsync(draft);
            CloseEditor();
            await LoadAsync();
        }
        catch (FinanceValidationException ex)
        {
            EditorError = ex.Message;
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

    /// <summary>
    /// Asks for confirmation, deletes the selected account, then reloads; the reload finds no
    /// matching Id and selects the first account.
    /// </summary>
    private async Task DeleteAsync()
    {
        if (SelectedItem is null)
            return;

        if (!ConfirmDialog.Delete($"Usunąć konto „{SelectedItem.Name}”?", "Konta"))
            return;

        IsBusy = true;
        try
        {
            await _accountService.DeleteAsync(SelectedItem.Id);
            CloseEditor();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Status = "Błąd usuwania: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// A new card always belongs to the currently selected account; without a selected account
    /// nothing happens.
    /// </summary>
    private void OpenCreateCard()
    {
        if (SelectedItem is null)
            return;

        // Clearing the card Id switches the editor into create mode, with the debit type and
        // active state as defaults.
        _editingCardId = null;
        CardEditorError = null;
        CardNumber = string.Empty;
        CardType = "DEBIT";
        ValidThru = string.Empty;
        CardNote = string.Empty;
        CardIsActive = true;
        NotifyCardEditorChrome();
        ShowCardEditor();
        RequestFocus(nameof(CardNumber));
    }

    /// <summary>
    /// Loads the selected card into the editor fields and remembers its Id so saving updates that
    /// card.
    /// </summary>
    private void OpenEditCard()
    {
        if (SelectedCard is null)
            return;

        _editingCardId = SelectedCard.Id;
        CardEditorError = null;
        CardNumber = SelectedCard.CardNumber;
        CardType = SelectedCard.CardType;
        ValidThru = SelectedCard.ValidThru ?? string.Empty;
        CardNote = SelectedCard.Note ?? string.Empty;
        CardIsActive = SelectedCard.IsActive;
        NotifyCardEditorChrome();
        ShowCardEditor();
        RequestFocus(nameof(CardNumber));
    }

    /// <summary>
    /// Binds the draft to the currently selected account's Id, saves it, then reloads the cards.
    /// Validation and other errors both stay in the card editor.
    /// </summary>
    private async Task SaveCardAsync()
    {
        if (SelectedItem is null)
            return;

        CardEditorError = null;
        IsBusy = true;
        try
        {
            var draft = new AccountCardDraft(
                _editingCardId,
                SelectedItem.Id,
                CardNumber,
                CardType,
                ValidThru,
                CardIsActive,
                CardNote);

            await _cardService.SaveAsync(draft);
            CloseCardEditor();
            await LoadCardsAsync();
            // Set after the reload, so this message replaces any status written while loading.
            Status = "Zapisano kartę.";
        }
        catch (FinanceValidationException ex)
        {
            CardEditorError = ex.Message;
        }
        catch (Exception ex)
        {
            CardEditorError = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The confirmation shows the masked number, the same form the card list uses.
    /// </summary>
    private async Task DeleteCardAsync()
    {
        if (SelectedItem is null || SelectedCard is null)
            return;

        var masked = AccountPresentation.MaskCardNumber(SelectedCard.CardNumber);
        if (!ConfirmDialog.Delete($"Usunąć kartę {masked}?", "Karty"))
            return;

        IsBusy = true;
        try
        {
            // The service receives both the account Id and the card Id.
            await _cardService.DeleteAsync(SelectedItem.Id, SelectedCard.Id);
            CloseCardEditor();
            await LoadCardsAsync();
        }
        catch (Exception ex)
        {
            Status = "Błąd usuwania karty: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The service flips the card's active state. After the reload the first card is selected
    /// again, and that card decides the toggle label.
    /// </summary>
    private async Task ToggleCardAsync()
    {
        if (SelectedItem is null || SelectedCard is null)
            return;

        IsBusy = true;
        try
        {
            await _cardService.ToggleActiveAsync(SelectedItem.Id, SelectedCard.Id);
            await LoadCardsAsync();
        }
        catch (Exception ex)
        {
            Status = "Błąd karty: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Marks the editor open before showing it so SaveCommand becomes enabled. The callback handed
    /// to Show resets the editor state and holds the same steps as the fallback branch of
    /// CloseEditor.
    /// </summary>
    private void ShowAccountEditor()
    {
        IsEditorOpen = true;
        NotifyEditorChrome();
        _editorSession.Show(this, () => new AccountsEditorView(), EditorTitle, () =>
        {
            IsEditorOpen = false;
            EditorError = null;
            ClearFieldErrors();
            FocusField = null;
            NotifyCommands();
        }, 680d, 800d, helpContextId: "accounts.editor");
        // The title is set again after Show, so the window caption matches EditorTitle for create
        // and edit modes alike.
        _editorSession.SetTitle(EditorTitle);
        NotifyCommands();
    }

    private void ShowCardEditor()
    {
        IsCardEditorOpen = true;
        NotifyCardEditorChrome();
        _cardEditorSession.Show(this, () => new AccountCardEditorView(), CardEditorTitle, () =>
        {
            IsCardEditorOpen = false;
            CardEditorError = null;
            FocusField = null;
            NotifyCommands();
        }, 600d, 610d, helpContextId: "accounts.card-editor");
        _cardEditorSession.SetTitle(CardEditorTitle);
        NotifyCommands();
    }

    /// <summary>
    /// When the window is open, closing it is enough, because the reset lives in the callback given
    /// to Show. The direct reset below covers the case where no window is open.
    /// </summary>
    private void CloseEditor()
    {
        if (_editorSession.IsOpen)
        {
            _editorSession.Close();
            return;
        }

        IsEditorOpen = false;
        EditorError = null;
        ClearFieldErrors();
        FocusField = null;
        NotifyCommands();
    }

    /// <summary>
    /// Follows the same pattern as CloseEditor, but only the error text and the open flag are reset
    /// here.
    /// </summary>
    private void CloseCardEditor()
    {
        if (_cardEditorSession.IsOpen)
        {
            _cardEditorSession.Close();
            return;
        }

        IsCardEditorOpen = false;
        CardEditorError = null;
        NotifyCommands();
    }

    /// <summary>
    /// Raises every property computed from _editingId or Type, so the header, the button text and
    /// the field visibility update together.
    /// </summary>
    private void NotifyEditorChrome()
    {
        OnPropertyChanged(nameof(IsEditingExisting));
        OnPropertyChanged(nameof(EditorTitle));
        OnPropertyChanged(nameof(PrimaryActionLabel));
        OnPropertyChanged(nameof(TypeLabel));
        OnPropertyChanged(nameof(ShowTypeBadge));
        OnPropertyChanged(nameof(ShowBankingFields));
        OnPropertyChanged(nameof(ShowCreditLimit));
    }

    private void NotifyCardEditorChrome()
    {
        OnPropertyChanged(nameof(IsEditingExistingCard));
        OnPropertyChanged(nameof(CardEditorTitle));
        OnPropertyChanged(nameof(CardPrimaryActionLabel));
        OnPropertyChanged(nameof(CardTypeLabel));
        OnPropertyChanged(nameof(ShowCardTypeBadge));
        OnPropertyChanged(nameof(CardAccountName));
        OnPropertyChanged(nameof(CardAccountCurrency));
    }

    /// <summary>
    /// Raises every property derived from SelectedItem, SelectedCard or Cards; it must run after
    /// any of those change.
    /// </summary>
    private void NotifyCardPresentation()
    {
        OnPropertyChanged(nameof(HasSelectedAccount));
        OnPropertyChanged(nameof(HasCards));
        OnPropertyChanged(nameof(HasSelectedCard));
        OnPropertyChanged(nameof(SelectedAccountName));
        OnPropertyChanged(nameof(CardSummaryText));
        OnPropertyChanged(nameof(ToggleCardActionLabel));
        OnPropertyChanged(nameof(CardAccountName));
        OnPropertyChanged(nameof(CardAccountCurrency));
    }

    /// <summary>
    /// Lists every command that has a predicate; the cancel commands are omitted because they are
    /// always enabled.
    /// </summary>
    private void NotifyCommands()
    {
        RefreshCommand.NotifyCanExecuteChanged();
        NewCommand.NotifyCanExecuteChanged();
        EditCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        NewCardCommand.NotifyCanExecuteChanged();
        EditCardCommand.NotifyCanExecuteChanged();
        DeleteCardCommand.NotifyCanExecuteChanged();
        ToggleCardCommand.NotifyCanExecuteChanged();
        SaveCardCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The Polish culture formats and parses amounts, and the invariant culture is the last parse
    /// attempt for dot-decimal input.
    /// </summary>
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// SetProperty raises nothing when the value is unchanged, so a repeated request for the same
    /// field re-raises the event by hand and the view can move focus again.
    /// </summary>
    private void RequestFocus(string field)
    {
        if (FocusField == field)
            OnPropertyChanged(nameof(FocusField));
        else
            FocusField = field;
    }

    private void ClearFieldErrors()
    {
        OpeningBalanceFieldError = null;
        CreditLimitFieldError = null;
    }

    /// <summary>
    /// Rebuilds the currency list from the dictionary when its schema is ready, falls back to PLN
    /// when the list ends up empty, and re-adds the current currency if the dictionary lacks it.
    /// </summary>
    private async Task LoadCurrencyOptionsAsync()
    {
        try
        {
            // Read before the list is cleared, so the editor's current code can be added back
            // after the rebuild.
            var current = Currency;
            CurrencyOptions.Clear();
            if (await _nbpRatesService.IsSchemaReadyAsync())
            {
                var dict = await _nbpRatesService.GetDictionaryAsync();
                foreach (var item in dict)
                    CurrencyOptions.Add(new UiCodeOption(item.Code, item.Code));
            }

            if (CurrencyOptions.Count == 0)
                CurrencyOptions.Add(new UiCodeOption("PLN", "PLN"));

            EnsureCurrencyOption(current);
        }
        catch
        {
            if (CurrencyOptions.Count == 0)
                CurrencyOptions.Add(new UiCodeOption("PLN", "PLN"));
        }
    }

    /// <summary>
    /// Blank codes are ignored. Matching ignores case, so "eur" is not added when "EUR" is already
    /// present.
    /// </summary>
    private void EnsureCurrencyOption(string? currency)
    {
        if (string.IsNullOrWhiteSpace(currency))
            return;
        if (CurrencyOptions.Any(o => string.Equals(o.Code, currency, StringComparison.OrdinalIgnoreCase)))
            return;
        CurrencyOptions.Add(new UiCodeOption(currency, currency));
    }

    /// <summary>
    /// N2 in the Polish culture uses a comma for decimals and a space-like group separator, so
    /// 1234.5 formats as "1 234,50".
    /// </summary>
    private static string FormatAmount(decimal amount) => amount.ToString("N2", Pl);

    /// <summary>
    /// Accepts Polish-formatted text and falls back to dot decimals. Blank or null input returns
    /// false with zero as the amount, so an empty field is rejected rather than read as zero.
    /// </summary>
    internal static bool TryParseAmount(string? text, out decimal amount)
    {
        amount = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Both no-break space characters become plain spaces, so text with either form of group
        // separator, as produced by formatting, goes through the same steps below.
        var s = text.Trim()
                    .Replace('\u00A0', ' ')
                    .Replace('\u202F', ' ');
        if (decimal.TryParse(s, NumberStyles.Number, Pl, out amount))
            return true;
        // Removing spaces makes "1 234,50" into "1234,50", which the Polish culture reads as
        // 1234.50 even when its own group separator is not a plain space.
        var compact = s.Replace(" ", string.Empty);
        if (decimal.TryParse(compact, NumberStyles.Number, Pl, out amount))
            return true;
        // Last attempt: commas become dots and the text is read with the invariant culture, so
        // "12.50" gives 12.50; "1.234,50" turns into "1.234.50" and fails.
        return decimal.TryParse(compact.Replace(',', '.'), NumberStyles.Number, Inv, out amount);
    }

    /// <summary>
    /// An empty URL is allowed. Text without a scheme is checked as if it had the https prefix, so
    /// "bank.example" passes. The stored BankUrl itself is left unchanged.
    /// </summary>
    private static bool IsValidOptionalUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return true;

        var candidate = url.Trim();
        if (!candidate.Contains("://", StringComparison.Ordinal))
            candidate = "https://" + candidate;

        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri))
            return false;

        // An explicit non-web scheme such as ftp keeps its own scheme, so it fails this check.
        return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
    }

    /// <summary>
    /// Backing fields for the form, with initial values that match the create defaults in
    /// OpenCreateAsync and OpenCreateCard.
    /// </summary>
    private string _status = string.Empty;
    private string _summaryText = string.Empty;
    private string? _name = string.Empty;
    private string? _type = "BANK";
    private string? _currency = "PLN";
    private string? _openingBalanceText = "0,00";
    private string? _creditLimitText = "0,00";
    private string? _bankAccountNumber = string.Empty;
    private string? _bankUrl = string.Empty;
    private string? _note = string.Empty;
    private bool _isActive = true;
    private bool _includeInCashflow = true;
    private string? _cardNumber = string.Empty;
    private string? _cardType = "DEBIT";
    private string? _validThru = string.Empty;
    private string? _cardNote = string.Empty;
    private bool _cardIsActive = true;
}
