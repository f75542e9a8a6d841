/*
 * Builds the text model for the update-offer dialog and shows it modally over the current owner
 * window, reporting whether the user chose to install. The model's defaults hold every fixed
 * caption. Callers supply only the two version strings, which are trimmed or replaced by a dash
 * when blank. Once the dialog closes, focus is handed back to the owner window.
 */
using System.Windows;
using NorlaVia.Desktop.Views;

namespace NorlaVia.Desktop.Ui;

public sealed class UpdateAvailableDialogModel
{
    public string TitleText { get; init; } = "Aktualizacja NorlaVia";

    public string HeadlineText { get; init; } = "Dostępna jest nowa wersja";

    public string MessageText { get; init; } =
        "Możesz teraz zaktualizować aplikację do najnowszej wersji.";

    public string CurrentVersionLabel { get; init; } = "Obecna wersja";

    public string AvailableVersionLabel { get; init; } = "Nowa wersja";

    public string CurrentVersionText { get; init; } = string.Empty;

    public string AvailableVersionText { get; init; } = string.Empty;

    public string RestartInfoText { get; init; } =
        "Aplikacja zostanie zamknięta na czas aktualizacji, a następnie uruchomi się ponownie.";

    public string LaterButtonText { get; init; } = "Później";

    public string InstallButtonText { get; init; } = "Zainstaluj aktualizację";

    public string PreparingButtonText { get; init; } = "Przygotowywanie aktualizacji…";
}

public static class UpdateAvailableDialog
{
    public static UpdateAvailableDialogModel CreateModel(string currentVersion, string availableVersion)
    {
        return new UpdateAvailableDialogModel
        {
            CurrentVersionText = NormalizeVersion(currentVersion),
            AvailableVersionText = NormalizeVersion(availableVersion)
        };
    }

    public static bool Show(string currentVersion, string availableVersion)
    {
        var owner = WindowOwner.Resolve();
        var window = new UpdateAvailableDialogWindow
        {
            Owner = owner,
            Model = CreateModel(currentVersion, availableVersion)
        };

        // Both conditions must hold: ShowDialog returning true and the window recording
        // acceptance. A dialog closed any other way, with null or false, counts as declined.
        var accepted = window.ShowDialog() == true && window.InstallAccepted;
        // Activation is queued on the dispatcher, so the owner regains focus after the dialog has
        // closed.
        WindowOwner.Activate(owner);
        return accepted;
    }

    /// <summary>
    /// For example, " 1.2.0 " becomes "1.2.0", while null or whitespace becomes "—".
    /// </summary>
    private static string NormalizeVersion(string version)
        => string.IsNullOrWhiteSpace(version) ? "—" : version.Trim();
}
