/*
 * Builds backup file names: Suggest stamps a prefixed name with local time, and EnsureExtension
 * rewrites a chosen path so it ends in exactly one extension matching the encryption flag.
 */
using System.Globalization;

namespace NorlaVia.Application.Admin;

public static class BackupFileName
{
    public const string Prefix = "horyzont_db_backup_";
    public const string EncryptedExtension = ".enc.sqlite";
    public const string PlainExtension = ".sqlite";
    public const string TimestampFormat = "yyyy-MM-dd_HHmm";

    public static string Suggest(DateTimeOffset at, bool encrypted)
    {
        // Local time formatted with the invariant culture keeps the stamp layout fixed whatever
        // the user's culture; a local time of 14:05 gives a stamp ending in _1405.
        var stamp = at.ToLocalTime().ToString(TimestampFormat, CultureInfo.InvariantCulture);
        return Prefix + stamp + (encrypted ? EncryptedExtension : PlainExtension);
    }

    public static string EnsureExtension(string path, bool encrypted)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var directory = Path.GetDirectoryName(path);
        var fileName = Path.GetFileName(path);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new ArgumentException("Brak nazwy pliku backupu.", nameof(path));
        }

        // For example report.sqlite.enc loses .enc, then .sqlite, leaving report.
        var stem = StripKnownBackupExtensions(fileName);
        if (string.IsNullOrWhiteSpace(stem))
        {
            // A name made only of extensions, such as .enc.sqlite, leaves no stem, so the prefix
            // without its trailing underscore is used instead.
            stem = Prefix.TrimEnd('_');
        }

        var corrected = stem + (encrypted ? EncryptedExtension : PlainExtension);
        return string.IsNullOrEmpty(directory) ? corrected : Path.Combine(directory, corrected);
    }

    private static string StripKnownBackupExtensions(string fileName)
    {
        while (true)
        {
            // Suffixes are matched case-insensitively and stripped repeatedly until none remain;
            // the combined encrypted extension is tested before the plain one.
            if (fileName.EndsWith(EncryptedExtension, StringComparison.OrdinalIgnoreCase))
            {
                fileName = fileName[..^EncryptedExtension.Length];
            }
            else if (fileName.EndsWith(PlainExtension, StringComparison.OrdinalIgnoreCase))
            {
                fileName = fileName[..^PlainExtension.Length];
            }
            else if (fileName.EndsWith(".enc", StringComparison.OrdinalIgnoreCase))
            {
                fileName = fileName[..^".enc".Length];
            }
            else
            {
                break;
            }
        }

        return fileName;
    }
}
