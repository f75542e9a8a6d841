/*
 * Drives a landing screen that can be reached without a license. LoadAsync asks the license gate
 * whether the module is unlocked and turns the answer into IsUnlocked, IsLocked and a Polish
 * Status and Detail pair. Both commands share the IsBusy flag, which disables them while a check
 * runs. Opening the license screen is handed to NavigateToLicenseAsync, which the host must assign
 * because the view model has no navigation of its own.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Alpha;

namespace NorlaVia.Desktop.ViewModels;

/// <summary>
/// Alpha landing (доступен без лицензии): состояние модуля, переход к лицензии.
/// </summary>
public sealed class AlphaActivationViewModel : ObservableObject
{
    private readonly IAlphaLicenseGate _licenseGate;
    private bool _isUnlocked;
    private bool _isBusy;
    private string _status = "Sprawdzanie dostępu…";
    private string _detail = string.Empty;

    public AlphaActivationViewModel(IAlphaLicenseGate licenseGate)
    {
        _licenseGate = licenseGate;
        // Both commands can execute only while IsBusy is false; the IsBusy setter re-raises
        // CanExecuteChanged so the buttons re-enable after a load.
        OpenLicenseCommand = new AsyncRelayCommand(OpenLicenseAsync, () => !IsBusy);
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
    }

    public Func<Task>? NavigateToLicenseAsync { get; set; }

    public IAsyncRelayCommand OpenLicenseCommand { get; }

    public IAsyncRelayCommand RefreshCommand { get; }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string Detail
    {
        get => _detail;
        private set => SetProperty(ref _detail, value);
    }

    public bool IsUnlocked
    {
        get => _isUnlocked;
        private set
        {
            // IsLocked has no backing field, so its change notification is raised here, and only
            // when IsUnlocked actually changes.
            if (SetProperty(ref _isUnlocked, value))
                OnPropertyChanged(nameof(IsLocked));
        }
    }

    public bool IsLocked => !IsUnlocked;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                OpenLicenseCommand.NotifyCanExecuteChanged();
                RefreshCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var unlocked = await _licenseGate.IsUnlockedAsync();
            IsUnlocked = unlocked;

            if (unlocked)
            {
                Status = "Moduł GPW Alpha jest odblokowany.";
                Detail =
                    "Licencja zawiera add-on „gpw_alpha”. Możesz otworzyć Dashboard w menu GPW Alpha. " +
                    "To narzędzie research — nie stanowi rekomendacji inwestycyjnej.";
            }
            else
            {
                Status = "Moduł GPW Alpha jest zablokowany.";
                Detail =
                    "Aby odblokować funkcje analityczne, aktywuj podpisany plik licencji zawierający moduł " +
                    "„gpw_alpha” w tablicy modules (Administracja → Licencja). Pozycja menu pozostaje widoczna, " +
                    "ale scoring, backtest i paper trading są niedostępne.";
            }
        }
        finally
        {
            // This runs even if the gate throws, so the commands never stay disabled; the
            // exception itself still reaches the caller.
            IsBusy = false;
        }
    }

    private async Task OpenLicenseAsync()
    {
        // Without a navigation callback the command completes silently.
        if (NavigateToLicenseAsync != null)
            await NavigateToLicenseAsync();
    }
}
