/*
 * Encrypts secrets with Windows DPAPI under the current user's profile and stores them as the
 * prefix plus Base64, so only that Windows user can decrypt them; values without the prefix pass
 * through Unprotect unchanged.
 */
using System.Security.Cryptography;
using System.Text;
using NorlaVia.Application.Abstractions;
using Microsoft.Extensions.Logging;

namespace NorlaVia.Infrastructure.Security;

/// <summary>
/// Szyfrowanie sekretów (Windows DPAPI / ProtectedData).
/// Przechowywane wartości mają prefiks <see cref="Prefix"/>.
/// </summary>
internal static class SecretProtector
{
    public const string Prefix = "dpapi:v1:";

    public static string Protect(string plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        var bytes = System.Text.Encoding.UTF8.GetBytes(plaintext);
        var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        return Prefix + Convert.ToBase64String(encrypted);
    }

    public static string Unprotect(string stored)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stored);
        if (!stored.StartsWith(Prefix, StringComparison.Ordinal))
            return stored; // stara (jawna) wartość

        // Bad Base64 after the prefix throws FormatException, and data protected under another
        // user throws CryptographicException; neither is caught here.
        var encrypted = Convert.FromBase64String(stored[Prefix.Length..]);
        var bytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    public static bool IsProtected(string? stored) =>
        !string.IsNullOrEmpty(stored) && stored.StartsWith(Prefix, StringComparison.Ordinal);
}
