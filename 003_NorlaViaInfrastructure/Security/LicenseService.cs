using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorlaVia.Application.Abstractions;
using NorlaVia.Application.Configuration;
using NorlaVia.Application.Security;
using Microsoft.Extensions.Options;

namespace NorlaVia.Infrastructure.Security;

/// <summary>
/// Validates the local license file (offline HMAC-SHA256 signing).
/// Secret resolution: <c>BRANOTO_LICENSE_SECRET</c> env var → <c>.env</c> under <see cref="IAppPaths.DataDirectory"/>.
/// </summary>
internal sealed class LicenseService : ILicenseService
{
    /// <summary>
    /// Relaxed escaping keeps non-ASCII text, such as Polish letters in an email, readable in the
    /// file. File formatting does not affect the signature, because verification rebuilds a
    /// canonical form.
    /// </summary>
    private static readonly JsonSerializerOptions LicenseWriteOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = true,
    };

    /// <summary>
    /// Used when max_users is missing, not an Int32, or not positive.
    /// </summary>
    internal const int DefaultMaxUsers = 5;

    private const int DefaultMaxOrgs = 1;

    /// <summary>Zarejestruj bez licencji — limit kont lokalnych w wystawianym pliku licencyjnym.</summary>
    private const int RegistrationMaxUsers = 2;

    private const int RegistrationMaxOrgs = 1;

    /// <summary>
    /// The expiry is the issue time plus this many years.
    /// </summary>
    private const int RegistrationValidityYears = 1;

    private readonly IAppPaths _appPaths;
    private readonly IOptions<BranotoOptions> _options;
    private readonly IInstallationInstanceService _installationInstanceService;
    private readonly TimeProvider _clock;

    public LicenseService(
        IAppPaths appPaths,
        IOptions<BranotoOptions> options,
        IInstallationInstanceService installationInstanceService,
        TimeProvider timeProvider)
    {
        _appPaths = appPaths;
        _options = options;
        _installationInstanceService = installationInstanceService;
        _clock = timeProvider;
    }

    public Task<LicenseStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        return EvaluateAsync(_appPaths.LicensePath, forActivation: false, cancellationToken);
    }

    public async Task<LicenseActivationResult> ActivateFromFileAsync(string sourcePath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            var missing = await GetStatusAsync(cancellationToken);
            return new LicenseActivationResult(false, "Wybierz istniejący plik licencji (.json).", missing);
        }

        // Evaluating with forActivation applies the signature check even when enforcement is off.
        // Without any secret and without enforcement, an unsigned file is accepted.
        var incoming = await EvaluateAsync(sourcePath, forActivation: true, cancellationToken);
        if (!incoming.IsValid)
        {
            return new LicenseActivationResult(false, FormatActivationFailure(incoming.Reason), incoming);
        }

        var directory = Path.GetDirectoryName(_appPaths.LicensePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var temporaryPath = _appPaths.LicensePath + ".tmp";
        try
        {
            // Copying to a temp file first means a failed copy never truncates the installed
            // license.
            File.Copy(sourcePath, temporaryPath, overwrite: true);
            File.Move(temporaryPath, _appPaths.LicensePath, overwrite: true);
        }
        catch (IOException exception)
        {
            TryDelete(temporaryPath);
            var failed = await GetStatusAsync(cancellationToken);
            return new LicenseActivationResult(false, $"Nie udało się zapisać licencji: {exception.Message}", failed);
        }

        // The installed file is re-evaluated under normal rules. With enforcement off, an invalid
        // status still reports success.
        var status = await GetStatusAsync(cancellationToken);
        if (status.IsEnforced && !status.IsValid)
        {
            return new LicenseActivationResult(false, FormatActivationFailure(status.Reason), status);
        }

        var until = status.ExpiresAt?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "bez daty";
        return new LicenseActivationResult(true, $"Licencja aktywowana (SKU: {status.Sku}, ważna do {until}).", status);
    }

    /// <summary>
    /// Zarejestruj bez licencji: plik licencyjny PREMIUM na 2 konta lokalne / 1 organizację, powiązany z tą instalacją.
    /// Gdy <c>BRANOTO_LICENSE_SECRET</c> jest skonfigurowany, plik ma podpis.
    /// </summary>
    public async Task<LicenseActivationResult> IssueRegistrationLicenseAsync(
        string customerEmail,
        string? preferredLicenseId = null,
        CancellationToken cancellationToken = default)
    {
        // An existing valid license with an id is kept, and nothing is issued or overwritten.
        var current = await GetStatusAsync(cancellationToken);
        if (current.IsValid && current.LicenseId is not null)
        {
            return new LicenseActivationResult(true, $"Plik licencyjny już istnieje ({current.LicenseId}).", current);
        }

        var secret = ReadLicenseSecret();
        // Without a secret, a license is issued only when enforcement is off, and the file is left
        // unsigned.
        if (secret.Length == 0 && _options.Value.EnforceLicense)
        {
            return new LicenseActivationResult(false, "Brak sekretu podpisu licencji w konfiguracji (.env).", current);
        }

        var now = _clock.GetUtcNow();
        var licenseId = string.IsNullOrWhiteSpace(preferredLicenseId) ? CreateLicenseId() : preferredLicenseId.Trim();
        var expiresAt = now.AddYears(RegistrationValidityYears);
        var normalizedEmail = customerEmail.Trim();

        var instanceId = _installationInstanceService.GetOrCreateInstanceId();
        // SignPayload and BuildCanonicalPayload must produce identical bytes for these values, so
        // keep them as strings and ints. Times use the offset form, so UTC is written as "+00:00".
        var payload = new Dictionary<string, object?>
        {
            ["customer_email"] = normalizedEmail,
            ["expires_at"] = expiresAt.ToString("yyyy-MM-dd'T'HH:mm:ssK", CultureInfo.InvariantCulture),
            ["instance_id"] = instanceId,
            ["issued_at"] = now.ToString("yyyy-MM-dd'T'HH:mm:ssK", CultureInfo.InvariantCulture),
            ["license_id"] = licenseId,
            ["max_orgs"] = RegistrationMaxOrgs,
            ["max_users"] = RegistrationMaxUsers,
            ["sku"] = "PREMIUM",
        };

        if (secret.Length > 0)
        {
            // The signature key is added after signing, and both signing and verification skip it.
            payload["signature"] = SignPayload(payload, secret);
        }

        var directory = Path.GetDirectoryName(_appPaths.LicensePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var temporaryPath = _appPaths.LicensePath + ".tmp";
        try
        {
            await using (var stream = File.Create(temporaryPath))
            {
                await JsonSerializer.SerializeAsync(stream, payload, LicenseWriteOptions, cancellationToken);
            }

            File.Move(temporaryPath, _appPaths.LicensePath, overwrite: true);
        }
        catch (IOException exception)
        {
            TryDelete(temporaryPath);
            var failed = await GetStatusAsync(cancellationToken);
            return new LicenseActivationResult(false, $"Nie udało się zapisać Pliku licencyjnego: {exception.Message}", failed);
        }

        var status = await GetStatusAsync(cancellationToken);
        // With enforcement off, a license that does not verify still reports success.
        if (!status.IsValid && _options.Value.EnforceLicense)
        {
            return new LicenseActivationResult(false, FormatActivationFailure(status.Reason), status);
        }

        return new LicenseActivationResult(
            true,
            $"Wystawiono Plik licencyjny PREMIUM ({licenseId}, max {RegistrationMaxUsers} kont lokalnych / {RegistrationMaxOrgs} org.).",
            status);
    }

    private async Task<LicenseStatus> EvaluateAsync(string licensePath, bool forActivation, CancellationToken cancellationToken)
    {
        var enforced = _options.Value.EnforceLicense;
        // When the license is neither enforced nor being activated, a missing or unparsable file
        // yields a valid default status: PREMIUM, 5 users and 1 org.
        var treatAsInvalid = enforced || forActivation;

        if (!File.Exists(licensePath))
        {
            return Invalid(enforced, treatAsInvalid, reason: "missing");
        }

        JsonDocument document;
        try
        {
            await using var stream = File.OpenRead(licensePath);
            // IOException and JsonException both map to invalid_json. Any other exception
            // propagates.
            document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            return Invalid(enforced, treatAsInvalid, reason: "invalid_json");
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return Invalid(enforced, treatAsInvalid, reason: "invalid_structure");
            }

            var licenseId = ReadString(root, "license_id");
            var sku = ReadString(root, "sku").ToUpperInvariant();
            var expiresAtRaw = ReadString(root, "expires_at");
            var instanceId = ReadString(root, "instance_id");
            var maxUsers = ReadPositiveInteger(root, "max_users", DefaultMaxUsers);
            var maxOrgs = ReadPositiveInteger(root, "max_orgs", DefaultMaxOrgs);
            var modules = ReadModules(root);

            // license_id, sku and expires_at are required. The other fields fall back to defaults.
            if (licenseId.Length == 0 || sku.Length == 0 || expiresAtRaw.Length == 0)
            {
                return Invalid(enforced, treatAsInvalid, "invalid_structure", licenseId, sku, maxUsers, maxOrgs, modules, instanceId.Length == 0 ? null : instanceId);
            }

            // AssumeUniversal reads a date with no offset as UTC, so "2030-01-01" means midnight
            // UTC.
            if (!DateTimeOffset.TryParse(expiresAtRaw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var expiresAt))
            {
                return Invalid(enforced, treatAsInvalid, "expires_at", licenseId, sku, maxUsers, maxOrgs, modules, instanceId.Length == 0 ? null : instanceId);
            }

            // The expiry and instance checks run even without enforcement. IsValid is then false,
            // while IsEnforced reflects the configuration.
            if (expiresAt < _clock.GetUtcNow())
            {
                return new LicenseStatus(
                    IsValid: false,
                    IsEnforced: enforced,
                    Reason: "expired",
                    LicenseId: licenseId,
                    Sku: sku,
                    MaxUsers: maxUsers,
                    MaxOrgs: maxOrgs,
                    ExpiresAt: expiresAt,
                    ExplicitModules: modules,
                    InstanceId: instanceId.Length == 0 ? null : instanceId);
            }

            // A license with no instance_id is not bound to an installation. The comparison
            // ignores case.
            if (instanceId.Length > 0)
            {
                var localInstanceId = _installationInstanceService.GetOrCreateInstanceId();
                if (!string.Equals(instanceId, localInstanceId, StringComparison.OrdinalIgnoreCase))
                {
                    return new LicenseStatus(
                        IsValid: false,
                        IsEnforced: enforced,
                        Reason: "instance_mismatch",
                        LicenseId: licenseId,
                        Sku: sku,
                        MaxUsers: maxUsers,
                        MaxOrgs: maxOrgs,
                        ExpiresAt: expiresAt,
                        ExplicitModules: modules,
                        InstanceId: instanceId);
                }
            }

            // The signature is checked only when the license is enforced or being activated.
            if (enforced || forActivation)
            {
                var secret = ReadLicenseSecret();
                if (secret.Length == 0)
                {
                    if (forActivation && !enforced)
                    {
                        return new LicenseStatus(
                            IsValid: true,
                            IsEnforced: enforced,
                            Reason: null,
                            LicenseId: licenseId,
                            Sku: sku,
                            MaxUsers: maxUsers,
                            MaxOrgs: maxOrgs,
                            ExpiresAt: expiresAt,
                            ExplicitModules: modules,
                            InstanceId: instanceId.Length == 0 ? null : instanceId);
                    }

                    // IsEnforced is reported as true here even when only activating.
                    return new LicenseStatus(
                        IsValid: false,
                        IsEnforced: true,
                        Reason: "missing_secret",
                        LicenseId: licenseId,
                        Sku: sku,
                        MaxUsers: maxUsers,
                        MaxOrgs: maxOrgs,
                        ExpiresAt: expiresAt,
                        ExplicitModules: modules,
                        InstanceId: instanceId.Length == 0 ? null : instanceId);
                }

                var signature = ReadString(root, "signature");
                if (!SignatureMatches(root, signature, secret))
                {
                    return new LicenseStatus(
                        IsValid: false,
                        IsEnforced: enforced,
                        Reason: "signature",
                        LicenseId: licenseId,
                        Sku: sku,
                        MaxUsers: maxUsers,
                        MaxOrgs: maxOrgs,
                        ExpiresAt: expiresAt,
                        ExplicitModules: modules,
                        InstanceId: instanceId.Length == 0 ? null : instanceId);
                }
            }

            return new LicenseStatus(
                IsValid: true,
                IsEnforced: enforced,
                Reason: null,
                LicenseId: licenseId,
                Sku: sku,
                MaxUsers: maxUsers,
                MaxOrgs: maxOrgs,
                ExpiresAt: expiresAt,
                ExplicitModules: modules,
                InstanceId: instanceId.Length == 0 ? null : instanceId);
        }
    }

    /// <summary>
    /// The environment variable takes precedence over .env. An empty result means there is no
    /// secret, and callers test for that.
    /// </summary>
    private string ReadLicenseSecret()
    {
        var environment = Environment.GetEnvironmentVariable("BRANOTO_LICENSE_SECRET");
        if (!string.IsNullOrWhiteSpace(environment))
        {
            return environment.Trim();
        }

        var envPath = Path.Combine(_appPaths.DataDirectory, ".env");
        if (!File.Exists(envPath))
        {
            return string.Empty;
        }

        try
        {
            foreach (var line in File.ReadLines(envPath))
            {
                var trimmed = line.Trim();
                // Blank lines and '#' lines are skipped. The key must start the line, match case
                // exactly and be followed directly by '=', so "BRANOTO_LICENSE_SECRET = x" is not
                // matched. The first match wins.
                if (trimmed.StartsWith('#') || trimmed.Length == 0)
                {
                    continue;
                }

                const string prefix = "BRANOTO_LICENSE_SECRET=";
                if (!trimmed.StartsWith(prefix, StringComparison.Ordinal))
                {
                    continue;
                }

                var value = trimmed[prefix.Length..].Trim();
                return Unquote(value);
            }
        }
        catch (IOException)
        {
            return string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// The canonical form is compact JSON with keys in ordinal order, the signature excluded and
    /// relaxed escaping. It must match BuildCanonicalPayload byte for byte, or freshly issued
    /// licenses will fail verification.
    /// </summary>
    private static string SignPayload(IReadOnlyDictionary<string, object?> payload, string secret)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Indented = false,
        }))
        {
            writer.WriteStartObject();
            foreach (var pair in payload.Where(pair => pair.Key != "signature").OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                writer.WritePropertyName(pair.Key);
                switch (pair.Value)
                {
                    case null:
                        writer.WriteNullValue();
                        break;
                    case string text:
                        writer.WriteStringValue(text);
                        break;
                    case int integer:
                        writer.WriteNumberValue(integer);
                        break;
                    case long large:
                        writer.WriteNumberValue(large);
                        break;
                    default:
                        // Any other type is signed as its invariant-culture string.
                        writer.WriteStringValue(Convert.ToString(pair.Value, CultureInfo.InvariantCulture));
                        break;
                }
            }

            writer.WriteEndObject();
        }

        var canonical = Encoding.UTF8.GetString(stream.ToArray());
        var hash = System.Security.Cryptography.HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(canonical));
        return Convert.ToHexStringLower(hash);
    }

    private static bool SignatureMatches(JsonElement license, string providedSignature, string secret)
    {
        // HMAC-SHA256 in hex is 64 characters. Rejecting other lengths up front also gives
        // FixedTimeEquals inputs of equal length.
        if (providedSignature.Length != 64)
        {
            return false;
        }

        var canonical = BuildCanonicalPayload(license);
        var expected = Convert.ToHexStringLower(
            System.Security.Cryptography.HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(canonical)));

        // The provided signature is lower-cased, so uppercase hex matches too. The comparison
        // takes the same time wherever the first difference is.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(expected),
            Encoding.ASCII.GetBytes(providedSignature.ToLowerInvariant()));
    }

    private static string BuildCanonicalPayload(JsonElement license)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Indented = false,
        }))
        {
            writer.WriteStartObject();
            // Only top-level keys are sorted. Nested arrays and objects are written in file order.
            foreach (var property in license.EnumerateObject().Where(property => property.Name != "signature").OrderBy(property => property.Name, StringComparer.Ordinal))
            {
                writer.WritePropertyName(property.Name);
                property.Value.WriteTo(writer);
            }

            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static string CreateLicenseId()
    {
        // The id is "lic_", then the Unix milliseconds in hex, a dot, and 8 random hex characters.
        var time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString("x", CultureInfo.InvariantCulture);
        var random = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4));
        return $"lic_{time}.{random}";
    }

    private static string ReadString(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var element) || element.ValueKind != JsonValueKind.String)
        {
            return string.Empty;
        }

        return element.GetString()?.Trim() ?? string.Empty;
    }

    private static int ReadPositiveInteger(JsonElement root, string propertyName, int fallback)
    {
        // TryGetInt32 fails for non-numbers, fractions and values out of range. Zero and negative
        // values also use the fallback.
        if (!root.TryGetProperty(propertyName, out var element) || !element.TryGetInt32(out var parsed) || parsed <= 0)
        {
            return fallback;
        }

        return parsed;
    }

    private static string[]? ReadModules(JsonElement root)
    {
        if (!root.TryGetProperty("modules", out var element) || element.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // Non-string and blank entries are dropped, and duplicates are removed case-sensitively.
        // An empty result becomes null.
        var modules = element
            .EnumerateArray()
            .Where(module => module.ValueKind == JsonValueKind.String)
            .Select(module => module.GetString()?.Trim())
            .Where(module => !string.IsNullOrWhiteSpace(module))
            .Select(module => module!)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        return modules.Length == 0 ? null : modules;
    }

    private static string Unquote(string value)
    {
        // One pair of matching quotes is removed, so "'abc'" becomes abc. Mismatched quotes are
        // kept.
        if (value.Length >= 2 && ((value[0] == '"' && value[^1] == '"') || (value[0] == '\'' && value[^1] == '\'')))
        {
            return value[1..^1];
        }

        return value;
    }

    /// <summary>
    /// When treatAsInvalid is false, the status is valid and Reason is null. Sku defaults to
    /// PREMIUM and ExpiresAt is always null.
    /// </summary>
    private static LicenseStatus Invalid(
        bool enforced,
        bool treatAsInvalid,
        string? reason,
        string? licenseId = null,
        string? sku = null,
        int maxUsers = DefaultMaxUsers,
        int maxOrgs = DefaultMaxOrgs,
        IReadOnlyCollection<string>? modules = null,
        string? instanceId = null)
        => new(
            IsValid: !treatAsInvalid,
            IsEnforced: enforced,
            Reason: treatAsInvalid ? reason : null,
            LicenseId: licenseId,
            Sku: string.IsNullOrWhiteSpace(sku) ? "PREMIUM" : sku,
            MaxUsers: maxUsers,
            MaxOrgs: maxOrgs,
            ExpiresAt: null,
            ExplicitModules: modules,
            InstanceId: instanceId);

    /// <summary>
    /// "expires_at" means the date could not be parsed, while "expired" means it is in the past.
    /// </summary>
    private static string FormatActivationFailure(string? reason)
    {
        return reason switch
        {
            "missing" => "Brak wgranego pliku licencji.",
            "invalid_json" => "Plik licencji musi być poprawnym JSON.",
            "invalid_structure" => "Licencja ma nieprawidłową strukturę.",
            "expires_at" => "Licencja wygasła lub ma niepoprawną datę.",
            "expired" => "Licencja wygasła.",
            "signature" => "Nieprawidłowy podpis licencji.",
            "missing_secret" => "Brak sekretu podpisu licencji w konfiguracji.",
            "instance_mismatch" => "Ta licencja jest powiązana z inną instalacją i nie może być użyta na tym komputerze.",
            _ => string.IsNullOrEmpty(reason) ? "Nie udało się aktywować licencji." : $"Nie udało się aktywować licencji: {reason}.",
        };
    }

    /// <summary>
    /// Only IOException is swallowed. Other exceptions, such as UnauthorizedAccessException,
    /// propagate.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
    }
}
