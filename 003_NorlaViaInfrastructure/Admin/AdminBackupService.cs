using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using NorlaVia.Application.Abstractions;
using NorlaVia.Application.Admin;
using NorlaVia.Application.Configuration;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace NorlaVia.Infrastructure.Admin;

/// <summary>
/// Backup bazy SQLite: AES-256-CBC z PBKDF2-SHA256 (600k iteracji).
/// Format: MAGIC + salt[16] + iv[16] + ciphertext (base64). Stare .enc.sqlite (v1) nadal są czytane przy odtwarzaniu.
/// </summary>
internal sealed class AdminBackupService : IAdminBackupService
{
    /// <summary>
    /// Supplies the live database path, the backups directory and the last-backup metadata path
    /// used throughout.
    /// </summary>
    private readonly IAppPaths _appPaths;
    /// <summary>
    /// Read through Value on each call; AdminDbBackupEnabled gates create and restore, and the
    /// availability flag reported by GetInfoAsync.
    /// </summary>
    private readonly IOptions<BranotoOptions> _options;
    /// <summary>
    /// Injected clock; only the completion timestamp stored after a successful backup comes from
    /// it, while the pre-restore file stamp uses DateTime.Now.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    /// <summary>Wartość potwierdzenia wymagana do odtworzenia bazy.</summary>
    public const string RestoreConfirmationValue = "PRZYWROC";

    public AdminBackupService(IAppPaths appPaths, IOptions<BranotoOptions> options, TimeProvider timeProvider)
    {
        _appPaths = appPaths;
        _options = options;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Exposes the same constant so callers can show the exact text RestoreAsync expects; there it
    /// is compared ordinally and case-sensitively after trimming.
    /// </summary>
    public string RestoreConfirmation => RestoreConfirmationValue;

    /// <summary>
    /// The 16-byte header every SQLite 3 database file starts with, including the trailing NUL;
    /// LooksLikeSqlite compares against it.
    /// </summary>
    private static readonly byte[] SqliteHeader = "SQLite format 3\0"u8.ToArray();
    /// <summary>
    /// Marks the current encrypted layout; DecryptPayload looks for it at the start of the decoded
    /// bytes to choose between the current and legacy layouts.
    /// </summary>
    private static readonly byte[] FormatMagic = "HFENC1"u8.ToArray();

    /// <summary>Legacy: tylko odtwarzanie starych backupów (v1).</summary>
    private const string LegacyEncryptionSalt = "NorlaViaBackup";
    /// <summary>
    /// Paired with the fixed legacy salt when decoding v1 payloads that lack the magic prefix.
    /// </summary>
    private const int LegacyPbkdf2Iterations = 10_000;
    /// <summary>
    /// Used for every new backup; the count is not stored in the envelope, so decrypting a
    /// current-format payload assumes this same value.
    /// </summary>
    private const int Pbkdf2Iterations = 600_000;
    private const int SaltLength = 16;
    /// <summary>
    /// 32 bytes gives an AES-256 key.
    /// </summary>
    private const int KeyLength = 32;
    private const int IvLength = 16;
    /// <summary>
    /// Shared by reading and writing the last-backup metadata so property names match in both
    /// directions.
    /// </summary>
    private static readonly JsonSerializerOptions MetadataJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>
    /// Gathers status without opening the database: size comes from the file length, the formatted
    /// size is null when the file is missing, and backup is reported as available only when enabled
    /// and the file exists.
    /// </summary>
    public Task<BackupInfo> GetInfoAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var enabled = _options.Value.AdminDbBackupEnabled;
        var dbPath = _appPaths.DatabasePath;
        var exists = File.Exists(dbPath);
        long? bytes = exists ? new FileInfo(dbPath).Length : null;
        return Task.FromResult(new BackupInfo(
            enabled,
            enabled && exists,
            "sqlite",
            "sqlite",
            dbPath,
            bytes,
            bytes is null ? null : FormatBytes(bytes.Value),
            ReadLastBackupAt()));
    }

    /// <summary>
    /// Runs in a fixed order: enabled check, source existence, destination, extension, then the
    /// snapshot. The metadata timestamp is written only after the backup file, so a failed write
    /// leaves the previous last-backup time in place.
    /// </summary>
    public async Task<BackupDownloadResult> CreateBackupAsync(
        string destinationPath,
        string? password = null,
        CancellationToken cancellationToken = default)
    {
        EnsureEnabled();
        if (!File.Exists(_appPaths.DatabasePath))
            throw new InvalidOperationException("Plik bazy SQLite nie istnieje.");
        if (string.IsNullOrWhiteSpace(destinationPath))
            throw new ArgumentException("Wskaż ścieżkę zapisu backupu.", nameof(destinationPath));

        // A null, empty or whitespace-only password produces an unencrypted backup rather than an
        // error.
        var encrypted = !string.IsNullOrWhiteSpace(password);
        // The path is replaced by whatever EnsureExtension returns for the encrypted flag, and the
        // directory and file name below come from that returned path.
        destinationPath = BackupFileName.EnsureExtension(destinationPath, encrypted);

        var dir = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

        // Copies through a database snapshot rather than the live file bytes; a result without the
        // SQLite header means the source is empty or not a database.
        var sqliteBinary = await SnapshotDatabaseBytesAsync(cancellationToken);
        if (!LooksLikeSqlite(sqliteBinary))
            throw new InvalidOperationException("Plik bazy SQLite jest pusty lub uszkodzony.");

        var filename = Path.GetFileName(destinationPath);

        if (encrypted)
        {
            // Counts UTF-16 characters of the untrimmed password; this runs after the snapshot has
            // already been taken.
            if (password!.Length < 8)
                throw new ArgumentException("Hasło musi mieć co najmniej 8 znaków.", nameof(password));

            var payload = Encrypt(sqliteBinary, password);
            // The envelope is base64, so ASCII covers every character written.
            await File.WriteAllTextAsync(destinationPath, payload, Encoding.ASCII, cancellationToken);
            await WriteLastBackupAtAsync(_timeProvider.GetUtcNow(), cancellationToken);
            return new BackupDownloadResult(filename, destinationPath, true, "sqlite");
        }

        await File.WriteAllBytesAsync(destinationPath, sqliteBinary, cancellationToken);
        await WriteLastBackupAtAsync(_timeProvider.GetUtcNow(), cancellationToken);
        return new BackupDownloadResult(filename, destinationPath, false, "sqlite");
    }

    /// <summary>
    /// Checks run in order: confirmation text, file existence, read, optional decryption, header,
    /// then integrity on a temp copy. Only after all of these does the replacement happen, so any
    /// earlier failure leaves the live database untouched.
    /// </summary>
    public async Task RestoreAsync(
        string backupPath,
        string? password,
        string confirmation,
        CancellationToken cancellationToken = default)
    {
        EnsureEnabled();
        if (!string.Equals(confirmation.Trim(), RestoreConfirmationValue, StringComparison.Ordinal))
            throw new ArgumentException(
                "Aby potwierdzić odtworzenie, wpisz dokładnie: PRZYWROC",
                nameof(confirmation));
        if (!File.Exists(backupPath))
            throw new FileNotFoundException("Plik backupu nie istnieje.", backupPath);

        var payload = await ReadBackupPayloadAsync(backupPath, cancellationToken);
        if (payload.Length == 0)
            throw new InvalidOperationException("Plik backupu jest pusty.");

        var filename = Path.GetFileName(backupPath);
        // A payload without the SQLite header is treated as encrypted when its name contains
        // '.enc.' or its content looks like base64; anything else is rejected before a password is
        // asked for.
        if (!LooksLikeSqlite(payload))
        {
            if (!IsEncryptedBackupFilename(filename) && !LooksLikeBase64Payload(payload))
                throw new InvalidOperationException("Plik nie jest prawidłową bazą SQLite. Oczekiwany format: .sqlite / .bak albo zaszyfrowany .enc.sqlite.");
            if (string.IsNullOrWhiteSpace(password))
                throw new ArgumentException("Ten backup wygląda na zaszyfrowany — podaj hasło.", nameof(password));

            var encryptedText = Encoding.ASCII.GetString(payload).Trim();
            payload = DecryptPayload(encryptedText, password);
        }

        // Decryption with the wrong key can occasionally pass the padding check and return
        // garbage; this header test catches that case.
        if (!LooksLikeSqlite(payload))
            throw new InvalidOperationException("Po odszyfrowaniu plik nadal nie jest prawidłową bazą SQLite.");

        // Integrity is checked on a temp copy so a corrupt image is rejected before the live file
        // is copied aside and overwritten.
        await AssertSqliteIntegrityAsync(payload, cancellationToken);
        await ReplaceSqliteDatabaseAsync(payload, cancellationToken);
    }

    /// <summary>
    /// The password is checked here as well, so a missing one fails before the file is read.
    /// </summary>
    public async Task DecryptToFileAsync(
        string encryptedPath,
        string password,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(password))
            throw new ArgumentException("Podaj hasło do odszyfrowania.", nameof(password));

        var encryptedText = (await File.ReadAllTextAsync(encryptedPath, cancellationToken)).Trim();
        await DecryptPayloadToFileAsync(encryptedText, password, destinationPath, cancellationToken);
    }

    /// <summary>
    /// Writes the decrypted bytes as they are, without the header or integrity checks RestoreAsync
    /// applies; a wrong password surfaces as the ArgumentException from DecryptPayload.
    /// </summary>
    public async Task DecryptPayloadToFileAsync(
        string encryptedPayload,
        string password,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(password))
            throw new ArgumentException("Podaj hasło do odszyfrowania.", nameof(password));
        if (string.IsNullOrWhiteSpace(encryptedPayload))
            throw new ArgumentException("Wklej zaszyfrowaną zawartość backupu.", nameof(encryptedPayload));

        var plain = DecryptPayload(encryptedPayload, password);
        var dir = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

        await File.WriteAllBytesAsync(destinationPath, plain, cancellationToken);
    }

    /// <summary>
    /// Before base64 the result holds the magic, a 16-byte random salt, a 16-byte random IV, then
    /// the CBC ciphertext. Example: 100 input bytes pad to 112 cipher bytes, giving 6 + 16 + 16 +
    /// 112 = 150 bytes and 200 base64 characters. Because salt and IV are fresh per call, the same
    /// data encrypts differently each time.
    /// </summary>
    internal static string Encrypt(byte[] data, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltLength);
        var iv = RandomNumberGenerator.GetBytes(IvLength);
        var key = DeriveKey(password, salt, Pbkdf2Iterations);
        var cipher = EncryptAes(data, key, iv);

        // The offset advances by each part's length so the parts sit back to back in the order
        // DecryptPayload slices them.
        var envelope = new byte[FormatMagic.Length + salt.Length + iv.Length + cipher.Length];
        var offset = 0;
        Buffer.BlockCopy(FormatMagic, 0, envelope, offset, FormatMagic.Length);
        offset += FormatMagic.Length;
        Buffer.BlockCopy(salt, 0, envelope, offset, salt.Length);
        offset += salt.Length;
        Buffer.BlockCopy(iv, 0, envelope, offset, iv.Length);
        offset += iv.Length;
        Buffer.BlockCopy(cipher, 0, envelope, offset, cipher.Length);

        return Convert.ToBase64String(envelope);
    }

    /// <summary>
    /// With the magic prefix, salt and IV are sliced at fixed offsets and the current iteration
    /// count is used. Without it, the first 16 bytes are the IV and the key comes from the fixed
    /// legacy salt and lower count. Bad base64 and failed AES decryption both become
    /// ArgumentException.
    /// </summary>
    internal static byte[] DecryptPayload(string encryptedData, string password)
    {
        byte[] raw;
        try
        {
            raw = Convert.FromBase64String(encryptedData.Trim());
        }
        catch (FormatException ex)
        {
            throw new ArgumentException("Nieprawidłowy format zaszyfrowanego backupu.", nameof(encryptedData), ex);
        }

        byte[] salt;
        byte[] iv;
        byte[] cipher;
        int iterations;

        if (HasFormatMagic(raw))
        {
            // Magic plus salt plus IV is 6 + 16 + 16 = 38 bytes; anything shorter cannot hold the
            // header.
            var minLength = FormatMagic.Length + SaltLength + IvLength;
            if (raw.Length < minLength)
                throw new ArgumentException("Nieprawidłowy format zaszyfrowanego backupu.", nameof(encryptedData));

            salt = raw.AsSpan(FormatMagic.Length, SaltLength).ToArray();
            iv = raw.AsSpan(FormatMagic.Length + SaltLength, IvLength).ToArray();
            cipher = raw.AsSpan(minLength).ToArray();
            iterations = Pbkdf2Iterations;
        }
        else
        {
            // legacy v1: iv[16] + ciphertext
            if (raw.Length < IvLength)
                throw new ArgumentException("Nieprawidłowy format zaszyfrowanego backupu.", nameof(encryptedData));

            iv = raw.AsSpan(0, IvLength).ToArray();
            cipher = raw.AsSpan(IvLength).ToArray();
            salt = Encoding.UTF8.GetBytes(LegacyEncryptionSalt);
            iterations = LegacyPbkdf2Iterations;
        }

        var key = DeriveKey(password, salt, iterations);
        try
        {
            return DecryptAes(cipher, key, iv);
        }
        catch (CryptographicException ex)
        {
            // Covers both a wrong password and a damaged ciphertext, which CBC with PKCS7 padding
            // cannot tell apart.
            throw new ArgumentException("Nieprawidłowe hasło lub uszkodzony plik.", nameof(password), ex);
        }
    }

    /// <summary>
    /// A byte array shorter than the magic simply has no magic.
    /// </summary>
    private static bool HasFormatMagic(ReadOnlySpan<byte> raw) =>
        raw.Length >= FormatMagic.Length && raw[..FormatMagic.Length].SequenceEqual(FormatMagic);

    /// <summary>
    /// TransformFinalBlock processes the whole buffer at once, so the full database and its
    /// ciphertext are both held in memory.
    /// </summary>
    private static byte[] EncryptAes(byte[] data, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = key;
        aes.IV = iv;
        using var encryptor = aes.CreateEncryptor();
        return encryptor.TransformFinalBlock(data, 0, data.Length);
    }

    private static byte[] DecryptAes(byte[] cipher, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = key;
        aes.IV = iv;
        using var decryptor = aes.CreateDecryptor();
        return decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
    }

    /// <summary>
    /// PBKDF2 with HMAC-SHA256 over the password's UTF-8 bytes, so passwords that look alike but
    /// differ in Unicode form give different keys.
    /// </summary>
    private static byte[] DeriveKey(string password, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password),
            salt,
            iterations,
            HashAlgorithmName.SHA256,
            KeyLength);

    private void EnsureEnabled()
    {
        if (!_options.Value.AdminDbBackupEnabled)
            throw new InvalidOperationException("Backup bazy z poziomu aplikacji jest wyłączony.");
    }

    /// <summary>
    /// Runs SQLite's online backup from a read-only connection into a fresh temp file, giving a
    /// consistent copy while the application may hold the database open. Pooling is off so both
    /// handles close on dispose and the temp file can be read and deleted.
    /// </summary>
    private async Task<byte[]> SnapshotDatabaseBytesAsync(CancellationToken cancellationToken)
    {
        var tempPath = Path.Combine(
            Path.GetTempPath(),
            $"hf_backup_snap_{Guid.NewGuid():N}.sqlite");

        try
        {
            if (File.Exists(tempPath))
                File.Delete(tempPath);

            var sourceBuilder = new SqliteConnectionStringBuilder
            {
                DataSource = _appPaths.DatabasePath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            };
            var destBuilder = new SqliteConnectionStringBuilder
            {
                DataSource = tempPath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false,
            };

            await using (var source = new SqliteConnection(sourceBuilder.ToString()))
            await using (var destination = new SqliteConnection(destBuilder.ToString()))
            {
                await source.OpenAsync(cancellationToken);
                await destination.OpenAsync(cancellationToken);
                source.BackupDatabase(destination);
            }

            return await File.ReadAllBytesAsync(tempPath, cancellationToken);
        }
        finally
        {
            // Only IOException is swallowed here; any other exception from the delete still
            // propagates.
            try
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch (IOException)
            {
                // próba czyszczenia temp — best-effort
            }
        }
    }

    /// <summary>
    /// Names marked as encrypted are read as text and turned into ASCII bytes; everything else is
    /// read raw, so RestoreAsync tests both against the SQLite header the same way.
    /// </summary>
    private static async Task<byte[]> ReadBackupPayloadAsync(string path, CancellationToken cancellationToken)
    {
        var lower = path.ToLowerInvariant();
        if (IsEncryptedBackupFilename(Path.GetFileName(path)) ||
            lower.EndsWith(".enc.sqlite", StringComparison.Ordinal) ||
            lower.EndsWith(".enc.sql", StringComparison.Ordinal))
        {
            var text = await File.ReadAllTextAsync(path, cancellationToken);
            return Encoding.ASCII.GetBytes(text);
        }

        return await File.ReadAllBytesAsync(path, cancellationToken);
    }

    /// <summary>
    /// Writes the upload to a temp file in the backups directory and releases pooled connections.
    /// It then copies the current database to a pre-restore file stamped with local time and
    /// overwrites the live file. Two restores in the same second share a stamp, so the second
    /// replaces the first pre-restore copy. The temp file is removed whether or not the copies
    /// succeed.
    /// </summary>
    private async Task ReplaceSqliteDatabaseAsync(byte[] sqliteBinary, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_appPaths.DbBackupsDirectory);
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var preRestorePath = Path.Combine(_appPaths.DbBackupsDirectory, $"pre-restore-{stamp}.sqlite");
        var tempPath = Path.Combine(
            _appPaths.DbBackupsDirectory,
            $"restore-upload-{Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant()}.sqlite");

        await File.WriteAllBytesAsync(tempPath, sqliteBinary, cancellationToken);

        try
        {
            // Zwolnij uchwyty ADO.NET / pula połączeń przed Copy (szczególnie na Windows).
            SqliteConnection.ClearAllPools();
            // Forcing a collection and waiting for finalizers lets connection objects that were
            // never disposed release their file handles before the copy.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // The pre-restore copy is taken only when a live file exists, and before the
            // overwrite, so a failed overwrite still leaves that copy in place.
            if (File.Exists(_appPaths.DatabasePath))
                File.Copy(_appPaths.DatabasePath, preRestorePath, overwrite: true);

            File.Copy(tempPath, _appPaths.DatabasePath, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }

    private static async Task AssertSqliteIntegrityAsync(byte[] sqliteBinary, CancellationToken cancellationToken)
    {
        var tempPath = Path.Combine(Path.GetTempPath(), $"hf_sqlite_check_{Guid.NewGuid():N}.sqlite");
        try
        {
            await File.WriteAllBytesAsync(tempPath, sqliteBinary, cancellationToken);
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = tempPath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            };
            await using var connection = new SqliteConnection(builder.ToString());
            await connection.OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA integrity_check";
            var result = (string?)await command.ExecuteScalarAsync(cancellationToken);
            if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Plik SQLite nie przeszedł kontroli integralności (integrity_check).");
        }
        finally
        {
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }

    /// <summary>
    /// Checks only the 16-byte header prefix; nothing after it is examined. Used both before and
    /// after decryption.
    /// </summary>
    private static bool LooksLikeSqlite(ReadOnlySpan<byte> binary) =>
        binary.Length >= SqliteHeader.Length && binary[..SqliteHeader.Length].SequenceEqual(SqliteHeader);

    /// <summary>
    /// Heuristic: at least 24 bytes, and after trimming only base64 alphabet characters and line
    /// breaks, followed by optional '=' padding; text with spaces inside fails.
    /// </summary>
    private static bool LooksLikeBase64Payload(byte[] payload)
    {
        if (payload.Length < 24)
            return false;
        var text = Encoding.ASCII.GetString(payload).Trim();
        return Regex.IsMatch(text, @"^[A-Za-z0-9+/\r\n]+=*$");
    }

    /// <summary>
    /// Case-insensitive; any name containing '.enc.', such as 'db.ENC.sqlite' or 'x.enc.bak',
    /// counts as encrypted.
    /// </summary>
    private static bool IsEncryptedBackupFilename(string filename)
    {
        var lower = filename.ToLowerInvariant();
        return lower.EndsWith(".enc.sqlite", StringComparison.Ordinal) ||
               lower.EndsWith(".enc.sql", StringComparison.Ordinal) ||
               lower.Contains(".enc.", StringComparison.Ordinal);
    }

    /// <summary>
    /// Divides by 1024 until under 1024 or at GB, showing one optional decimal: 1536 gives '1.5
    /// KB', 500 gives '500 B', and 5 TB stays '5120 GB'.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] suffix = ["B", "KB", "MB", "GB"];
        double value = bytes;
        var i = 0;
        while (value >= 1024 && i < suffix.Length - 1)
        {
            value /= 1024;
            i++;
        }

        return i == 0 ? $"{bytes} {suffix[i]}" : $"{value:0.#} {suffix[i]}";
    }

    /// <summary>
    /// Any failure, from a missing file to malformed JSON, yields null, so a broken metadata file
    /// only hides the last backup time and never breaks GetInfoAsync.
    /// </summary>
    private DateTimeOffset? ReadLastBackupAt()
    {
        try
        {
            if (!File.Exists(_appPaths.LastBackupMetadataPath))
                return null;
            var json = File.ReadAllText(_appPaths.LastBackupMetadataPath);
            var meta = JsonSerializer.Deserialize<LastBackupMetadata>(json, MetadataJsonOptions);
            return meta?.CompletedAtUtc;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Serialised with the shared options as a single camelCase property, completedAtUtc.
    /// </summary>
    private sealed record LastBackupMetadata(DateTimeOffset CompletedAtUtc);

    /// <summary>
    /// File.Create truncates, so only the latest completion time is kept; the value is converted to
    /// UTC before storing.
    /// </summary>
    private async Task WriteLastBackupAtAsync(DateTimeOffset completedAt, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_appPaths.DbBackupsDirectory);
        var meta = new LastBackupMetadata(completedAt.ToUniversalTime());
        await using var stream = File.Create(_appPaths.LastBackupMetadataPath);
        await JsonSerializer.SerializeAsync(stream, meta, MetadataJsonOptions, cancellationToken);
    }
}
