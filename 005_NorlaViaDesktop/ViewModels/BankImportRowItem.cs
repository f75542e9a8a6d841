/*
 * Wraps bank import preview rows for display and editing in a desktop grid, and defines the
 * transfer destinations a row may point to. Each row item reads its match status once, in the
 * constructor, to fix whether it can be selected or overwrite an existing transaction. The
 * selection, overwrite and transfer setters check those flags, then raise change notifications for
 * the dependent "can edit" properties. Switching a row to or from a transfer clears whichever of
 * the category or destination no longer applies.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using NorlaVia.Application.Finance;

namespace NorlaVia.Desktop.ViewModels;

/// <summary>
/// A transfer target that refers to exactly one account or one portfolio; the private constructor
/// leaves the two factories as the only way to create one.
/// </summary>
public sealed class BankImportDestinationOption
{
    private BankImportDestinationOption(string key, string name, long? accountId, int? portfolioId)
    {
        Key = key;
        Name = name;
        AccountId = accountId;
        PortfolioId = portfolioId;
    }

    /// <summary>
    /// The prefix keeps keys unique across kinds: account 7 gives "a:7" and portfolio 7 gives
    /// "p:7".
    /// </summary>
    public string Key { get; }
    public string Name { get; }
    public long? AccountId { get; }
    public int? PortfolioId { get; }

    public static BankImportDestinationOption ForAccount(BankImportAccountOption account) =>
        new($"a:{account.Id}", account.Name, accountId: account.Id, portfolioId: null);

    public static BankImportDestinationOption ForPortfolio(BankImportPortfolioOption portfolio) =>
        new($"p:{portfolio.Id}", "Portfel: " + portfolio.Name, accountId: null, portfolioId: portfolio.Id);
}

/// <summary>
/// Editable grid row whose "can edit" flags follow from its fixed match status and from the
/// selection, overwrite and transfer choices.
/// </summary>
public sealed class BankImportRowItem : ObservableObject
{
    private bool _isSelected;
    private bool _isOverwrite;
    private bool _isTransfer;
    private BankImportCategoryOption? _selectedCategory;
    private BankImportDestinationOption? _selectedDestination;

    public BankImportRowItem(
        BankImportPreviewRow row,
        ObservableCollection<BankImportCategoryOption> categoryOptions,
        ObservableCollection<BankImportDestinationOption> destinationOptions)
    {
        RowKey = row.RowKey;
        RowNo = row.RowNo;
        // Uses a fixed Polish culture, so output does not depend on the machine's regional
        // settings.
        TransactionDate = row.TransactionDate.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("pl-PL"));
        Type = row.Type;
        TypeLabel = row.Type switch
        {
            "INCOME" => "Przychód",
            "EXPENSE" => "Wydatek",
            _ => row.Type
        };
        AmountLabel = row.Amount.ToString("N2", CultureInfo.GetCultureInfo("pl-PL"));
        Payee = row.Payee ?? string.Empty;
        Description = row.Description;
        BankType = row.BankType ?? string.Empty;
        MatchStatus = row.MatchStatus;
        MatchReason = row.MatchReason ?? string.Empty;

        // Only new rows can be selected for import.
        CanSelect = row.MatchStatus == "new";
        // Overwrite also needs a matched id; a null id fails the "> 0" pattern.
        CanOverwrite = row.MatchStatus == "likely_existing" &&
                       row.MatchedTransactionId is > 0;

        // A row that cannot be selected starts unselected even when the preview marks it selected
        // by default.
        _isSelected = row.SelectedByDefault && CanSelect;
        // The option collections are kept by reference, so rows built from the same collections
        // share them.
        CategoryOptions = categoryOptions;
        DestinationOptions = destinationOptions;
    }

    public string RowKey { get; }
    public int RowNo { get; }
    public string TransactionDate { get; }
    public string Type { get; }
    public string TypeLabel { get; }
    public string AmountLabel { get; }
    public string Payee { get; }
    public string Description { get; }
    public string BankType { get; }
    public string MatchStatus { get; }
    public string MatchReason { get; }
    public bool CanSelect { get; }
    public bool CanOverwrite { get; }

    public ObservableCollection<BankImportCategoryOption> CategoryOptions { get; }
    public ObservableCollection<BankImportDestinationOption> DestinationOptions { get; }

    public bool IsIncome => string.Equals(Type, "INCOME", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A category is editable only for rows that will be written, by selection or overwrite, and
    /// only while the row is not a transfer; transfers use a destination instead.
    /// </summary>
    public bool CanEditCategory => (CanSelect || IsOverwrite) && !IsTransfer;
    public bool CanEditTransfer => CanSelect || IsOverwrite;
    public bool CanEditDestination => CanEditTransfer && IsTransfer;

    public bool IsNew => MatchStatus == "new";
    public bool IsLikelyDuplicate => MatchStatus == "likely_existing";
    public bool ShowSelectedNewHighlight => IsSelected && IsNew;
    /// <summary>
    /// Income transfers name where money came from, expenses where it goes.
    /// </summary>
    public string DestinationColumnHeader => IsIncome ? "Źródło" : "Cel";

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Writes to a non-selectable row are dropped, so the value stays false.
            if (!CanSelect)
            {
                return;
            }

            // Notifications go out only when the value changes, so bound controls refresh their
            // enabled state.
            if (SetProperty(ref _isSelected, value))
            {
                OnPropertyChanged(nameof(CanEditCategory));
                OnPropertyChanged(nameof(CanEditTransfer));
                OnPropertyChanged(nameof(CanEditDestination));
                OnPropertyChanged(nameof(ShowSelectedNewHighlight));
            }
        }
    }

    public bool IsOverwrite
    {
        get => _isOverwrite;
        set
        {
            // Writes are dropped unless the row qualified for overwrite.
            if (!CanOverwrite)
            {
                return;
            }

            if (SetProperty(ref _isOverwrite, value))
            {
                OnPropertyChanged(nameof(CanEditCategory));
                OnPropertyChanged(nameof(CanEditTransfer));
                OnPropertyChanged(nameof(CanEditDestination));
            }
        }
    }

    public bool IsTransfer
    {
        get => _isTransfer;
        set
        {
            // Only turning a transfer on is blocked; turning it off is always allowed, so a
            // non-editable row can still be cleared.
            if (!CanEditTransfer && value)
            {
                return;
            }

            if (SetProperty(ref _isTransfer, value))
            {
                // A row holds either a category or a destination, never both; the one that no
                // longer applies is cleared.
                if (value)
                {
                    SelectedCategory = null;
                }
                else
                {
                    SelectedDestination = null;
                }
                OnPropertyChanged(nameof(CanEditCategory));
                OnPropertyChanged(nameof(CanEditDestination));
            }
        }
    }

    public BankImportCategoryOption? SelectedCategory
    {
        get => _selectedCategory;
        set => SetProperty(ref _selectedCategory, value);
    }

    public BankImportDestinationOption? SelectedDestination
    {
        get => _selectedDestination;
        set => SetProperty(ref _selectedDestination, value);
    }

    public string MatchLabel => IsNew ? "Nowa" : "Duplikat?";

    public string MatchTooltip => IsLikelyDuplicate
        ? "Transakcja może już istnieć. Sprawdź ją przed zaznaczeniem."
        : "Nowa transakcja — domyślnie kandydat do importu.";

    public string StatusAccessibilityName => IsLikelyDuplicate
        ? "Duplikat? Transakcja może już istnieć. Sprawdź ją przed zaznaczeniem."
        : "Nowa";
}
