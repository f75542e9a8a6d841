/*
 * Produces and checks error identifiers shaped as HF-yyyyMMdd-HHmmss-XXXX, built from the UTC time
 * and a four-character uppercase hexadecimal suffix. The suffix is random unless the caller
 * supplies one, in which case it is normalised first. IsValidFormat trims its input and accepts
 * the same shape Create produces.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace NorlaVia.Desktop.Ui;

public static partial class UnexpectedErrorId
{
    private static readonly char[] HexAlphabet = "0123456789ABCDEF".ToCharArray();

    public static string Create(DateTimeOffset? utcNow = null, string? randomSuffix = null)
    {
        var timestamp = (utcNow ?? DateTimeOffset.UtcNow).UtcDateTime;
        var datePart = timestamp.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var timePart = timestamp.ToString("HHmmss", CultureInfo.InvariantCulture);
        var suffix = string.IsNullOrWhiteSpace(randomSuffix)
            ? CreateRandomSuffix()
            : NormalizeSuffix(randomSuffix);

        return $"HF-{datePart}-{timePart}-{suffix}";
    }

    public static bool IsValidFormat(string errorId)
    {
        return !string.IsNullOrWhiteSpace(errorId) && ErrorIdRegex().IsMatch(errorId.Trim());
    }

    public static string CreateRandomSuffix()
    {
        Span<byte> randomBytes = stackalloc byte[2];
        RandomNumberGenerator.Fill(randomBytes);

        // Two random bytes form a number from 0 to 65535, written as four hex digits with the high
        // nibble first. For example, bytes 0x12 and 0x3F give 0x123F, which is written as "123F".
        var number = (randomBytes[0] << 8) | randomBytes[1];
        return string.Create(
            4,
            number,
            static (span, state) =>
            {
                span[0] = HexAlphabet[(state >> 12) & 0x0F];
                span[1] = HexAlphabet[(state >> 8) & 0x0F];
                span[2] = HexAlphabet[(state >> 4) & 0x0F];
                span[3] = HexAlphabet[state & 0x0F];
            });
    }

    /// <summary>
    /// Keeps only the first four hex digits, upper-cases them and pads with '0'. "a1-z" becomes
    /// "A100", and a suffix with no hex digits becomes "0000".
    /// </summary>
    private static string NormalizeSuffix(string suffix)
    {
        var builder = new StringBuilder(capacity: 4);

        foreach (var character in suffix.Trim().ToUpperInvariant())
        {
            if (!Uri.IsHexDigit(character))
            {
                continue;
            }

            builder.Append(character);
            if (builder.Length == 4)
            {
                break;
            }
        }

        while (builder.Length < 4)
        {
            builder.Append('0');
        }

        return builder.ToString();
    }

    [GeneratedRegex("^HF-\\d{8}-\\d{6}-[0-9A-F]{4}$", RegexOptions.CultureInvariant)]
    private static partial Regex ErrorIdRegex();
}
