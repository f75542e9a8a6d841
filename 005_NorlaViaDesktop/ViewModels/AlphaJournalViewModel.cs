/*
 * Drives a decision-journal screen that is gated by a license check. LoadAsync must run first: it
 * asks the gate and sets the unlocked flag that every command's can-execute depends on, then loads
 * the latest entries. Append and post-mortem validate the form text and wrap free text as {"text":
 * ...} JSON before calling the journal service. Both then reload the list while keeping their own
 * result message in Status. The shared IsBusy flag blocks overlapping operations and re-enables
 * the commands when it clears.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Alpha;

namespace NorlaVia.Desktop.ViewModels;

public sealed class AlphaJournalViewModel : ObservableObject
{
    private readonly IAlphaLicenseGate _licenseGate;
    private readonly IAlphaDecisionJournalService _journalService;

    private bool _isBusy;
    /// <summary>
    /// A plain field with no change notification, so each assignment is followed by explicit
    /// NotifyCanExecuteChanged calls on all three commands.
    /// </summary>
    private bool _isUnlocked;
    private AlphaJournalEntryVm? _selectedEntry;

    public ObservableCollection<AlphaJournalEntryVm> Entries { get; } = [];

    private string _headline = "GPW Alpha — Dziennik decyzji";
    private string _status = string.Empty;
    private string _companyIdText = string.Empty;
    /// <summary>
    /// The form starts on ENTER, and AppendAsync also falls back to ENTER when the field is left
    /// blank.
    /// </summary>
    private string _decisionType = "ENTER";
    private string _thesisText = string.Empty;
    private string _selectedEntryId = string.Empty;
    private string _postMortemResult = string.Empty;
    private string _postMortemMistake = string.Empty;
    private string _postMortemLessons = string.Empty;
    private string _postMortemThesisCorrect = string.Empty;
    private string _postMortemTimingCorrect = string.Empty;

    /// <summary>
    /// All three commands share one guard, so they are disabled during any operation and whenever
    /// the license was not confirmed.
    /// </summary>
    public AlphaJournalViewModel(IAlphaLicenseGate licenseGate, IAlphaDecisionJournalService journalService)
    {
        _licenseGate = licenseGate;
        _journalService = journalService;

        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsBusy && _isUnlocked);
        AppendCommand = new AsyncRelayCommand(AppendAsync, () => !IsBusy && _isUnlocked);
        SavePostMortemCommand = new AsyncRelayCommand(SavePostMortemAsync, () => !IsBusy && _isUnlocked);
    }

    public IAsyncRelayCommand RefreshCommand { get; }

    public IAsyncRelayCommand AppendCommand { get; }

    public IAsyncRelayCommand SavePostMortemCommand { get; }

    /// <summary>
    /// Changing the flag re-queries every command, which greys them out while work runs and
    /// re-enables them afterwards.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                RefreshCommand.NotifyCanExecuteChanged();
                AppendCommand.NotifyCanExecuteChanged();
                SavePostMortemCommand.NotifyCanExecuteChanged();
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

    public string CompanyIdText
    {
        get => _companyIdText;
        set => SetProperty(ref _companyIdText, value);
    }

    public string DecisionType
    {
        get => _decisionType;
        set => SetProperty(ref _decisionType, value);
    }

    public string ThesisText
    {
        get => _thesisText;
        set => SetProperty(ref _thesisText, value);
    }

    public string SelectedEntryId
    {
        get => _selectedEntryId;
        set => SetProperty(ref _selectedEntryId, value);
    }

    public string PostMortemResult
    {
        get => _postMortemResult;
        set => SetProperty(ref _postMortemResult, value);
    }

    public string PostMortemMistake
    {
        get => _postMortemMistake;
        set => SetProperty(ref _postMortemMistake, value);
    }

    public string PostMortemLessons
    {
        get => _postMortemLessons;
        set => SetProperty(ref _postMortemLessons, value);
    }

    public string PostMortemThesisCorrect
    {
        get => _postMortemThesisCorrect;
        set => SetProperty(ref _postMortemThesisCorrect, value);
    }

    public string PostMortemTimingCorrect
    {
        get => _postMortemTimingCorrect;
        set => SetProperty(ref _postMortemTimingCorrect, value);
    }

    /// <summary>
    /// Picking a row copies its id into SelectedEntryId, the field the post-mortem reads. Clearing
    /// the selection leaves the last id in place, and the id can also be typed by hand.
    /// </summary>
    public AlphaJournalEntryVm? SelectedEntry
    {
        get => _selectedEntry;
        set
        {
            if (SetProperty(ref _selectedEntry, value) && value is not null)
            {
                SelectedEntryId = value.Id.ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// Returns whether the journal is usable. When locked, it clears the list and shows the blocked
    /// headline, so no stale entries remain visible.
    /// </summary>
    public async Task<bool> LoadAsync()
    {
        var unlocked = await _licenseGate.IsUnlockedAsync();
        if (!unlocked)
        {
            _isUnlocked = false;
            RefreshCommand.NotifyCanExecuteChanged();
            AppendCommand.NotifyCanExecuteChanged();
            SavePostMortemCommand.NotifyCanExecuteChanged();
            Entries.Clear();
            Headline = "Dostęp zablokowany";
            Status = "Brak licencji gpw_alpha.";
            return false;
        }

        _isUnlocked = true;
        RefreshCommand.NotifyCanExecuteChanged();
        AppendCommand.NotifyCanExecuteChanged();
        SavePostMortemCommand.NotifyCanExecuteChanged();
        Headline = "GPW Alpha — Dziennik decyzji";
        await RefreshAsync();
        return true;
    }

    /// <summary>
    /// Silently does nothing while busy or locked. The list is replaced only after the service
    /// returns, so a failed load keeps the previous rows and reports the error in Status.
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
            // The screen only ever shows up to the 50 most recent entries.
            var rows = await _journalService
                .ListRecentAsync(limit: 50);

            Entries.Clear();
            foreach (var row in rows)
            {
                Entries.Add(AlphaJournalEntryVm.FromDto(row));
            }

            Status = Entries.Count == 0
                ? "Brak wpisów w dzienniku."
                : $"OK — {Entries.Count} ostatnich wpisów.";
        }
        catch (AlphaLicenseRequiredException)
        {
            Status = "Dziennik wymaga licencji gpw_alpha.";
        }
        catch (Exception ex)
        {
            Status = $"Nie udało się wczytać dziennika: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Validation failures return before IsBusy is set, so they only change Status and do not
    /// trigger a reload.
    /// </summary>
    private async Task AppendAsync()
    {
        if (IsBusy || !_isUnlocked)
        {
            return;
        }

        if (!long.TryParse(CompanyIdText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var companyId))
        {
            Status = "Id spółki musi być liczbą całkowitą.";
            return;
        }

        if (string.IsNullOrWhiteSpace(ThesisText))
        {
            Status = "Teza jest wymagana.";
            return;
        }

        // Input is trimmed and upper-cased, so " exit " becomes EXIT. Anything other than ENTER or
        // EXIT is rejected.
        var decision = string.IsNullOrWhiteSpace(DecisionType)
            ? "ENTER"
            : DecisionType.Trim().ToUpperInvariant();
        if (decision != "ENTER" && decision != "EXIT")
        {
            Status = "Typ: ENTER (wejście) lub EXIT (wyjście).";
            return;
        }

        IsBusy = true;
        try
        {
            // Serialising an anonymous object escapes quotes and other special characters in the
            // thesis, so any text yields valid JSON.
            var thesisJson = JsonSerializer.Serialize(new { text = ThesisText.Trim() });
            // Besides the thesis, the request carries a fixed JSON metadata literal and the
            // current UTC time as the decision timestamp.
            var dto = await _journalService.AppendAsync(
                    new AlphaJournalAppendRequest(
                        companyId,
                        decision,
                        thesisJson,
                        """{"ui":"desktop_v0"}""",
                        DateTime.UtcNow));

            Status = $"Dodano wpis id={dto.Id} ({dto.DecisionType}).";
            // The thesis box is cleared only on success, so after a failure the user can retry
            // without retyping.
            ThesisText = string.Empty;
        }
        catch (Exception ex)
        {
            Status = $"Nie udało się dodać wpisu: {ex.Message}";
        }
        finally
        {
            // IsBusy must be cleared before RefreshAsync, which returns early while busy. Status
            // is saved and restored around the reload so the append result is not replaced by the
            // refresh's count message.
            IsBusy = false;
            var appendStatus = Status;
            await RefreshAsync();
            Status = appendStatus;
        }
    }

    /// <summary>
    /// Only the entry id is required. Every other field is optional, and blank input is sent as
    /// null rather than as an empty value.
    /// </summary>
    private async Task SavePostMortemAsync()
    {
        if (IsBusy || !_isUnlocked)
        {
            return;
        }

        if (!long.TryParse(SelectedEntryId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var entryId))
        {
            Status = "Wybierz wpis (id) do podsumowania.";
            return;
        }

        IsBusy = true;
        try
        {
            // A blank result becomes null; otherwise it is wrapped as {"text": ...} JSON, like the
            // thesis in AppendAsync.
            var resultJson = string.IsNullOrWhiteSpace(PostMortemResult)
                ? null
                : JsonSerializer.Serialize(new { text = PostMortemResult.Trim() });

            var dto = await _journalService.CompletePostMortemAsync(
                    new AlphaJournalPostMortemRequest(
                        entryId,
                        resultJson,
                        ParseOptionalBool(PostMortemThesisCorrect),
                        ParseOptionalBool(PostMortemTimingCorrect),
                        string.IsNullOrWhiteSpace(PostMortemMistake) ? null : PostMortemMistake.Trim(),
                        string.IsNullOrWhiteSpace(PostMortemLessons) ? null : PostMortemLessons.Trim()));

            Status = $"Podsumowanie zapisane dla id={dto.Id}.";
        }
        catch (Exception ex)
        {
            Status = $"Nie udało się zapisać podsumowania: {ex.Message}";
        }
        finally
        {
            // The same order as in AppendAsync: clear busy, reload, then restore this operation's
            // own message.
            IsBusy = false;
            var postMortemStatus = Status;
            await RefreshAsync();
            Status = postMortemStatus;
        }
    }

    /// <summary>
    /// Maps free text to a tri-state flag. bool.TryParse handles true and false in any letter case,
    /// and 1/tak and 0/nie are also accepted. Blank or unrecognised text, for example "yes",
    /// becomes null.
    /// </summary>
    private static bool? ParseOptionalBool(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (bool.TryParse(text.Trim(), out var parsed))
        {
            return parsed;
        }

        if (string.Equals(text.Trim(), "1", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(text.Trim(), "tak", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(text.Trim(), "0", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(text.Trim(), "nie", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return null;
    }
}
