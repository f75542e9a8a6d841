/*
 * Describes and shows a simple update-status notice. The model holds the texts, a tone, an
 * optional detail row and hint, and derived flags that choose between a stacked and an inline
 * detail layout. The two factory methods fill the model for the up-to-date and missing-feed cases.
 * Show opens the window modally over the active owner window and returns focus to that owner
 * afterwards.
 */
using System.Windows;
using NorlaVia.Desktop.Views;

namespace NorlaVia.Desktop.Ui;

public sealed class UpdateNoticeDialogModel
{
    public required string TitleText { get; init; }

    public required string HeadlineText { get; init; }

    public required string MessageText { get; init; }

    public required UpdateNoticeTone Tone { get; init; }

    public string? DetailLabel { get; init; }

    public string? DetailValue { get; init; }

    public bool DetailIsStacked { get; init; }

    public bool DetailValueUsesAccent { get; init; }

    public string? HintText { get; init; }

    public string CloseButtonText { get; init; } = "Zamknij";

    /// <summary>
    /// The up-to-date notice overrides this default with 440.
    /// </summary>
    public double DialogWidth { get; init; } = 500;

    /// <summary>
    /// The label must not be blank and the value must not be null. An empty value still counts, so
    /// DetailValue "" shows a detail row with nothing after the label.
    /// </summary>
    public bool HasDetail => !string.IsNullOrWhiteSpace(DetailLabel) && DetailValue is not null;

    /// <summary>
    /// This flag and ShowInlineDetail never both hold, and both are false when there is no detail.
    /// </summary>
    public bool ShowStackedDetail => HasDetail && DetailIsStacked;

    public bool ShowInlineDetail => HasDetail && !DetailIsStacked;

    public bool HasHint => !string.IsNullOrWhiteSpace(HintText);
}

public static class UpdateNoticeDialog
{
    public static UpdateNoticeDialogModel CreateUpToDateModel(string installedVersion)
    {
        // A blank version becomes a dash, so the detail row always has a value to show.
        var installedVersionText = string.IsNullOrWhiteSpace(installedVersion)
            ? "—"
            : installedVersion.Trim();

        return new UpdateNoticeDialogModel
        {
            TitleText = "Aktualizacje",
            HeadlineText = "System jest aktualny",
            MessageText = "Korzystasz z najnowszej dostępnej wersji aplikacji.",
            Tone = UpdateNoticeTone.Success,
            DetailLabel = "Zainstalowana wersja",
            DetailValue = installedVersionText,
            DetailIsStacked = false,
            DetailValueUsesAccent = true,
            DialogWidth = 440
        };
    }

    public static UpdateNoticeDialogModel CreateFeedNotConfiguredModel()
    {
        return new UpdateNoticeDialogModel
        {
            TitleText = "Aktualizacje",
            HeadlineText = "Nie można sprawdzić aktualizacji",
            MessageText = "Źródło aktualizacji nie zostało skonfigurowane.",
            Tone = UpdateNoticeTone.Warning,
            DetailLabel = "Powód",
            DetailValue = "Brak adresu źródła aktualizacji",
            DetailIsStacked = true,
            DetailValueUsesAccent = false,
            HintText = "Skontaktuj się z administratorem aplikacji.",
            DialogWidth = 500
        };
    }

    public static void Show(UpdateNoticeDialogModel model)
    {
        ArgumentNullException.ThrowIfNull(model);

        var owner = WindowOwner.Resolve();
        var window = new UpdateNoticeDialogWindow(model)
        {
            Owner = owner
        };

        // The dialog result is ignored. Show returns only after the window closes.
        window.ShowDialog();
        WindowOwner.Activate(owner);
    }
}
