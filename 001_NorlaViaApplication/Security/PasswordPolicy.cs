/*
 * Enforces a minimum password length, either by throwing or by returning a bool.
 */
using System.Text.Json;

namespace NorlaVia.Application.Security;

public static class PasswordPolicy
{
    public const int MinimumLength = 8;

    public static void Validate(string? password, string paramName = "password")
    {
        // Null, empty and seven-character passwords fail; eight characters pass.
        if (string.IsNullOrEmpty(password) || password.Length < MinimumLength)
        {
            throw new ArgumentException($"Hasło musi mieć co najmniej {MinimumLength} znaków.", paramName);
        }
    }

    /// <summary>
    /// Same rule as Validate, without throwing.
    /// </summary>
    public static bool IsValid(string? password)
        => !string.IsNullOrEmpty(password) && password.Length >= MinimumLength;
}
