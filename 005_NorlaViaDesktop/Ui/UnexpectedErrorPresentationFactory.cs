/*
 * Turns an exception into text that is fit to show the user: a sanitized message, a rough hint at
 * the cause, the exception type and an error identifier. SanitizeMessage masks key/value secrets
 * and bearer tokens, hides user-profile folders, flattens newlines and truncates. Both Create and
 * BuildEmergencyFallbackMessage pass the message through it and take a hint from ResolveUserHint,
 * which walks the inner-exception chain. Both compare SanitizeMessage's blank-message placeholder
 * by exact text, so the three copies of that string must stay identical. ContainsUnsafeUiContent
 * checks finished text for stack-trace markers or unmasked secrets.
 */
using System.Text.RegularExpressions;
using System.IO;

namespace NorlaVia.Desktop.Ui;

public static class UnexpectedErrorPresentationFactory
{
    /// <summary>
    /// This matches a keyword, then "=" or ":", then a value running to the next semicolon. Because
    /// that value class also matches newlines, a value with no semicolon runs to the end of the
    /// message. For example, "Password=abc;Server=x" masks only "abc". The second branch matches
    /// "bearer" followed by token characters.
    /// </summary>
    private static readonly Regex SensitivePattern = new(
        @"(?i)((?:password|passwd|pwd|secret|token|api[_-]?key|authorization|connection\s*string|data\s*source|initial\s*catalog)\s*[=:]\s*[^;]+|bearer\s+[A-Za-z0-9\-._~+/]+=*)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Only the profile folder segment is replaced. For example, "C:\Users\name\Docs\a.db" becomes
    /// the placeholder followed by "\Docs\a.db".
    /// </summary>
    private static readonly Regex UserPathPattern = new(
        @"(?i)([A-Z]:\\Users\\[^\\\s]+|/Users/[^/\s]+|/home/[^/\s]+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private const int MaxDevMessageLength = 220;

    public static UnexpectedErrorPresentation Create(
        Exception exception,
        string errorId,
        bool includeDevelopmentMessage = false)
    {
        ArgumentNullException.ThrowIfNull(exception);

        if (string.IsNullOrWhiteSpace(errorId))
        {
            throw new ArgumentException("ErrorId is required.", nameof(errorId));
        }

        // FullName can be null for some types, such as open generic parameters, so the short name
        // is the fallback.
        var exceptionTypeName = exception.GetType().FullName ?? exception.GetType().Name;
        var safeSummary = SanitizeMessage(exception.Message);
        // A blank message becomes a null summary rather than the placeholder, so the technical
        // details omit the message line.
        if (string.Equals(safeSummary, "Brak bezpiecznego komunikatu do wyświetlenia.", StringComparison.Ordinal))
        {
            safeSummary = null;
        }

        string? developmentMessage = null;
        if (includeDevelopmentMessage)
        {
            // The development message is the same sanitized text, never the raw exception message.
            developmentMessage = safeSummary;
        }

        var userHint = ResolveUserHint(exception);
        var technicalDetailsText = BuildTechnicalDetails(exceptionTypeName, errorId, safeSummary, userHint);

        return new UnexpectedErrorPresentation
        {
            ErrorId = errorId.Trim(),
            ExceptionTypeName = exceptionTypeName,
            UserHint = userHint,
            SafeSummaryMessage = safeSummary,
            DevelopmentMessage = developmentMessage,
            TechnicalDetailsText = technicalDetailsText
        };
    }

    public static string BuildEmergencyFallbackMessage(
        string? errorId = null,
        Exception? exception = null)
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("Wystąpił nieoczekiwany błąd.");

        if (!string.IsNullOrWhiteSpace(errorId))
        {
            builder.AppendLine();
            builder.Append("Identyfikator: ").AppendLine(errorId.Trim());
        }

        if (exception is not null)
        {
            var hint = ResolveUserHint(exception);
            if (!string.IsNullOrWhiteSpace(hint))
            {
                builder.AppendLine(hint);
            }

            var exceptionType = exception.GetType().FullName ?? exception.GetType().Name;
            builder.Append("Typ: ").AppendLine(exceptionType);

            var safeSummary = SanitizeMessage(exception.Message);
            if (!string.Equals(safeSummary, "Brak bezpiecznego komunikatu do wyświetlenia.", StringComparison.Ordinal))
            {
                builder.Append("Komunikat: ").AppendLine(safeSummary);
            }
        }

        builder.AppendLine();
        builder.Append("Szczegóły zapisano w logu aplikacji.");
        return builder.ToString().TrimEnd();
    }

    public static string? ResolveUserHint(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // Each exception is tested against every category before moving inward, so the outermost
        // match decides. For example, an InvalidOperationException wrapping a SqliteException gets
        // the database hint.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            var typeName = current.GetType().FullName ?? current.GetType().Name;

            // Type names are matched as case-insensitive substrings, so any type whose full name
            // contains these fragments counts.
            if (ContainsAny(typeName, "SqliteException", "DbUpdateException", "DbException") ||
                typeName.Contains("SQLite", StringComparison.OrdinalIgnoreCase))
            {
                return "Prawdopodobna przyczyna: problem z bazą danych.";
            }

            // The "is" test also covers subclasses such as FileNotFoundException.
            if (current is IOException or UnauthorizedAccessException)
            {
                return "Prawdopodobna przyczyna: problem z odczytem lub zapisem pliku.";
            }

            if (ContainsAny(typeName, "HttpRequestException", "SocketException", "WebException") ||
                current is TimeoutException or TaskCanceledException)
            {
                return "Prawdopodobna przyczyna: problem z połączeniem sieciowym.";
            }

            if (current is OutOfMemoryException)
            {
                return "Prawdopodobna przyczyna: brak wolnej pamięci.";
            }

            // ArgumentNullException is listed, but a plain ArgumentException gives no hint.
            if (current is InvalidCastException or NullReferenceException or IndexOutOfRangeException or ArgumentNullException)
            {
                return "Prawdopodobna przyczyna: błąd wewnętrzny aplikacji.";
            }
        }

        return null;
    }

    public static string SanitizeMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return "Brak bezpiecznego komunikatu do wyświetlenia.";
        }

        var sanitized = SensitivePattern.Replace(message, match =>
        {
            var value = match.Value;
            var separatorIndex = value.IndexOfAny(['=', ':']);
            // A keyword match keeps everything up to and including the first separator. For
            // example, "token: abc" becomes "token:***": spaces before the separator survive and
            // the space after it is dropped.
            if (separatorIndex >= 0 && !value.StartsWith("bearer", StringComparison.OrdinalIgnoreCase))
            {
                return value[..(separatorIndex + 1)] + "***";
            }

            if (value.StartsWith("bearer", StringComparison.OrdinalIgnoreCase))
            {
                // Any casing of "bearer" comes out as "Bearer ***".
                return "Bearer ***";
            }

            return "***";
        });

        sanitized = UserPathPattern.Replace(sanitized, "[ścieżka użytkownika]");
        // Masking runs before newlines are flattened, so a multi-line value is already covered by
        // the earlier pattern.
        sanitized = sanitized.Replace('\r', ' ').Replace('\n', ' ').Trim();

        if (sanitized.Length > MaxDevMessageLength)
        {
            // For example, 250 characters are cut to 220, trailing spaces are trimmed and an
            // ellipsis is added, so the result is at most 221 characters.
            sanitized = sanitized[..MaxDevMessageLength].TrimEnd() + "…";
        }

        return sanitized;
    }

    public static bool ContainsUnsafeUiContent(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Any " at " between spaces counts as a stack-trace marker, so ordinary prose containing
        // that word is also reported as unsafe.
        if (text.Contains(" at ", StringComparison.Ordinal) ||
            text.Contains("   at ", StringComparison.Ordinal) ||
            text.Contains("\r\n   at ", StringComparison.Ordinal) ||
            text.Contains("StackTrace", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("--- End of stack", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var sensitiveMatches = SensitivePattern.Matches(text);
        foreach (Match sensitiveMatch in sensitiveMatches)
        {
            // A match that already contains "***" counts as masked. For example, "Password=***"
            // passes while "Password=abc" is reported.
            if (!sensitiveMatch.Value.Contains("***", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The lines appear in this order: type, optional hint, optional message, log note, then the
    /// identifier last with no trailing newline.
    /// </summary>
    private static string BuildTechnicalDetails(
        string typeName,
        string errorId,
        string? safeSummary,
        string? userHint)
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("Typ wyjątku: ").Append(typeName).AppendLine();

        if (!string.IsNullOrWhiteSpace(userHint))
        {
            builder.AppendLine(userHint);
        }

        if (!string.IsNullOrWhiteSpace(safeSummary))
        {
            builder.Append("Komunikat: ").Append(safeSummary).AppendLine();
        }

        builder.AppendLine("Pełne szczegóły zapisano w logu aplikacji.");
        builder.Append("Identyfikator błędu: ").Append(errorId);
        return builder.ToString();
    }

    /// <summary>
    /// The match ignores case and returns true as soon as one fragment is found.
    /// </summary>
    internal static bool ContainsAny(string typeName, params string[] needles) =>
        needles.Any(needle => typeName.Contains(needle, StringComparison.OrdinalIgnoreCase));
}
