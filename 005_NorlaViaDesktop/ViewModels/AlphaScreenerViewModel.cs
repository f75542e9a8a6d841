/*
 * Drives a license-gated screener screen that loads one snapshot for today's UTC date into Items.
 * LoadAsync must run first: it checks the gate and sets the flag the refresh command depends on.
 * The refresh fills the rows and a summary, and sets HasRows and EmptyMessage so the view can show
 * either the grid or an explanation. Every failure path clears the rows, so an error never leaves
 * stale results displayed.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Alpha;

namespace NorlaVia.Desktop.ViewModels;

public sealed class AlphaScreenerViewModel : ObservableObject
{
    private readonly IAlphaLicenseGate _licenseGate;
    private readonly IAlphaScreenerService _screenerService;

    private bool _isBusy;
    private bool _isUnlocked;
    /// <summary>
    /// Mirrors whether Items has any rows, so the view can switch between the grid and
    /// EmptyMessage.
    /// </summary>
    private bool _hasRows;

    public ObservableCollection<AlphaScreenerRowVm> Items { get; } = [];

    private string _headline = "GPW Alpha — Screener";
    private string _status = string.Empty;
    private string _metaText = string.Empty;
    private string _emptyMessage = string.Empty;

    public AlphaScreenerViewModel(IAlphaLicenseGate licenseGate, IAlphaScreenerService screenerService)
    {
        _licenseGate = licenseGate;
        _screenerService = screenerService;

        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsBusy && _isUnlocked);
    }

    public IAsyncRelayCommand RefreshCommand { get; }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                RefreshCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool HasRows
    {
        get => _hasRows;
        private set => SetProperty(ref _hasRows, value);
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

    public string EmptyMessage
    {
        get => _emptyMessage;
        private set => SetProperty(ref _emptyMessage, value);
    }

    /// <summary>
    /// When locked, it empties the grid and puts a hint about loading a license with the gpw_alpha
    /// module into EmptyMessage.
    /// </summary>
    public async Task<bool> LoadAsync()
    {
        var unlocked = await _licenseGate.IsUnlockedAsync();
        if (!unlocked)
        {
            _isUnlocked = false;
            RefreshCommand.NotifyCanExecuteChanged();
            Items.Clear();
            HasRows = false;
            Headline = "Dostęp zablokowany";
            Status = "Brak licencji gpw_alpha.";
            MetaText = string.Empty;
            EmptyMessage = "Wróć do ekranu aktywacji i wgraj licencję z modułem gpw_alpha.";
            return false;
        }

        _isUnlocked = true;
        RefreshCommand.NotifyCanExecuteChanged();
        Headline = "GPW Alpha — Screener";
        await RefreshAsync();
        return true;
    }

    /// <summary>
    /// Status is set before the await, so the progress message with the requested date shows while
    /// the snapshot loads.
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
            // The date is taken from UTC, so near midnight it can differ from the local calendar
            // day.
            var asOf = DateOnly.FromDateTime(DateTime.UtcNow.Date);
            Status = $"Ładowanie screenera ({asOf.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)})…";

            var snapshot = await _screenerService.GetSnapshotAsync(asOf);

            Items.Clear();
            foreach (var row in snapshot.Rows)
            {
                Items.Add(AlphaScreenerRowVm.FromDto(row));
            }

            // HasRows is set before EmptyMessage and Status because both are chosen from it. The
            // snapshot message fills MetaText in both cases, and it fills EmptyMessage only when
            // there are no rows.
            HasRows = Items.Count > 0;
            MetaText = snapshot.Message;
            EmptyMessage = HasRows ? string.Empty : snapshot.Message;
            Status = HasRows
                ? $"OK — {Items.Count} wierszy ({snapshot.DataState})."
                : $"{snapshot.DataState}: brak wierszy (bez fake scores).";
        }
        catch (AlphaLicenseRequiredException)
        {
            // Unlike the other screens, errors here clear the rows and show the error text as the
            // empty-state message.
            Items.Clear();
            HasRows = false;
            Status = "Screener wymaga licencji gpw_alpha.";
            EmptyMessage = Status;
        }
        catch (Exception ex)
        {
            Items.Clear();
            HasRows = false;
            Status = $"Screener nieudany: {ex.Message}";
            EmptyMessage = Status;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
