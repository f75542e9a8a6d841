/*
 * Drives a license-gated paper-trading screen. LoadAsync checks the gate, sets the flag both
 * commands depend on, and loads the active portfolio snapshot into Positions plus a one-line
 * summary. PlaceOrderAsync parses the order form, resolves the ticker to a company id, and sends
 * the order. It then reloads the snapshot while keeping its own result message in Status. The
 * shared IsBusy flag prevents a refresh and an order from running at the same time.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Alpha;

namespace NorlaVia.Desktop.ViewModels;

public sealed class AlphaPaperViewModel : ObservableObject
{
    private readonly IAlphaLicenseGate _licenseGate;
    private readonly IAlphaPaperPortfolioService _paperService;

    private bool _isBusy;
    /// <summary>
    /// A plain field, so every change is paired with manual NotifyCanExecuteChanged calls on both
    /// commands.
    /// </summary>
    private bool _isUnlocked;

    public ObservableCollection<AlphaPaperPositionVm> Positions { get; } = [];

    private string _headline = "GPW Alpha — Portfel paper";
    private string _status = string.Empty;
    private string _metaText = string.Empty;
    /// <summary>
    /// The order form starts prefilled, so an order can be placed without typing anything.
    /// </summary>
    private string _orderTicker = "PKN";
    private string _orderSide = "BUY";
    private string _orderQty = "10";
    private string _orderPrice = "100";

    public AlphaPaperViewModel(IAlphaLicenseGate licenseGate, IAlphaPaperPortfolioService paperService)
    {
        _licenseGate = licenseGate;
        _paperService = paperService;

        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsBusy && _isUnlocked);
        PlaceOrderCommand = new AsyncRelayCommand(PlaceOrderAsync, () => !IsBusy && _isUnlocked);
    }

    public IAsyncRelayCommand RefreshCommand { get; }

    public IAsyncRelayCommand PlaceOrderCommand { get; }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                RefreshCommand.NotifyCanExecuteChanged();
                PlaceOrderCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string Headline
    {
        get => _headline;
        private set => SetProperty(ref _headline, value);
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string MetaText
    {
        get => _metaText;
        private set => SetProperty(ref _metaText, value);
    }

    public string OrderTicker
    {
        get => _orderTicker;
        set => SetProperty(ref _orderTicker, value);
    }

    public string OrderSide
    {
        get => _orderSide;
        set => SetProperty(ref _orderSide, value);
    }

    public string OrderQty
    {
        get => _orderQty;
        set => SetProperty(ref _orderQty, value);
    }

    public string OrderPrice
    {
        get => _orderPrice;
        set => SetProperty(ref _orderPrice, value);
    }

    /// <summary>
    /// Returns false when the license is missing. In that case it also clears the positions and the
    /// summary line so nothing from an earlier session stays on screen.
    /// </summary>
    public async Task<bool> LoadAsync()
    {
        var unlocked = await _licenseGate.IsUnlockedAsync();
        if (!unlocked)
        {
            _isUnlocked = false;
            RefreshCommand.NotifyCanExecuteChanged();
            PlaceOrderCommand.NotifyCanExecuteChanged();
            Positions.Clear();
            Headline = "Dostęp zablokowany";
            Status = "Brak licencji gpw_alpha.";
            MetaText = string.Empty;
            return false;
        }

        _isUnlocked = true;
        RefreshCommand.NotifyCanExecuteChanged();
        PlaceOrderCommand.NotifyCanExecuteChanged();
        Headline = "GPW Alpha — Portfel paper";
        await RefreshAsync();
        return true;
    }

    /// <summary>
    /// Does nothing while busy or locked. On failure, the previous positions and summary are left
    /// as they were and only Status changes.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (IsBusy || !_isUnlocked)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var snapshot = await _paperService.GetActiveSnapshotAsync();
            Positions.Clear();
            foreach (var row in snapshot.Positions)
            {
                Positions.Add(AlphaPaperPositionVm.FromRow(row));
            }

            // Nav and cash use two decimals. Max position size uses a whole percent, so 0.2 shows
            // as 20 percent. Drawdown uses one decimal percent.
            MetaText =
                $"NAV={snapshot.Nav.ToString("N2", CultureInfo.InvariantCulture)} | " +
                $"Gotówka={snapshot.Cash.ToString("N2", CultureInfo.InvariantCulture)} | " +
                $"Max pozycja={snapshot.MaxPositionSize.ToString("P0", CultureInfo.InvariantCulture)} | " +
                $"Drawdown={snapshot.Drawdown.ToString("P1", CultureInfo.InvariantCulture)}";
            Status = snapshot.Message;
        }
        catch (AlphaLicenseRequiredException)
        {
            Status = "Portfel paper wymaga licencji gpw_alpha.";
        }
        catch (Exception ex)
        {
            Status = $"Nie udało się wczytać portfela: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Number checks happen before IsBusy is set, so a parse failure only updates Status and skips
    /// the reload.
    /// </summary>
    private async Task PlaceOrderAsync()
    {
        if (IsBusy || !_isUnlocked)
        {
            return;
        }

        // The invariant culture with NumberStyles.Float requires a dot decimal separator. For
        // example, "10.5" parses, while "10,5" is rejected.
        if (!double.TryParse(OrderQty, NumberStyles.Float, CultureInfo.InvariantCulture, out var qty) ||
            !double.TryParse(OrderPrice, NumberStyles.Float, CultureInfo.InvariantCulture, out var price))
        {
            Status = "Ilość i cena muszą być liczbami (format z kropką, np. 10.5).";
            return;
        }

        IsBusy = true;
        try
        {
            long companyId;
            // An all-digit entry is taken as a company id directly; anything else is looked up as
            // a ticker through the service.
            if (long.TryParse(OrderTicker, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedId))
            {
                companyId = parsedId;
            }
            else
            {
                var resolved = await _paperService.FindCompanyIdByTickerAsync(OrderTicker);
                if (!resolved.HasValue)
                {
                    Status = $"Nie znaleziono tickera „{OrderTicker}” na GPW_MAIN.";
                    // Returning here still runs the finally block, so the snapshot is reloaded and
                    // this message is kept.
                    return;
                }

                companyId = resolved.Value;
            }

            // The side string is passed as typed, with no trimming or case change. Acceptance or
            // rejection comes back in the result rather than as an exception.
            var result = await _paperService.PlaceOrderAsync(
                    new AlphaPaperOrderRequest(companyId, OrderSide, qty, price));

            Status = result.Accepted
                ? $"Zlecenie OK (fill={result.FillId}, ilość={result.ExecutedQty}, prowizja={result.Fee}, gotówka={result.CashAfter})."
                : $"Odrzut: {result.RejectReason}";
        }
        catch (Exception ex)
        {
            Status = $"Zlecenie nieudane: {ex.Message}";
        }
        finally
        {
            // Busy is cleared first because RefreshAsync returns early while busy. The order
            // message is saved and restored because the refresh overwrites Status with the
            // snapshot message.
            IsBusy = false;
            var orderStatus = Status;
            await RefreshAsync();
            Status = orderStatus;
        }
    }
}
