/*
 * Drives the NBP exchange-rate screen. LoadAsync checks the schema, refreshes the rate cache only
 * when it is stale and then rebuilds the rows. RefreshCommand forces a fetch from NBP and then
 * rebuilds them the same way. Both paths go through PopulateAsync, which reloads every rate from
 * the service and rewrites the header text. IsBusy gates both commands. Each row's checkbox setter
 * calls back into its owner, which updates the row optimistically, saves the flag and restores the
 * previous value if saving fails.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Finance;

namespace NorlaVia.Desktop.ViewModels;

/// <summary>
/// ViewModel ekranu kursów NBP: ładuje cache, pozwala odświeżyć kursy
/// z NBP i oznaczyć waluty, które mają trafić do słownika walut.
/// </summary>
public sealed class NbpRatesViewModel : ObservableObject
{
    private readonly INbpRatesService _nbpRatesService;
    private bool _isBusy;
    private string _status = string.Empty;
    private string _metaText = string.Empty;

    /// <summary>
    /// Replaced wholesale on every populate; rows are never updated in place except for their
    /// dictionary flag.
    /// </summary>
    public ObservableCollection<NbpRateRow> Items { get; } = [];

    public NbpRatesViewModel(INbpRatesService nbpRatesService)
    {
        _nbpRatesService = nbpRatesService;
        // Both commands report they cannot run while IsBusy is true, so a load and a refresh
        // cannot be started from the UI while another is running.
        RefreshCommand = new AsyncRelayCommand(RefreshForcedAsync, () => !IsBusy);
        LoadCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
    }

    public IAsyncRelayCommand RefreshCommand { get; }

    public IAsyncRelayCommand LoadCommand { get; }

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

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // CanExecute is re-queried only on a real change, which is what re-enables the buttons
            // once the finally blocks clear IsBusy.
            if (SetProperty(ref _isBusy, value))
            {
                RefreshCommand.NotifyCanExecuteChanged();
                LoadCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Ładuje cache kursów; gdy jest nieświeży (3600 s), odświeża go z NBP.
    /// Przy błędzie pokazujemy komunikat i, jeśli się da, stan cache.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        Status = "Ładowanie kursów NBP...";
        try
        {
            // Without the table there is nothing to read, so rows are cleared and the method
            // returns early; the finally block still resets IsBusy.
            if (!await _nbpRatesService.IsSchemaReadyAsync())
            {
                Items.Clear();
                MetaText = "Brak tabeli kursów NBP w bazie.";
                Status = MetaText;
                return;
            }

            var meta = await _nbpRatesService
                .RefreshIfStaleAsync(3600, false);
            await PopulateAsync(meta);
            // Refreshed tells whether the service actually fetched from NBP or served the existing
            // cache.
            Status = meta.Refreshed
                ? "Odświeżono kursy z NBP."
                : $"Załadowano {meta.Count} kursów z cache.";
        }
        catch (Exception ex)
        {
            // Status is set before the fallback, and PopulateAsync writes only MetaText, so the
            // error message stays visible even when cached rows load.
            Status = "Błąd: " + ex.Message;
            // Mimo błędu (np. sieci) pokaż stan cache, jeśli był dostępny.
            try
            {
                // Any failure here is swallowed; if GetAllAsync is the call that fails, the rows
                // shown before this load are left untouched.
                var cacheMeta = await _nbpRatesService.GetCacheMetaAsync();
                await PopulateAsync(cacheMeta);
            }
            catch
            {
                // Pusty cache — pokazujemy tylko komunikat błędu.
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Unlike LoadAsync there is no cache fallback: on error only Status changes and the current
    /// rows remain.
    /// </summary>
    private async Task RefreshForcedAsync()
    {
        IsBusy = true;
        Status = "Pobieranie kursów z NBP...";
        try
        {
            var meta = await _nbpRatesService.RefreshAsync();
            await PopulateAsync(meta);
            Status = $"Odświeżono {meta.Count} kursów.";
        }
        catch (Exception ex)
        {
            Status = "Błąd odświeżania: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task PopulateAsync(NbpCacheMeta meta)
    {
        var culture = CultureInfo.GetCultureInfo("pl-PL");
        // Rates are fetched before Clear, so a failed fetch never leaves an empty list behind.
        var rates = await _nbpRatesService.GetAllAsync();
        Items.Clear();
        foreach (var rate in rates)
        {
            Items.Add(new NbpRateRow(this, rate, culture));
        }

        // Missing meta values are shown as a dash, e.g. a cache that was never fetched shows
        // "Pobrano: —".
        MetaText = $"Pobrano: {meta.LastFetchedAt ?? "—"} · Data kursu: {meta.EffectiveDate ?? "—"} · " +
                   $"Tabela: {meta.TableType ?? "—"}/{meta.TableNo ?? "—"} · Pozycji: {meta.Count}";
    }

    internal async Task ToggleShowInDictionaryAsync(NbpRateRow row, bool value)
    {
        // Skipping an unchanged value avoids a needless save call.
        if (row.ShowInDictionary == value)
        {
            return;
        }

        var previous = row.ShowInDictionary;
        // This runs before the first await, so the new value is already stored when the row's
        // setter returns.
        row.SetShowInDictionaryLocal(value); // Optymistyczna aktualizacja.
        try
        {
            await _nbpRatesService
                .SetShowInDictionaryAsync(row.Code, value);
            Status = value
                ? $"Dodano {row.Code} do słownika walut."
                : $"Usunięto {row.Code} ze słownika walut.";
        }
        catch (Exception ex)
        {
            // Rolling back through SetShowInDictionaryLocal keeps the change notification from
            // re-entering this method.
            row.SetShowInDictionaryLocal(previous); // Cofnięcie przy błędzie.
            Status = "Błąd zapisu słownika: " + ex.Message;
        }
    }

    /// <summary>
    /// One displayed rate; all fields except the dictionary flag are fixed at construction.
    /// </summary>
    public sealed class NbpRateRow : ObservableObject
    {
        private readonly NbpRatesViewModel _owner;
        private bool _showInDictionary;
        /// <summary>
        /// True only while the owner writes the flag, so bindings that react to that change cannot
        /// start another save.
        /// </summary>
        private bool _suppressToggle;

        public NbpRateRow(
            NbpRatesViewModel owner,
            NbpFxRateItem rate,
            CultureInfo culture)
        {
            _owner = owner;
            Code = rate.Code;
            CurrencyName = rate.CurrencyName;
            // Four decimals with Polish separators, e.g. 4.1234 displays as "4,1234".
            MidLabel = rate.Mid.ToString("N4", culture);
            TableType = rate.TableType;
            TableNo = rate.TableNo;
            EffectiveDate = rate.EffectiveDate;
            _showInDictionary = rate.ShowInDictionary;
        }

        public string Code { get; }

        public string CurrencyName { get; }

        public string MidLabel { get; }

        public string TableType { get; }

        public string TableNo { get; }

        public string EffectiveDate { get; }

        public bool ShowInDictionary
        {
            get => _showInDictionary;
            set
            {
                // The setter never stores the value itself; it hands it to the owner, whose
                // optimistic update stores it through SetShowInDictionaryLocal.
                if (_suppressToggle || _showInDictionary == value)
                {
                    return;
                }

                // The returned task is discarded; save errors are reported by the owner through
                // Status instead.
                _ = _owner.ToggleShowInDictionaryAsync(this, value);
            }
        }

        internal void SetShowInDictionaryLocal(bool value)
        {
            _suppressToggle = true;
            try
            {
                SetProperty(ref _showInDictionary, value);
            }
            finally
            {
                _suppressToggle = false;
            }
        }
    }
}
