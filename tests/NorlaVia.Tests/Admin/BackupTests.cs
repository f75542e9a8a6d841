/*
 * These tests make backups of a test installation's SQLite database, either encrypted with a
 * password or plain, and restore or decrypt them into a second database. They also check that a
 * password is required, along with the exact confirmation word, and that the backup reminder
 * depends on when the last backup was made.
 */
using NorlaVia.Application.Admin;
using NorlaVia.Application.Security;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Admin;

public sealed class BackupTests
{
    [Fact]
    public async Task Encrypted_backup_restores_into_a_fresh_installation()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        await app.Get<IOrgSettingsService>().UpdateAsync("Dom z kopii", null);
        // The target path has no extension. The service adds ".enc.sqlite", as the Filename
        // assertion shows.
        var backupPath = Path.Combine(app.DataDirectory, "kopie", "baza");

        var created = await app.Get<IAdminBackupService>().CreateBackupAsync(backupPath, "TajneHaslo1");
        await using var restored = await TestApp.CreateAsync();
        var backup = restored.Get<IAdminBackupService>();
        // The confirmation must match RestoreConfirmation exactly: lowercase "przywroc" is
        // refused, and so are a wrong or empty password.
        await Assert.ThrowsAsync<ArgumentException>(() => backup.RestoreAsync(created.OutputPath, "TajneHaslo1", "przywroc"));
        await Assert.ThrowsAsync<ArgumentException>(() => backup.RestoreAsync(created.OutputPath, "ZleHaslo12", backup.RestoreConfirmation));
        await Assert.ThrowsAsync<ArgumentException>(() => backup.RestoreAsync(created.OutputPath, "", backup.RestoreConfirmation));
        await backup.RestoreAsync(created.OutputPath, "TajneHaslo1", "PRZYWROC");

        Assert.True(created.Encrypted);
        Assert.EndsWith(".enc.sqlite", created.Filename);
        // After the restore, signing in reads the account name saved in the backup, not the fresh
        // installation's own name.
        await restored.SignInAsync();
        Assert.Equal("Dom z kopii", restored.Get<IAccountContext>().Current!.AccountName);
    }

    [Fact]
    public async Task Decrypting_a_payload_gives_back_the_sqlite_file_and_a_wrong_password_is_refused()
    {
        await using var app = await TestApp.CreateAsync();
        var backup = app.Get<IAdminBackupService>();
        var created = await backup.CreateBackupAsync(Path.Combine(app.DataDirectory, "b.enc.sqlite"), "TajneHaslo1");
        // The encrypted file is read as text. Input that is not base64 is refused with
        // ArgumentException below.
        var payload = await File.ReadAllTextAsync(created.OutputPath);
        var plain = Path.Combine(app.DataDirectory, "odszyfrowana.sqlite");

        await backup.DecryptPayloadToFileAsync(payload, "TajneHaslo1", plain);
        await Assert.ThrowsAsync<ArgumentException>(() => backup.DecryptPayloadToFileAsync(payload, "InneHaslo1", plain + "2"));
        await Assert.ThrowsAsync<ArgumentException>(() => backup.DecryptPayloadToFileAsync("to nie jest base64!", "TajneHaslo1", plain + "3"));

        // The decrypted file is a plain SQLite database that can be queried directly.
        Assert.Equal(TestApp.AdminEmail, Sql.Scalar(plain, "SELECT username FROM users"));
        // "krotkie" (7 characters) is refused as a backup password, while "TajneHaslo1" (11
        // characters) is accepted.
        await Assert.ThrowsAsync<ArgumentException>(() => backup.CreateBackupAsync(Path.Combine(app.DataDirectory, "c"), "krotkie"));
    }

    [Fact]
    public async Task Backup_reminder_asks_until_a_backup_is_made_and_can_be_switched_off()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var reminder = app.Get<IBackupReminderService>();

        var before = await reminder.GetStatusAsync();
        // This overload makes an unencrypted backup, which still counts for the reminder.
        await app.Get<IAdminBackupService>().CreateBackupAsync(Path.Combine(app.DataDirectory, "kopia.sqlite"));
        var after = await reminder.GetStatusAsync();
        await reminder.SetReminderEnabledAsync(false);
        var off = await reminder.GetStatusAsync();

        // Before any backup, DaysSinceBackup is null and the reminder shows. Right after a backup
        // it is 0 and the reminder is hidden.
        Assert.Equal((true, true, null), (before.IsReminderEnabled, before.ShouldShowReminder, before.DaysSinceBackup));
        Assert.Equal((false, 0), (after.ShouldShowReminder, after.DaysSinceBackup!.Value));
        Assert.False(off.IsReminderEnabled);
        Assert.NotNull((await app.Get<IAdminBackupService>().GetInfoAsync()).LastBackupAt);
    }
}
