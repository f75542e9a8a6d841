/*
 * Checks an update ZIP before installation and returns a verdict with the package's SHA-256, its
 * size, the parsed manifest, errors and warnings. InspectAsync first rejects missing, non-.zip or
 * out-of-range files and hashes the whole file. It then opens the archive and builds a map of
 * normalized entry paths that every later check looks up. The manifest, the checksum list, the
 * Ed25519 signature over both, and checksum coverage are validated in turn. All checks add to one
 * shared error list instead of stopping, so one call reports every problem it finds, and the
 * package is valid only when that list ends empty.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorlaVia.Application.Configuration;
using NorlaVia.Application.Updates;
using Microsoft.Extensions.Options;
using NuGet.Versioning;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace NorlaVia.Infrastructure.Updates;

internal sealed class UpdatePackageInspector(IOptions<Application.Configuration.UpdateOptions> options) : IUpdatePackageInspector
{
    /// <summary>
    /// Property names are matched case-sensitively, so manifest keys must match the UpdateManifest
    /// mapping exactly, and nesting depth is capped.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = false, MaxDepth = 32 };
    private const int MaximumEntryCount = 10_000;
    private const long MaximumPackageBytes = 1024L * 1024L * 1024L;
    /// <summary>
    /// Limit on the sum of declared uncompressed entry sizes, enforced in ValidateEntryNames.
    /// </summary>
    private const long MaximumUncompressedBytes = 2L * 1024L * 1024L * 1024L;
    /// <summary>
    /// Per-file cap for manifest.json, checksums.sha256 and manifest.sig, which are buffered whole
    /// in memory.
    /// </summary>
    private const int MaximumMetadataBytes = 1024 * 1024;

    /// <summary>
    /// Early rejections go through Invalid, which has no hash and a length of 0. After hashing,
    /// every outcome goes through Result, which reports the real hash and size.
    /// </summary>
    public async Task<UpdatePackageInspection> InspectAsync(string packagePath, string expectedFromVersion, CancellationToken cancellationToken = default)
    {
        var errors = new List<string>();
        var warnings = new List<string>();
        var fullPath = Path.GetFullPath(packagePath);
        if (!File.Exists(fullPath)) return Invalid(fullPath, "Nie znaleziono paczki aktualizacji.");
        var fileInfo = new FileInfo(fullPath);
        if (!string.Equals(fileInfo.Extension, ".zip", StringComparison.OrdinalIgnoreCase))
            return Invalid(fullPath, "Paczka aktualizacji musi mieć rozszerzenie .zip.");
        if (fileInfo.Length <= 0 || fileInfo.Length > MaximumPackageBytes)
            return Invalid(fullPath, "Rozmiar paczki jest nieprawidłowy.");

        string packageSha256;
        await using (var packageStream = File.OpenRead(fullPath))
        {
            // The hash covers the archive bytes exactly as stored and is reported even when the
            // content checks fail.
            packageSha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(packageStream, cancellationToken));
        }
        // Declared outside the try so Result can still report it if a later step throws.
        UpdateManifest? manifest = null;

        try
        {
            using var archive = ZipFile.OpenRead(fullPath);
            // A null map means too many entries or too large a total, so the remaining checks are
            // skipped.
            var entries = ValidateEntryNames(archive, errors);
            if (entries is null) return Result(false);

            // A missing or oversized metadata file adds its own error and yields null, so all
            // three are looked up before any is used.
            var manifestBytes = await ReadMetadataAsync(entries, "manifest.json", errors, cancellationToken);
            var checksumsBytes = await ReadMetadataAsync(entries, "checksums.sha256", errors, cancellationToken);
            var signatureBytes = await ReadMetadataAsync(entries, "manifest.sig", errors, cancellationToken);

            if (manifestBytes is not null)
            {
                manifest = DeserializeManifest(manifestBytes, errors);
                ValidateManifest(manifest, expectedFromVersion, entries, errors, warnings);
            }

            Dictionary<string, string>? checksums = null;
            if (checksumsBytes is not null)
            {
                checksums = ParseChecksums(checksumsBytes, errors);
                if (checksums is not null) await ValidateChecksumsAsync(entries, checksums, errors, cancellationToken);
            }

            // The signature covers both inputs, so it is checked only when both were read; a
            // missing one has already been reported.
            if (manifestBytes is not null && checksumsBytes is not null)
                ValidateSignature(manifestBytes, checksumsBytes, signatureBytes, errors, warnings);

            ValidateAllContentIsChecksummed(entries, checksums, errors);
        }
        catch (InvalidDataException exception)
        {
            // ZipFile throws this for a corrupt archive, and it is turned into an error so a
            // result is still returned; cancellation and other exception types propagate.
            errors.Add($"Nie można odczytać archiwum ZIP: {exception.Message}");
        }
        catch (IOException exception)
        {
            errors.Add($"Nie można odczytać paczki: {exception.Message}");
        }

        return Result(errors.Count == 0);

        // Local function that captures the lists and the manifest, so the result reflects
        // everything added before return.
        UpdatePackageInspection Result(bool valid) => new(valid, fullPath, packageSha256, fileInfo.Length, manifest, errors, warnings);
    }

    /// <summary>
    /// Keys are normalized paths compared ordinally, so names differing only in case stay separate.
    /// Unsafe names are reported and skipped, and directory entries, which keep their trailing
    /// slash, are left out. Duplicates are reported but still counted toward the total, which sums
    /// each entry's declared uncompressed Length.
    /// </summary>
    private static Dictionary<string, ZipArchiveEntry>? ValidateEntryNames(ZipArchive archive, List<string> errors)
    {
        if (archive.Entries.Count > MaximumEntryCount)
        {
            errors.Add("Paczka zawiera zbyt wiele plików.");
            return null;
        }

        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
        long total = 0;
        foreach (var entry in archive.Entries)
        {
            var normalized = NormalizeEntryPath(entry.FullName);
            if (normalized is null)
            {
                errors.Add($"Niebezpieczna ścieżka w archiwum: {entry.FullName}");
                continue;
            }

            if (normalized.EndsWith('/')) continue;
            if (!entries.TryAdd(normalized, entry)) errors.Add($"Powielona ścieżka w archiwum: {normalized}");
            total = checked(total + entry.Length);
            if (total > MaximumUncompressedBytes)
            {
                errors.Add("Rozpakowana paczka przekracza dozwolony rozmiar.");
                return null;
            }
        }

        return entries;
    }

    /// <summary>
    /// Example: "payload\bin//a.dll" becomes "payload/bin/a.dll" and "docs/" keeps its slash.
    /// "../x", "/x", "a/./b" and "C:x" all give null, because a colon is refused in any segment.
    /// </summary>
    private static string? NormalizeEntryPath(string path)
    {
        var value = path.Replace('\\', '/');
        if (value.Length == 0 || value.StartsWith('/') || Path.IsPathRooted(value)) return null;
        var segments = value.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Any(segment => segment is "." or ".." || segment.Contains(':'))) return null;
        return string.Join('/', segments) + (value.EndsWith('/') ? "/" : string.Empty);
    }

    private static async Task<byte[]?> ReadMetadataAsync(Dictionary<string, ZipArchiveEntry> entries, string name, List<string> errors, CancellationToken cancellationToken)
    {
        if (!entries.TryGetValue(name, out var entry))
        {
            errors.Add($"Brak wymaganego pliku {name}.");
            return null;
        }

        // Length is the declared uncompressed size, checked before any bytes are read.
        if (entry.Length > MaximumMetadataBytes)
        {
            errors.Add($"Plik {name} przekracza dozwolony rozmiar.");
            return null;
        }

        await using var source = entry.Open();
        await using var destination = new MemoryStream(checked((int)entry.Length));
        await source.CopyToAsync(destination, cancellationToken);
        return destination.ToArray();
    }

    private static UpdateManifest? DeserializeManifest(byte[] manifestBytes, List<string> errors)
    {
        try
        {
            // A literal JSON null deserializes to null without throwing, and ValidateManifest then
            // reports it.
            return JsonSerializer.Deserialize<UpdateManifest>(manifestBytes, JsonOptions);
        }
        catch (JsonException exception)
        {
            errors.Add($"Nieprawidłowy manifest.json: {exception.Message}");
            return null;
        }
    }

    private void ValidateManifest(UpdateManifest? manifest, string expectedFromVersion, Dictionary<string, ZipArchiveEntry> entries, List<string> errors, List<string> warnings)
    {
        if (manifest is null)
        {
            errors.Add("Manifest jest pusty.");
            return;
        }

        if (manifest.PackageFormatVersion != 1) errors.Add("Nieobsługiwana wersja formatu paczki.");
        // Both versions must parse as NuGet versions and the target must be strictly higher: 1.2.0
        // to 1.2.0 fails, and 1.2.0 to 1.3.0 passes.
        if (!NuGetVersion.TryParse(manifest.FromVersion, out var from) || !NuGetVersion.TryParse(manifest.ToVersion, out var to))
            errors.Add("Manifest zawiera nieprawidłową wersję aplikacji.");
        else if (to <= from) errors.Add("Wersja docelowa musi być wyższa od wersji źródłowej.");

        // This comparison is textual, not semantic, so a manifest FromVersion of 1.2 does not
        // match an installed 1.2.0.
        if (!string.Equals(manifest.FromVersion, expectedFromVersion, StringComparison.OrdinalIgnoreCase))
            errors.Add($"Paczka jest przeznaczona dla wersji {manifest.FromVersion}, a zainstalowana wersja to {expectedFromVersion}.");
        // A channel mismatch is only a warning and does not invalidate the package.
        if (!string.Equals(manifest.ReleaseChannel, options.Value.ReleaseChannel, StringComparison.OrdinalIgnoreCase))
            warnings.Add($"Kanał paczki ({manifest.ReleaseChannel}) różni się od kanału aplikacji ({options.Value.ReleaseChannel}).");

        if (!entries.Keys.Any(path => path.StartsWith("payload/", StringComparison.Ordinal)))
            errors.Add("Paczka nie zawiera plików aplikacji w katalogu payload/.");
        else if (entries.Keys.Any(path => path.StartsWith("payload/updater/", StringComparison.OrdinalIgnoreCase)))
            errors.Add("Zwykła paczka nie może podmieniać aktywnego updatera.");

        // The entry must exist and be at most 128 bytes, and its trimmed UTF-8 text must equal
        // ToVersion, ignoring case.
        if (!entries.TryGetValue("payload/VERSION", out var versionEntry) || versionEntry.Length > 128)
            errors.Add("Paczka nie zawiera prawidłowego pliku payload/VERSION.");
        else
        {
            using var reader = new StreamReader(versionEntry.Open(), Encoding.UTF8);
            if (!string.Equals(reader.ReadToEnd().Trim(), manifest.ToVersion, StringComparison.OrdinalIgnoreCase))
                errors.Add("Wersja w payload/VERSION nie zgadza się z manifestem.");
        }

        foreach (var migration in manifest.Migrations)
        {
            var normalized = NormalizeEntryPath(migration);
            if (normalized is null || !normalized.StartsWith("migrations/", StringComparison.Ordinal)
                || !normalized.EndsWith(".sql", StringComparison.OrdinalIgnoreCase) || !entries.ContainsKey(normalized))
                errors.Add($"Nieprawidłowa migracja w manifeście: {migration}");
        }
        foreach (var deleted in manifest.DeletedFiles)
        {
            var normalized = NormalizeEntryPath(deleted);
            // Deleted paths need not exist in the archive; they are checked only for safe form and
            // for not starting with updater/.
            if (normalized is null || normalized.StartsWith("updater/", StringComparison.OrdinalIgnoreCase))
                errors.Add($"Nieprawidłowa ścieżka usuwanego pliku: {deleted}");
        }
        if (!string.IsNullOrWhiteSpace(manifest.ReleaseNotesPath))
        {
            var normalized = NormalizeEntryPath(manifest.ReleaseNotesPath);
            if (normalized is null || !entries.ContainsKey(normalized)) errors.Add("Manifest wskazuje nieistniejące release notes.");
        }
    }

    /// <summary>
    /// Expects lines of 64 hex digits, one space, an optional * marker and a path: "&lt;64 hex&gt;
    /// *payload/app.dll" yields the key payload/app.dll. Hashes are lowercased so they compare
    /// equal to the computed hex.
    /// </summary>
    private static Dictionary<string, string>? ParseChecksums(byte[] checksumsBytes, List<string> errors)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var rawLine in Encoding.UTF8.GetString(checksumsBytes).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var line = rawLine.Trim();
            var separator = line.IndexOf(' ');
            // The first space must sit at index 64, so a short hash or a tab separator fails here.
            if (separator != 64) { errors.Add($"Nieprawidłowy wpis checksums.sha256: {line}"); continue; }
            var hash = line[..64].ToLowerInvariant();
            var path = NormalizeEntryPath(line[(separator + 1)..].TrimStart('*', ' '));
            // A repeated path fails TryAdd and is reported as an invalid line.
            if (!IsSha256(hash) || path is null || !result.TryAdd(path, hash)) errors.Add($"Nieprawidłowy wpis checksums.sha256: {line}");
        }

        // errors is the list shared with InspectAsync, so any error recorded earlier, not only
        // here, makes this return null.
        return errors.Count == 0 ? result : null;
    }

    private static async Task ValidateChecksumsAsync(Dictionary<string, ZipArchiveEntry> entries, Dictionary<string, string> checksums, List<string> errors, CancellationToken cancellationToken)
    {
        foreach (var (path, expected) in checksums)
        {
            if (!entries.TryGetValue(path, out var entry)) { errors.Add($"Plik z checksums.sha256 nie istnieje: {path}"); continue; }
            await using var stream = entry.Open();
            var actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken));
            // Both sides are 64-character lowercase hex, and FixedTimeEquals compares them without
            // exiting early on the first difference.
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(actual)))
                errors.Add($"Suma SHA-256 nie zgadza się dla pliku: {path}");
        }
    }

    /// <summary>
    /// With RequireSignature off, only a warning is added, and any signature present is ignored.
    /// </summary>
    private void ValidateSignature(byte[] manifestBytes, byte[] checksumsBytes, byte[]? signatureFile, List<string> errors, List<string> warnings)
    {
        if (!options.Value.RequireSignature)
        {
            warnings.Add("Weryfikacja podpisu paczki jest wyłączona.");
            return;
        }
        // Null means manifest.sig was missing or too large, which ReadMetadataAsync already
        // reported.
        if (signatureFile is null) return;
        byte[] publicKey;
        byte[] signature;
        try
        {
            publicKey = Convert.FromBase64String(options.Value.Ed25519PublicKey);
            signature = Convert.FromBase64String(Encoding.UTF8.GetString(signatureFile).Trim());
        }
        catch (FormatException) { errors.Add("Klucz publiczny lub podpis Ed25519 ma nieprawidłowy format."); return; }

        // The signed data is the manifest bytes, one newline, then the checksum bytes. A 300-byte
        // manifest and 700 bytes of checksums give 1001 bytes, with the newline at index 300.
        var payload = new byte[manifestBytes.Length + 1 + checksumsBytes.Length];
        manifestBytes.CopyTo(payload, 0);
        payload[manifestBytes.Length] = (byte)'\n';
        checksumsBytes.CopyTo(payload, manifestBytes.Length + 1);
        // The length checks run first, so VerifyEd25519 only receives a key of the library's key
        // size and a 64-byte signature.
        if (publicKey.Length != Ed25519PublicKeyParameters.KeySize || signature.Length != 64 || !VerifyEd25519(payload, publicKey, signature))
            errors.Add("Podpis Ed25519 paczki jest nieprawidłowy.");
    }

    private static void ValidateAllContentIsChecksummed(Dictionary<string, ZipArchiveEntry> entries, Dictionary<string, string>? checksums, List<string> errors)
    {
        if (checksums is null) return;
        // The three metadata files are exempt; every other file, inside payload/ or not, must be
        // listed in the checksums.
        var missing = entries.Keys.Where(path => path is not ("manifest.json" or "manifest.sig" or "checksums.sha256") && !checksums.ContainsKey(path)).ToArray();
        if (missing.Length > 0) errors.Add($"Paczka zawiera pliki nieuwzględnione w checksumach: {string.Join(", ", missing)}");
    }

    private static bool IsSha256(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);

    private static bool VerifyEd25519(byte[] payload, byte[] publicKey, byte[] signature)
    {
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey));
        verifier.BlockUpdate(payload, 0, payload.Length);
        return verifier.VerifySignature(signature);
    }

    /// <summary>
    /// Used before hashing, so the hash is empty and the size is reported as 0.
    /// </summary>
    private static UpdatePackageInspection Invalid(string packagePath, string error) => new(false, packagePath, string.Empty, 0, null, [error], []);
}
