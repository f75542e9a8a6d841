/*
 * Builds the SMTP settings for producer notifications from SMTP_* and BRANOTO_SMTP_* keys. It
 * gathers them from process environment variables and a fixed list of key=value files into one
 * case-insensitive dictionary, then FromValues turns that dictionary into an object with defaults.
 * The first source that supplies a key keeps it, so environment variables beat every file and
 * earlier files beat later ones. IsConfigured tells callers whether the result can be used for
 * sending.
 */
using NorlaVia.Application.Abstractions;

namespace NorlaVia.Infrastructure.Security;

/// <summary>
/// Ustawienia SMTP do powiadomień producenta.
/// Źródło (kolejność nadpisywania):
/// 1) zmienne środowiskowe SMTP_* (także BRANOTO_SMTP_*),
/// 2) <c>producer-mail.env</c> w folderze danych (<c>DataDirectory</c>),
/// 3) dotychczasowe lokalizacje: <c>LocalAppData\NorlaVia</c>, katalog aplikacji, <c>tools\</c>.
/// </summary>
internal sealed class ProducerMailSettings
{
    public const string DefaultHost = "smtp.mail.ovh.net";
    public const int DefaultPort = 465;
    public const string DefaultFromDisplayName = "NorlaVia";
    public string Host { get; init; } = DefaultHost;
    public int Port { get; init; } = DefaultPort;
    /// <summary>SSL od początku połączenia (SMTPS, np. port 465)?</summary>
    public bool UseSsl { get; init; } = true;
    public string Username { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;
    public string FromAddress { get; init; } = string.Empty;
    public string FromDisplayName { get; init; } = DefaultFromDisplayName;
    public string ToAddress { get; init; } = string.Empty;

    /// <summary>
    /// True only when host, user name, password, sender and recipient are all non-blank and none
    /// still holds an obvious placeholder: a host containing example.com, or a user name or
    /// password starting with CHANGE_ME.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Host)
        && !Host.Contains("example.com", StringComparison.OrdinalIgnoreCase)
        && !string.IsNullOrWhiteSpace(Username)
        && !Username.StartsWith("CHANGE_ME", StringComparison.Ordinal)
        && !string.IsNullOrWhiteSpace(Password)
        && !Password.StartsWith("CHANGE_ME", StringComparison.Ordinal)
        && !string.IsNullOrWhiteSpace(FromAddress)
        && !string.IsNullOrWhiteSpace(ToAddress);

    public static ProducerMailSettings Load(IAppPaths? appPaths = null)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Environment variables go in first: MergeEnvFile never replaces an existing key, so no
        // file can override them.
        MergeEnvironment(values);

        if (appPaths is not null)
        {
            MergeEnvFile(values, Path.Combine(appPaths.DataDirectory, "producer-mail.env"));
            MergeEnvFile(values, Path.Combine(appPaths.DataDirectory, ".env"));
        }

        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrWhiteSpace(appData))
        {
            MergeEnvFile(values, Path.Combine(appData, "NorlaVia", "producer-mail.env"));
            MergeEnvFile(values, Path.Combine(appData, "NorlaVia", ".env"));
        }

        var baseDir = AppContext.BaseDirectory;
        MergeEnvFile(values, Path.Combine(baseDir, "producer-mail.env"));
        MergeEnvFile(values, Path.Combine(baseDir, "..", "producer-mail.env"));
        MergeEnvFile(values, Path.Combine(baseDir, "..", "..", "..", "tools", "producer-mail.env"));

        return FromValues(values);
    }

    internal static ProducerMailSettings FromValues(IReadOnlyDictionary<string, string> values)
    {
        // Within each setting the SMTP_ key is tried before the BRANOTO_SMTP_ one whatever its
        // source, so SMTP_HOST from a file wins over BRANOTO_SMTP_HOST from the environment.
        var user = Get(values, "SMTP_USERNAME", "BRANOTO_SMTP_USERNAME");
        var from = Get(values, "SMTP_FROM", "BRANOTO_SMTP_FROM");
        // A missing sender falls back to the SMTP user name, so a config with only SMTP_USERNAME
        // still yields a FromAddress.
        if (string.IsNullOrWhiteSpace(from))
            from = user;

        // A blank host or display name takes the default, and SMTP_PORT of 0, -1 or abc gives 465.
        // SMTP_SSL stays true unless it parses as a boolean false, so false turns SSL off while no
        // or 0 leave it on.
        return new ProducerMailSettings
        {
            Host = Get(values, "SMTP_HOST", "BRANOTO_SMTP_HOST") is { Length: > 0 } h ? h : DefaultHost,
            Port = int.TryParse(Get(values, "SMTP_PORT", "BRANOTO_SMTP_PORT"), out var p) && p > 0 ? p : DefaultPort,
            UseSsl = !bool.TryParse(Get(values, "SMTP_SSL", "BRANOTO_SMTP_SSL"), out var ssl) || ssl,
            Username = user,
            Password = Get(values, "SMTP_PASSWORD", "BRANOTO_SMTP_PASSWORD"),
            FromAddress = from,
            FromDisplayName = Get(values, "SMTP_FROM_DISPLAY", "BRANOTO_SMTP_FROM_DISPLAY") is { Length: > 0 } fn ? fn : DefaultFromDisplayName,
            ToAddress = Get(values, "SMTP_TO", "BRANOTO_SMTP_TO"),
        };
    }

    private static void MergeEnvironment(Dictionary<string, string> values)
    {
        foreach (var key in new[]
        {
            "SMTP_HOST", "SMTP_PORT", "SMTP_SSL", "SMTP_USERNAME", "SMTP_PASSWORD", "SMTP_FROM", "SMTP_FROM_DISPLAY", "SMTP_TO",
            "BRANOTO_SMTP_HOST", "BRANOTO_SMTP_PORT", "BRANOTO_SMTP_SSL", "BRANOTO_SMTP_USERNAME", "BRANOTO_SMTP_PASSWORD", "BRANOTO_SMTP_FROM", "BRANOTO_SMTP_FROM_DISPLAY", "BRANOTO_SMTP_TO",
        })
        {
            var v = Environment.GetEnvironmentVariable(key);
            if (!string.IsNullOrWhiteSpace(v))
                values[key] = v.Trim();
        }
    }

    private static void MergeEnvFile(Dictionary<string, string> values, string path)
    {
        string full;
        try
        {
            full = Path.GetFullPath(path);
        }
        catch
        {
            return;
        }

        if (!File.Exists(full))
            return;

        // Only I/O errors while reading are swallowed, and keys already read from the file stay in
        // place; other exceptions propagate to Load's caller.
        try
        {
            foreach (var line in File.ReadLines(full))
            {
                var t = line.Trim();
                // Example: the line SMTP_PORT = "587" yields key SMTP_PORT and value 587, while
                // blank lines, # comments and lines with no key before = are skipped.
                if (t.Length == 0 || t.StartsWith('#'))
                    continue;
                var eq = t.IndexOf('=');
                if (eq <= 0)
                    continue;
                var key = t[..eq].Trim();
                var value = Unquote(t[(eq + 1)..].Trim());
                // The first writer wins even with an empty value: SMTP_TO= in an earlier file
                // stops a later file's SMTP_TO from being used, and Get then treats the key as
                // missing.
                if (key.Length > 0 && !values.ContainsKey(key))
                    values[key] = value;
            }
        }
        catch (IOException)
        {
        }
    }

    private static string Get(IReadOnlyDictionary<string, string> values, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return string.Empty;
    }

    private static string Unquote(string value)
    {
        // Strips one pair of matching outer quotes only, so "abc" and 'abc' become abc, while
        // "abc' stays as is; nothing inside is unescaped.
        if (value.Length >= 2
            && ((value[0] == '"' && value[^1] == '"') || (value[0] == '\'' && value[^1] == '\'')))
        {
            return value[1..^1];
        }

        return value;
    }
}
