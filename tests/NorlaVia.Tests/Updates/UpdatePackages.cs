/*
 * These helpers build signed update zips and the matching configuration for the update tests.
 * Settings publishes the public half of a key generated once per test run. Build signs with that
 * key unless told otherwise, and then writes the entries into a zip. The manifest and checksums
 * are fixed to 1.0.0→1.1.0 on the development channel, and the Settings defaults and
 * InstallFolder's 1.0.0 files line up with that. afterSigning lets tests change the archive after
 * the signature exists.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace NorlaVia.Tests.Updates;

/// <summary>
/// Paczki aktualizacji w formacie, który czyta UpdatePackageInspector: manifest.json, checksums.sha256
/// (wszystkie pozostałe pliki), manifest.sig (Ed25519 nad manifest.json + "\n" + checksums.sha256),
/// podpisane kluczem zrobionym na miejscu; jego klucz publiczny podają ustawienia.
/// </summary>
internal static class UpdatePackages
{
    /// <summary>
    /// Created once per test process. Packages built without signWith verify only against the
    /// public key that Settings emits from this same instance.
    /// </summary>
    public static readonly Ed25519PrivateKeyParameters SigningKey = new(new SecureRandom());

    /// <summary>
    /// FeedUrl stays null when no feed is given. WriteAppSettingsAsync drops null values before
    /// writing appsettings.json.
    /// </summary>
    public static Dictionary<string, string?> Settings(string? feedUrl = null) => new()
    {
        ["Updates:CurrentVersion"] = "1.0.0",
        ["Updates:ReleaseChannel"] = "development",
        ["Updates:RequireSignature"] = "true",
        ["Updates:Ed25519PublicKey"] = Convert.ToBase64String(SigningKey.GeneratePublicKey().GetEncoded()),
        ["Updates:FeedUrl"] = feedUrl,
        ["Updates:UpdaterExecutablePath"] = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "NorlaVia.Updater.exe" : "NorlaVia.Updater"),
    };

    /// <param name="files">Pliki paczki (payload/…, migrations/…) z treścią.</param>
    /// <param name="afterSigning">Pliki dopisane lub podmienione już po policzeniu sum i podpisie.</param>
    public static string Build(
        string path,
        IReadOnlyDictionary<string, string> files,
        string[]? migrations = null,
        string[]? deletedFiles = null,
        Ed25519PrivateKeyParameters? signWith = null,
        IReadOnlyDictionary<string, string>? afterSigning = null)
    {
        // The versions, channel and schema version are fixed. Only the migration list and the
        // deleted files vary per call.
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["package_format_version"] = 1,
            ["from_version"] = "1.0.0",
            ["to_version"] = "1.1.0",
            ["release_channel"] = "development",
            ["database_schema_version"] = 2,
            ["migrations"] = migrations ?? [],
            ["deleted_files"] = deletedFiles ?? [],
        });
        // One line per file in `files`: lowercase hex SHA-256 of its UTF-8 text, two spaces, the
        // entry name, then a newline. Files from afterSigning get no line.
        var checksums = Encoding.UTF8.GetBytes(string.Concat(files.Select(file =>
            $"{Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(file.Value)))}  {file.Key}\n")));

        var signer = new Ed25519Signer();
        signer.Init(true, signWith ?? SigningKey);
        // The signed bytes are the manifest JSON, a single '\n' byte, then the checksums text.
        byte[] signed = [.. manifest, (byte)'\n', .. checksums];
        signer.BlockUpdate(signed, 0, signed.Length);

        var entries = new Dictionary<string, byte[]>
        {
            ["manifest.json"] = manifest,
            ["checksums.sha256"] = checksums,
            ["manifest.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(signer.GenerateSignature())),
        };
        // afterSigning comes last and writes through the indexer. An entry with the same name
        // replaces the signed content, and a new name adds an unlisted entry.
        foreach (var (name, content) in files.Concat(afterSigning ?? new Dictionary<string, string>()))
        {
            entries[name] = Encoding.UTF8.GetBytes(content);
        }

        // ZipArchiveMode.Create makes a new file here, so each call needs a path that does not
        // exist yet.
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach (var (name, content) in entries)
            {
                using var stream = archive.CreateEntry(name).Open();
                stream.Write(content);
            }
        }

        return path;
    }

    /// <summary>Zainstalowany program w wersji 1.0.0 w katalogu tymczasowym.</summary>
    public static string InstallFolder()
    {
        // A fresh directory holding VERSION and app.txt at 1.0.0, the state every package's
        // from_version expects.
        var folder = Support.TestApp.NewDataDirectory();
        File.WriteAllText(Path.Combine(folder, "VERSION"), "1.0.0");
        File.WriteAllText(Path.Combine(folder, "app.txt"), "wersja 1.0.0");
        return folder;
    }
}
