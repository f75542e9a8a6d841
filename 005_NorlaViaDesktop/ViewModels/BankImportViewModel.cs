/*
 * Runs a bank statement import screen in WPF. LoadAsync fills the account, portfolio and category
 * lists from the import service, and BrowseFile or PrepareSelectedFile records an XLSX path.
 * AnalyzeAsync then asks the service for a preview and wraps each preview row in a
 * BankImportRowItem that the user can select, categorise or mark as a transfer. CommitAsync checks
 * those choices, sends them back with the held preview, shows a result dialog and resets through
 * CancelPreview. IsBusy and HasPreview gate every command, and row change events keep
 * SelectedCount current. LoadAsync should run before AnalyzeAsync, because each row's category and
 * destination choices come from the lists it fills.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Finance;
using NorlaVia.Desktop.Ui;
using Microsoft.Win32;

namespace NorlaVia.Desktop.ViewModels;

public sealed class BankImportViewModel : ObservableObject
{
    /// <summary>
    /// Sole data source for this view model, used for the form options, the preview and the commit.
    /// </summary>
    private readonly IBankImportService _bankImportService;
    private bool _isBusy;
    private bool _hasPreview;
    private string _status = string.Empty;
    /// <summary>
    /// The same prompt literal is restored in LoadAsync and CancelPreview, so a wording change has
    /// to be made in all three places.
    /// </summary>
    private string _summaryText = "Wybierz konto i plik XLSX wyciągu (Millennium lub PKO BP).";
    /// <summary>
    /// An empty or whitespace path means no file is chosen; both CanAnalyze and AnalyzeAsync test
    /// for that.
    /// </summary>
    private string _selectedFilePath = string.Empty;
    private string _selectedFileName = "Nie wybrano pliku";
    private string _previewFileLabel = string.Empty;
    private BankImportAccountOption? _selectedAccount;
    private BankImportCategoryOption? _bulkCategory;
    /// <summary>
    /// The preview is held from AnalyzeAsync until CommitAsync and passed back to the service on
    /// commit; null means no preview is open.
    /// </summary>
    private BankImportPreview? _preview;
    private BankImportPreviewFilter _previewFilter;
    private int _totalCount;
    private int _newCount;
    private int _likelyDuplicateCount;
    private int _selectedCount;
    /// <summary>
    /// Holds 0 or 1 and is changed only through Interlocked, so a second commit started while one
    /// is running returns at once.
    /// </summary>
    private int _commitInFlight;

    public BankImportViewModel(IBankImportService bankImportService)
    {
        _bankImportService = bankImportService;

        // The CanExecute lambdas read IsBusy, HasPreview and other state, but commands are not
        // requeried on their own, so NotifyCommands or a targeted NotifyCanExecuteChanged must
        // follow every change to that state.
        LoadCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        BrowseCommand = new RelayCommand(BrowseFile, () => !IsBusy);
        AnalyzeCommand = new AsyncRelayCommand(AnalyzeAsync, CanAnalyze);
        CommitCommand = new AsyncRelayCommand(CommitAsync, CanCommit);
        CancelPreviewCommand = new RelayCommand(CancelPreview, () => HasPreview && !IsBusy);
        SelectAllNewCommand = new RelayCommand(SelectAllNew, () => HasPreview && !IsBusy);
        SelectNoneCommand = new RelayCommand(SelectNone, () => HasPreview && !IsBusy);
        SelectVisibleNewCommand = new RelayCommand(SelectVisibleNew, () => HasPreview && !IsBusy);
        ApplyBulkCategoryCommand = new RelayCommand(ApplyBulkCategory, CanApplyBulkCategory);
        SetFilterAllCommand = new RelayCommand(() => PreviewFilter = BankImportPreviewFilter.All, () => HasPreview && !IsBusy);
        SetFilterNewCommand = new RelayCommand(() => PreviewFilter = BankImportPreviewFilter.New, () => HasPreview && !IsBusy);
        SetFilterDuplicatesCommand = new RelayCommand(() => PreviewFilter = BankImportPreviewFilter.Duplicates, () => HasPreview && !IsBusy);
    }

    /// <summary>
    /// The action returned by the presenter decides whether CommitAsync navigates after a
    /// successful import.
    /// </summary>
    public Func<ImportResultDialogModel, ImportResultDialogAction>? ImportResultPresenter { get; set; }
    /// <summary>
    /// Awaited only after a successful commit whose dialog returned ViewTransactions; when null, no
    /// navigation happens.
    /// </summary>
    public Func<Task>? NavigateToTransactionsAsync { get; set; }

    public ObservableCollection<BankImportAccountOption> Accounts { get; } = [];
    public ObservableCollection<BankImportPortfolioOption> Portfolios { get; } = [];
    public ObservableCollection<BankImportCategoryOption> Categories { get; } = [];
    /// <summary>
    /// These subsets are filled in LoadAsync by category Kind. Rows of an open preview hold these
    /// same instances (see CategoriesFor), so reloading the options also changes the choices those
    /// rows offer.
    /// </summary>
    public ObservableCollection<BankImportCategoryOption> ExpenseCategories { get; } = [];
    public ObservableCollection<BankImportCategoryOption> IncomeCategories { get; } = [];
    /// <summary>
    /// Rows holds every preview row. VisibleRows is a copy filtered by PreviewFilter that is
    /// rebuilt on demand, not filtered live.
    /// </summary>
    public ObservableCollection<BankImportRowItem> Rows { get; } = [];
    public ObservableCollection<BankImportRowItem> VisibleRows { get; } = [];

    public IAsyncRelayCommand LoadCommand { get; }
    public IRelayCommand BrowseCommand { get; }
    public IAsyncRelayCommand AnalyzeCommand { get; }
    public IAsyncRelayCommand CommitCommand { get; }
    public IRelayCommand CancelPreviewCommand { get; }
    public IRelayCommand SelectAllNewCommand { get; }
    public IRelayCommand SelectNoneCommand { get; }
    public IRelayCommand SelectVisibleNewCommand { get; }
    public IRelayCommand ApplyBulkCategoryCommand { get; }
    public IRelayCommand SetFilterAllCommand { get; }
    public IRelayCommand SetFilterNewCommand { get; }
    public IRelayCommand SetFilterDuplicatesCommand { get; }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string SummaryText
    {
        get => _summaryText;
        private set => SetProperty(ref _summaryText, value);
    }

    public string PreviewFileLabel
    {
        get => _previewFileLabel;
        private set => SetProperty(ref _previewFileLabel, value);
    }

    /// <summary>
    /// This is computed, so nothing raises its change when PreviewFileLabel or SummaryText change;
    /// the methods that set those raise HeaderSubtitle themselves.
    /// </summary>
    public string HeaderSubtitle => HasPreview ? PreviewFileLabel : SummaryText;

    /// <summary>
    /// The count covers new rows and overwrite rows alike: three selected new rows plus one
    /// overwrite give "(4)".
    /// </summary>
    public string CommitButtonLabel => $"Importuj zaznaczone ({SelectedCount})";

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // SetProperty returns true only on a real change, so CanEditPreview and the command
            // states are refreshed only when busy actually flips.
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(CanEditPreview));
                NotifyCommands();
            }
        }
    }

    public bool HasPreview
    {
        get => _hasPreview;
        private set
        {
            // Flipping HasPreview switches the setup panel and the header text and re-enables or
            // disables every preview-only command.
            if (SetProperty(ref _hasPreview, value))
            {
                OnPropertyChanged(nameof(ShowSetup));
                OnPropertyChanged(nameof(HeaderSubtitle));
                OnPropertyChanged(nameof(CanEditPreview));
                NotifyCommands();
            }
        }
    }

    public bool ShowSetup => !HasPreview;

    public bool CanEditPreview => HasPreview && !IsBusy;

    public string SelectedFileName
    {
        get => _selectedFileName;
        private set => SetProperty(ref _selectedFileName, value);
    }

    public BankImportAccountOption? SelectedAccount
    {
        get => _selectedAccount;
        set
        {
            // Only AnalyzeCommand depends on the account. Destination lists of rows that already
            // exist are not rebuilt when it changes.
            if (SetProperty(ref _selectedAccount, value))
                AnalyzeCommand.NotifyCanExecuteChanged();
        }
    }

    public BankImportCategoryOption? BulkCategory
    {
        get => _bulkCategory;
        set
        {
            if (SetProperty(ref _bulkCategory, value))
                ApplyBulkCategoryCommand.NotifyCanExecuteChanged();
        }
    }

    public BankImportPreviewFilter PreviewFilter
    {
        get => _previewFilter;
        set
        {
            // Switching filter rebuilds VisibleRows at once; setting the value it already has does
            // nothing.
            if (SetProperty(ref _previewFilter, value))
            {
                OnPropertyChanged(nameof(IsFilterAll));
                OnPropertyChanged(nameof(IsFilterNew));
                OnPropertyChanged(nameof(IsFilterDuplicates));
                RebuildVisibleRows();
            }
        }
    }

    public bool IsFilterAll => PreviewFilter == BankImportPreviewFilter.All;
    public bool IsFilterNew => PreviewFilter == BankImportPreviewFilter.New;
    public bool IsFilterDuplicates => PreviewFilter == BankImportPreviewFilter.Duplicates;

    public int TotalCount
    {
        get => _totalCount;
        private set => SetProperty(ref _totalCount, value);
    }

    public int NewCount
    {
        get => _newCount;
        private set => SetProperty(ref _newCount, value);
    }

    public int LikelyDuplicateCount
    {
        get => _likelyDuplicateCount;
        private set => SetProperty(ref _likelyDuplicateCount, value);
    }

    public int SelectedCount
    {
        get => _selectedCount;
        private set
        {
            // SelectedCount is set only by RefreshSelectedCount and CancelPreview. It drives the
            // commit label, CommitCommand and ApplyBulkCategoryCommand.
            if (SetProperty(ref _selectedCount, value))
            {
                OnPropertyChanged(nameof(CommitButtonLabel));
                CommitCommand.NotifyCanExecuteChanged();
                ApplyBulkCategoryCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public async Task LoadAsync()
    {
        // Setting IsBusy here disables every command while options are fetched.
        IsBusy = true;
        Status = "Ładowanie opcji importu...";

        try
        {
            var options = await _bankImportService.GetFormOptionsAsync();

            Accounts.Clear();
            foreach (var account in options.Accounts)
                Accounts.Add(account);

            Portfolios.Clear();
            foreach (var portfolio in options.Portfolios)
                Portfolios.Add(portfolio);

            Categories.Clear();
            ExpenseCategories.Clear();
            IncomeCategories.Clear();

            // The Kind test here is case-sensitive, so a category with any other Kind is listed
            // only in Categories.
            foreach (var category in options.Categories)
            {
                Categories.Add(category);
                if (category.Kind == "EXPENSE")
                    ExpenseCategories.Add(category);
                else if (category.Kind == "INCOME")
                    IncomeCategories.Add(category);
            }

            // An account that is already chosen is kept after a reload. With no accounts the
            // selection stays null, and analysis stays disabled.
            SelectedAccount ??= Accounts.FirstOrDefault();

            // While a preview is open its label and status are left untouched.
            if (!HasPreview)
            {
                SummaryText = "Wybierz konto i plik XLSX wyciągu (Millennium lub PKO BP).";
                Status = $"Gotowe. Konta: {Accounts.Count}, kategorie: {Categories.Count}.";
                OnPropertyChanged(nameof(HeaderSubtitle));
            }
        }
        catch (Exception ex)
        {
            // Load failures only reach Status; no dialog is shown.
            Status = "Błąd: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void BrowseFile()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Wyciąg (*.xlsx)|*.xlsx",
            CheckFileExists = true,
            Multiselect = false,
            Title = "Wybierz plik XLSX wyciągu"
        };

        // ShowDialog returns a nullable bool, and anything but true (cancel or close) leaves the
        // stored path unchanged.
        if (dialog.ShowDialog() != true)
        {
            // Focus goes back to the window WindowOwner resolves on both the cancel and the
            // success path.
            WindowOwner.Activate(WindowOwner.ResolveMain());
            return;
        }

        _selectedFilePath = dialog.FileName;
        SelectedFileName = Path.GetFileName(dialog.FileName);
        AnalyzeCommand.NotifyCanExecuteChanged();
        Status = "Wybrano plik: " + SelectedFileName;
        WindowOwner.Activate(WindowOwner.ResolveMain());
    }

    /// <summary>
    /// Sets the path without a dialog. It throws ArgumentException for null, empty or whitespace
    /// input, but checks neither that the file exists nor its extension.
    /// </summary>
    public void PrepareSelectedFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _selectedFilePath = path;
        SelectedFileName = Path.GetFileName(path);
        AnalyzeCommand.NotifyCanExecuteChanged();
        Status = "Wybrano plik: " + SelectedFileName;
    }

    private async Task AnalyzeAsync()
    {
        // Repeats part of CanAnalyze so that the service is never called without an account or a
        // path.
        if (SelectedAccount is null || string.IsNullOrWhiteSpace(_selectedFilePath))
            return;

        IsBusy = true;
        Status = "Analiza wyciągu...";

        try
        {
            // Rows are cleared only after the service returns, so a failed preview leaves the
            // collections as they were.
            _preview = await _bankImportService.PreviewAsync(SelectedAccount.Id, _selectedFilePath);
            ClearRows();

            foreach (var row in _preview.Rows)
            {
                // Each row shares the category list for its type and gets its own destination list
                // built against the current account.
                var item = new BankImportRowItem(row, CategoriesFor(row.Type), BuildDestinationOptions(row.Type));
                // Subscribing lets selection and assignment edits recount SelectedCount; ClearRows
                // removes the handler again.
                item.PropertyChanged += OnRowPropertyChanged;
                Rows.Add(item);
            }

            // If the filter is already All the setter changes nothing and does not rebuild, which
            // is why RebuildVisibleRows is also called below.
            PreviewFilter = BankImportPreviewFilter.All;
            TotalCount = _preview.Stats.Total;
            NewCount = _preview.Stats.NewCount;
            LikelyDuplicateCount = _preview.Stats.LikelyExisting;
            PreviewFileLabel = "Plik: " + _preview.SourceFilename + " · waluta: " + _preview.Currency;
            // HasPreview turns true only after the rows and counts are in place, so preview
            // commands never see a half-built list.
            HasPreview = true;
            RebuildVisibleRows();
            // Counts the rows that came back already selected from the row items.
            RefreshSelectedCount();
            SummaryText = PreviewFileLabel;
            Status = $"Przejrzyj wiersze, przypisz kategorie lub oznacz transfer. Zaznaczono domyślnie {_preview.Stats.NewCount} nowych.";
            OnPropertyChanged(nameof(HeaderSubtitle));
        }
        catch (BankImportException ex)
        {
            // Messages from the import service are shown as they are, with a warning icon; any
            // other exception gets a prefix and an error icon.
            Status = ex.Message;
            MessageBox.Show(ex.Message, "Import transakcji", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            Status = "Błąd analizy: " + ex.Message;
            MessageBox.Show(Status, "Import transakcji", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task CommitAsync()
    {
        // IsBusy is checked as well, because this method can be reached while a load or analysis
        // is running.
        if (_preview is null || IsBusy)
            return;

        // Single-flight guard so a double-click cannot post twice.
        if (Interlocked.CompareExchange(ref _commitInFlight, 1, 0) != 0)
            return;

        try
        {
            // Flags on rows that cannot be selected or overwritten are ignored here, matching
            // RefreshSelectedCount.
            var importRows = Rows
                .Where(row => row.IsSelected && row.CanSelect)
                .ToList();

            var overwriteRows = Rows
                .Where(row => row.IsOverwrite && row.CanOverwrite)
                .ToList();

            if (importRows.Count == 0 && overwriteRows.Count == 0)
            {
                Status = "Zaznacz co najmniej jedną nową transakcję lub nadpisanie.";
                return;
            }

            var allRows = importRows.Concat(overwriteRows).ToList();

            // Validation reports only the first row in error, and nothing is sent until every
            // check passes. Transfers need no category.
            var missingCategory = allRows.FirstOrDefault(row => !row.IsTransfer && row.SelectedCategory is null);
            if (missingCategory is not null)
            {
                Status = $"Brak kategorii dla wiersza {missingCategory.RowNo}.";
                MessageBox.Show(Status, "Import transakcji", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var missingDestination = allRows.FirstOrDefault(row => row.IsTransfer && row.SelectedDestination is null);
            if (missingDestination is not null)
            {
                // An income transfer needs a source and an expense transfer needs a target, so the
                // message names whichever one is missing.
                var missing = missingDestination.IsIncome ? "źródła" : "celu";
                Status = $"Brak {missing} transferu dla wiersza {missingDestination.RowNo}.";
                MessageBox.Show(Status, "Import transakcji", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // IsBusy is raised only after validation, so a rejected commit leaves the screen
            // editable. The outer finally still releases the commit flag.
            IsBusy = true;
            Status = "Importowanie transakcji...";

            try
            {
                // The service receives the keys to import, one assignment for each row in allRows,
                // and the keys to overwrite, together with the held preview.
                var result = await _bankImportService.CommitAsync(
                    _preview,
                    importRows.Select(row => row.RowKey).ToList(),
                    allRows.Select(ToAssignment).ToList(),
                    overwriteRows.Select(row => row.RowKey).ToList());

                Status = $"Zaimportowano {result.Imported}, nadpisano {result.Overwritten}, pominięto {result.Skipped}.";

                var dialogModel = ImportResultDialog.CreateSuccessModel(
                    result.Imported,
                    result.Skipped,
                    result.Overwritten,
                    result.SkippedItems);

                // The dialog is shown before the preview is torn down, so the user still sees the
                // rows behind it.
                var action = PresentImportResult(dialogModel);

                CancelPreview();
                SummaryText = Status;
                OnPropertyChanged(nameof(HeaderSubtitle));

                // Navigation runs while IsBusy and the commit flag are still set; both are
                // released only after it finishes.
                if (action == ImportResultDialogAction.ViewTransactions && NavigateToTransactionsAsync is not null)
                    await NavigateToTransactionsAsync();
            }
            catch (BankImportException ex)
            {
                // After a failed save the preview and row choices stay as they were, so the user
                // can correct them and commit again.
                Status = ex.Message;
                PresentImportResult(ImportResultDialog.CreateFailureModel(
                    "Nie udało się zapisać wybranych transakcji. Sprawdź zaznaczenie, kategorie i transfery, a następnie spróbuj ponownie.",
                    1,
                    ex.Message));
            }
            catch (Exception ex)
            {
                Status = "Błąd importu: " + ex.Message;
                PresentImportResult(ImportResultDialog.CreateFailureModel(
                    "Wystąpił problem podczas zapisu importu. Dane podglądu zostały zachowane.",
                    1,
                    ex.Message));
            }
            finally
            {
                IsBusy = false;
            }
        }
        finally
        {
            // The flag is reset on every exit, including the early returns for an empty selection
            // or a failed check.
            Interlocked.Exchange(ref _commitInFlight, 0);
        }
    }

    /// <summary>
    /// Transfers carry no category, plus the account or portfolio id of their destination. The
    /// null-forgiving category access assumes CommitAsync has already rejected non-transfer rows
    /// without a category.
    /// </summary>
    private static BankImportAssignment ToAssignment(BankImportRowItem row)
    {
        if (row.IsTransfer)
        {
            return new BankImportAssignment(
                row.RowKey,
                null,
                true,
                row.SelectedDestination?.AccountId,
                row.SelectedDestination?.PortfolioId);
        }

        return new BankImportAssignment(row.RowKey, row.SelectedCategory!.Id, false);
    }

    /// <summary>
    /// Shows the standard import result dialog, or the injected presenter when one is set.
    /// </summary>
    private ImportResultDialogAction PresentImportResult(ImportResultDialogModel model)
        => ImportResultPresenter is not null ? ImportResultPresenter(model) : ImportResultDialog.Show(model);

    /// <summary>
    /// Used by the cancel command and after a successful commit. The chosen file path is kept, so
    /// the same file can be analysed again right away.
    /// </summary>
    private void CancelPreview()
    {
        ClearRows();
        _preview = null;
        HasPreview = false;
        BulkCategory = null;
        PreviewFilter = BankImportPreviewFilter.All;
        TotalCount = 0;
        NewCount = 0;
        LikelyDuplicateCount = 0;
        SelectedCount = 0;
        PreviewFileLabel = string.Empty;
        SummaryText = "Wybierz konto i plik XLSX wyciągu (Millennium lub PKO BP).";
        Status = "Anulowano przegląd importu.";
        OnPropertyChanged(nameof(HeaderSubtitle));
        OnPropertyChanged(nameof(CommitButtonLabel));
    }

    private void ClearRows()
    {
        // Handlers are detached before the rows are dropped, so discarded rows no longer call
        // OnRowPropertyChanged.
        foreach (var row in Rows)
            row.PropertyChanged -= OnRowPropertyChanged;
        Rows.Clear();
        VisibleRows.Clear();
    }

    private void SelectAllNew()
    {
        // Only rows that allow selection are touched, and overwrite flags are left alone.
        foreach (var row in Rows.Where(item => item.CanSelect))
            row.IsSelected = true;
        RefreshSelectedCount();
    }

    private void SelectNone()
    {
        // Clears both import selection and overwrite flags, so SelectedCount drops to zero.
        foreach (var row in Rows.Where(item => item.CanSelect))
            row.IsSelected = false;
        foreach (var row in Rows.Where(item => item.CanOverwrite))
            row.IsOverwrite = false;
        RefreshSelectedCount();
    }

    private void SelectVisibleNew()
    {
        // Works on VisibleRows only, so with the Duplicates filter on it affects just the
        // selectable rows shown there.
        foreach (var row in VisibleRows.Where(item => item.CanSelect))
            row.IsSelected = true;
        RefreshSelectedCount();
    }

    private void ApplyBulkCategory()
    {
        if (BulkCategory is null || !CanApplyBulkCategory())
            return;

        // Applies to the same rows that SelectedCount counts.
        var selected = Rows.Where(item => (item.IsSelected && item.CanSelect) || (item.IsOverwrite && item.CanOverwrite));
        foreach (var row in selected)
        {
            // Transfers are skipped, and so is any row whose Type differs from the category Kind,
            // ignoring case; an EXPENSE category leaves INCOME rows unchanged.
            if (!row.IsTransfer && string.Equals(row.Type, BulkCategory.Kind, StringComparison.OrdinalIgnoreCase))
                row.SelectedCategory = BulkCategory;
        }
    }

    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any of these row changes triggers a full recount over all rows.
        if (e.PropertyName is nameof(BankImportRowItem.IsSelected) or
            nameof(BankImportRowItem.IsOverwrite) or
            nameof(BankImportRowItem.SelectedCategory) or
            nameof(BankImportRowItem.IsTransfer) or
            nameof(BankImportRowItem.SelectedDestination))
        {
            RefreshSelectedCount();
        }
    }

    private void RefreshSelectedCount()
    {
        // For example, row A selected and selectable, row B marked overwrite and overwritable, and
        // row C selected but not selectable give a count of 2.
        SelectedCount = Rows.Count(row => (row.IsSelected && row.CanSelect) || (row.IsOverwrite && row.CanOverwrite));
    }

    private void RebuildVisibleRows()
    {
        // Rebuilding keeps the order of Rows.
        VisibleRows.Clear();
        foreach (var row in Rows.Where(MatchesFilter))
            VisibleRows.Add(row);
    }

    /// <summary>
    /// Any filter other than New or Duplicates shows every row.
    /// </summary>
    private bool MatchesFilter(BankImportRowItem row) => PreviewFilter switch
    {
        BankImportPreviewFilter.New => row.IsNew,
        BankImportPreviewFilter.Duplicates => row.IsLikelyDuplicate,
        _ => true
    };

    /// <summary>
    /// Any type other than exactly "INCOME" gets the expense categories.
    /// </summary>
    private ObservableCollection<BankImportCategoryOption> CategoriesFor(string type) =>
        type == "INCOME" ? IncomeCategories : ExpenseCategories;

    private ObservableCollection<BankImportDestinationOption> BuildDestinationOptions(string type)
    {
        // The import account is left out so a transfer cannot point back at it. With no account
        // chosen the id is 0, and every account is offered.
        var importAccountId = SelectedAccount?.Id ?? 0;
        var options = new ObservableCollection<BankImportDestinationOption>();

        foreach (var account in Accounts.Where(account => account.Id != importAccountId))
            options.Add(BankImportDestinationOption.ForAccount(account));

        // Portfolios are offered as targets only for expense rows.
        if (string.Equals(type, "EXPENSE", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var portfolio in Portfolios)
                options.Add(BankImportDestinationOption.ForPortfolio(portfolio));
        }

        return options;
    }

    /// <summary>
    /// Analysis is blocked while a preview is open, so the preview has to be cancelled or committed
    /// before a new file is read.
    /// </summary>
    private bool CanAnalyze() => !IsBusy && SelectedAccount is not null && !string.IsNullOrWhiteSpace(_selectedFilePath) && !HasPreview;

    private bool CanCommit() => !IsBusy && HasPreview && SelectedCount > 0;

    private bool CanApplyBulkCategory() => HasPreview && !IsBusy && BulkCategory is not null && SelectedCount > 0;

    /// <summary>
    /// Called whenever IsBusy or HasPreview changes, because every command's CanExecute reads at
    /// least one of them.
    /// </summary>
    private void NotifyCommands()
    {
        LoadCommand.NotifyCanExecuteChanged();
        BrowseCommand.NotifyCanExecuteChanged();
        AnalyzeCommand.NotifyCanExecuteChanged();
        CommitCommand.NotifyCanExecuteChanged();
        CancelPreviewCommand.NotifyCanExecuteChanged();
        SelectAllNewCommand.NotifyCanExecuteChanged();
        SelectNoneCommand.NotifyCanExecuteChanged();
        SelectVisibleNewCommand.NotifyCanExecuteChanged();
        ApplyBulkCategoryCommand.NotifyCanExecuteChanged();
        SetFilterAllCommand.NotifyCanExecuteChanged();
        SetFilterNewCommand.NotifyCanExecuteChanged();
        SetFilterDuplicatesCommand.NotifyCanExecuteChanged();
    }
}
