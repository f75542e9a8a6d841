/*
 * Builds the "already up to date" notice for the given current version and shows it through
 * UpdateNoticeDialog.
 */
namespace NorlaVia.Desktop.Ui;

public static class SystemUpToDateDialog
{
    public static UpdateNoticeDialogModel CreateModel(string currentVersion)
    {
        return UpdateNoticeDialog.CreateUpToDateModel(currentVersion);
    }

    public static void Show(string currentVersion)
    {
        UpdateNoticeDialog.Show(CreateModel(currentVersion));
    }
}
