/*
 * Stores one username and password pair in the file named by IAppPaths.SavedLoginCredentialsPath,
 * encrypted with Windows DPAPI for the current user and written as Base64 text. Save builds a
 * camel-cased JSON record, protects it and writes it. Load reverses those steps and returns null
 * for a missing, unreadable or incomplete file. Clear deletes the file. Save's argument checks
 * throw to the caller, but every failure inside the file and crypto steps is swallowed.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using NorlaVia.Application.Abstractions;
using NorlaVia.Application.Security;

namespace NorlaVia.Desktop.Security;

public sealed class SavedLoginCredentialsStore : ISavedLoginCredentialsStore
{
    /// <summary>
    /// Load can read only what Save wrote through these same options, so the naming policy must
    /// stay identical on both sides.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly IAppPaths appPaths;

    public SavedLoginCredentialsStore(IAppPaths appPaths)
    {
        this.appPaths = appPaths;
    }

    public SavedLoginCredentials? Load()
    {
        try
        {
            var credentialsPath = appPaths.SavedLoginCredentialsPath;
            if (!File.Exists(credentialsPath))
            {
                return null;
            }

            var base64 = File.ReadAllText(credentialsPath).Trim();
            // With CurrentUser scope, only the same Windows account can unprotect the bytes. A
            // file from another account, or bad Base64, throws here and ends in the catch as null.
            var raw = ProtectedData.Unprotect(Convert.FromBase64String(base64), optionalEntropy: null, DataProtectionScope.CurrentUser);
            var payload = JsonSerializer.Deserialize<CredentialPayload>(raw, SerializerOptions);

            // A username that is blank or only whitespace, or a missing password property, gives
            // no credentials at all rather than a partial pair. An empty password string is still
            // accepted.
            if (payload is null || string.IsNullOrWhiteSpace(payload.Username) || payload.Password is null)
            {
                return null;
            }

            return new SavedLoginCredentials(payload.Username.Trim(), payload.Password);
        }
        catch
        {
            // Zapisane dane są tylko wygodą; uszkodzony plik nie może przerwać logowania.
            return null;
        }
    }

    public void Save(string username, string password)
    {
        // These checks sit outside the try, so invalid arguments reach the caller while I/O and
        // encryption errors do not.
        ArgumentException.ThrowIfNullOrWhiteSpace(username);
        ArgumentNullException.ThrowIfNull(password);

        try
        {
            var payload = new CredentialPayload(username.Trim(), password);
            var plaintextUtf8 = JsonSerializer.SerializeToUtf8Bytes(payload, SerializerOptions);

            // Encryption runs before the directory is created or the file is touched, so a failed
            // Protect leaves any earlier saved file unchanged.
            var wrappedBytes = ProtectedData.Protect(plaintextUtf8, optionalEntropy: null, DataProtectionScope.CurrentUser);
            var credentialsPath = appPaths.SavedLoginCredentialsPath;
            Directory.CreateDirectory(Path.GetDirectoryName(credentialsPath)!);

            // WriteAllText replaces the whole file, so only the latest pair is ever kept.
            File.WriteAllText(credentialsPath, Convert.ToBase64String(wrappedBytes));
        }
        catch
        {
            // Brak sekretu w pliku po nieudanym szyfrowaniu jest bezpieczniejszy niż wypisanie lub logowanie hasła.
        }
    }

    public void Clear()
    {
        try
        {
            var credentialsPath = appPaths.SavedLoginCredentialsPath;
            if (File.Exists(credentialsPath))
            {
                File.Delete(credentialsPath);
            }
        }
        catch
        {
            // Czyszczenie cache ma wartość UX; ręczne logowanie pozostaje możliwe nawet, gdy plik jest zablokowany.
        }
    }

    /// <summary>
    /// This is the serialized shape. With the camel-case policy it is written as "username" and
    /// "password" properties.
    /// </summary>
    private sealed record CredentialPayload(string Username, string Password);
}
