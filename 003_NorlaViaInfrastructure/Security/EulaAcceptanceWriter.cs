/*
 * Reads the highest-versioned bundled EULA markdown file and keeps a JSON acceptance file under
 * the data directory. RecordAsync joins the two: it reads the bundled text, loads the current
 * state, replaces any acceptance of the same version with a new record holding the text and its
 * SHA-256, and saves the state. Saving writes a temporary file and then moves it over the target.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorlaVia.Application.Security;

namespace NorlaVia.Infrastructure.Security;

/// <summary>
/// Result of RecordAsync. UpdatedExisting is true when an acceptance for the same version was
/// already present and has now been replaced.
/// </summary>
public sealed record EulaAcceptanceWriteResult(
    string Version,
    string CustomerEmail,
    string AcceptancesPath,
    bool UpdatedExisting);

/// <summary>
/// Plik akceptacji Regulaminu w katalogu danych i odczyt Regulaminu dołączonego do programu.
/// Regulamin to pliki <c>regulamin-v{wersja}.md</c> (pierwszy nagłówek <c>#</c> to tytuł,
/// wiersz <c>Obowiązuje od: RRRR-MM-DD</c> — data wejścia w życie); obowiązuje najwyższa wersja.
/// Zapisuje instalator (<c>--record-eula-acceptance</c>) i usługa Regulaminu w programie.
/// </summary>
public static class EulaAcceptanceWriter
{
    public static readonly string AcceptancesRelativePath = Path.Combine("storage", "app", "license", "eula-acceptances.json");

    private const string FilePrefix = "regulamin-v";
    private const string EffectiveDatePrefix = "Obowiązuje od:";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. Loading and saving
    /// share these options, so the file round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static async Task<EulaAcceptanceWriteResult> RecordAsync(
        string dataDirectory,
        string eulaDirectory,
        string email,
        string licenseId,
        bool pendingNotification,
        DateTimeOffset? acceptedAt,
        CancellationToken cancellationToken = default)
    {
        // The bundled file is read first, so a missing EULA throws FileNotFoundException before
        // the state file is touched.
        var bundled = ReadBundled(eulaDirectory);
        var path = Path.Combine(dataDirectory, AcceptancesRelativePath);
        var state = await LoadStateAsync(path, cancellationToken);
        var record = new EulaAcceptanceRecord(
            bundled.Version,
            acceptedAt ?? DateTimeOffset.UtcNow,
            licenseId.Trim(),
            Sha256Hex(bundled.Content),
            bundled.Content);
        // The e-mail and the pending-notification flag apply to the whole file and overwrite
        // earlier values.
        var customerEmail = email.Trim().ToLowerInvariant();
        var updatedExisting = state.Acceptances.Any(item => item.Version == bundled.Version);
        // Acceptances of other versions keep their order, and the new record goes last.
        var acceptances = state.Acceptances.Where(item => item.Version != bundled.Version).Append(record).ToList();
        await SaveStateAsync(path, new EulaAcceptanceState(customerEmail, pendingNotification, acceptances), cancellationToken);
        return new EulaAcceptanceWriteResult(bundled.Version, customerEmail, path, updatedExisting);
    }

    public static BundledEulaInfo ReadBundled(string eulaDirectory)
    {
        // Versions compare numerically, so "regulamin-v10.md" wins over "regulamin-v9.md". Files
        // whose suffix is not a version are skipped. A missing directory gives the default tuple,
        // which the next check turns into the exception.
        var file = Directory.Exists(eulaDirectory)
            ? Directory.GetFiles(eulaDirectory, FilePrefix + "*.md")
                .Select(path => (Path: path, Version: VersionOf(path)))
                .Where(item => item.Version is not null)
                .OrderByDescending(item => item.Version)
                .FirstOrDefault()
            : default;
        if (file.Path is null)
        {
            throw new FileNotFoundException($"Brak pliku Regulaminu ({FilePrefix}<wersja>.md) w katalogu {eulaDirectory}.");
        }

        var content = File.ReadAllText(file.Path, Encoding.UTF8);
        var lines = content.Split('\n').Select(line => line.Trim()).ToList();
        // Lines are trimmed, so the title is the text after the first "# " line, with "Regulamin"
        // as the default. The effective date is whatever follows the prefix, or an empty string
        // when no such line exists.
        var title = lines.FirstOrDefault(line => line.StartsWith("# ", StringComparison.Ordinal))?[2..].Trim() ?? "Regulamin";
        var effective = lines.FirstOrDefault(line => line.StartsWith(EffectiveDatePrefix, StringComparison.OrdinalIgnoreCase))?[EffectiveDatePrefix.Length..].Trim();
        var fileName = Path.GetFileName(file.Path);
        // The version string drops the prefix and the ".md" ending, so "regulamin-v2.1.md" yields
        // "2.1".
        return new BundledEulaInfo(fileName[FilePrefix.Length..^3], effective ?? string.Empty, title, fileName, content);
    }

    public static async Task<EulaAcceptanceState> LoadStateAsync(string path, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path))
        {
            // With no file yet there is no e-mail, nothing pending and no acceptances. A JSON null
            // literal gives the same state, while malformed JSON throws JsonException.
            return new EulaAcceptanceState(string.Empty, false, []);
        }

        await using var stream = File.OpenRead(path);
        var state = await JsonSerializer.DeserializeAsync<EulaAcceptanceState>(stream, JsonOptions, cancellationToken);
        return state ?? new EulaAcceptanceState(string.Empty, false, []);
    }

    public static async Task SaveStateAsync(string path, EulaAcceptanceState state, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(state, JsonOptions), cancellationToken);
        // The target is replaced only after the full text has been written, so an interrupted
        // write leaves the previous file in place.
        File.Move(temp, path, overwrite: true);
    }

    public static string Sha256Hex(string content) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(content)));

    private static Version? VersionOf(string path)
    {
        var raw = Path.GetFileNameWithoutExtension(path)[FilePrefix.Length..];
        // Version.TryParse needs at least a major and a minor part, so "3" is tried as "3.0".
        return Version.TryParse(raw.Contains('.') ? raw : raw + ".0", out var version) ? version : null;
    }
}
