/*
 * Implements RFC 6238 time-based one-time passwords: a Base32 secret is decoded to key bytes, Unix
 * time is cut into 30-second counters, and each counter becomes a 6-digit code via HMAC-SHA1 and
 * dynamic truncation. GenerateCode, VerifyCode and BuildOtpAuthUri all normalise the secret first,
 * so lowercase letters, spaces and = padding are accepted.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using NorlaVia.Application.Security;

namespace NorlaVia.Infrastructure.Security;

internal sealed class TotpService : ITotpService
{
    private const int TimeStepSeconds = 30;
    private const int Digits = 6;
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public string NormalizeSecret(string secret)
    {
        return secret.Trim()
            .ToUpperInvariant()
            .Replace("=", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("\t", string.Empty, StringComparison.Ordinal)
            .Replace("\r", string.Empty, StringComparison.Ordinal)
            .Replace("\n", string.Empty, StringComparison.Ordinal);
    }

    public string GenerateSecret(int byteLength = 20)
    {
        // Length is clamped to 10–64 bytes; the default 20 bytes (160 bits) encode to exactly 32
        // Base32 characters.
        Span<byte> bytes = stackalloc byte[Math.Clamp(byteLength, 10, 64)];
        RandomNumberGenerator.Fill(bytes);
        return Base32Encode(bytes);
    }

    public string GenerateCode(string secret, DateTimeOffset? utcNow = null)
    {
        var normalized = NormalizeSecret(secret);
        if (normalized.Length == 0 || !TryBase32Decode(normalized, out var key))
            return string.Empty;

        var now = utcNow ?? DateTimeOffset.UtcNow;
        return GenerateHotp(key, GetCounter(now));
    }

    public bool VerifyCode(string secret, string code, int timeWindow = 2, DateTimeOffset? utcNow = null)
    {
        var normalized = NormalizeSecret(secret);
        // Non-digits are stripped, so 123 456 or 123-456 are checked as 123456.
        var normalizedCode = new string(code.Where(char.IsDigit).ToArray());
        if (normalized.Length == 0 || normalizedCode.Length != Digits)
            return false;

        if (!TryBase32Decode(normalized, out var key))
            return false;

        var now = utcNow ?? DateTimeOffset.UtcNow;
        var baseCounter = GetCounter(now);
        // With timeWindow 2, counters base-2 through base+2 are tried, five steps covering about
        // ±60 s of clock skew; a negative window tries none and returns false.
        for (var drift = -timeWindow; drift <= timeWindow; drift++)
        {
            var candidate = GenerateHotp(key, baseCounter + drift);
            if (CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(candidate), Encoding.ASCII.GetBytes(normalizedCode)))
                return true;
        }

        return false;
    }

    public string BuildOtpAuthUri(string secret, string accountName, string issuer = "NorlaVia")
    {
        var normalized = NormalizeSecret(secret);
        var label = Uri.EscapeDataString($"{issuer}:{accountName}");
        var issuerEscaped = Uri.EscapeDataString(issuer);
        return $"otpauth://totp/{label}?secret={normalized}&issuer={issuerEscaped}&digits={Digits}&period={TimeStepSeconds}";
    }

    /// <summary>
    /// Example: 59 s after the epoch gives counter 1, and 60 s gives 2.
    /// </summary>
    private static long GetCounter(DateTimeOffset time) => time.ToUnixTimeSeconds() / TimeStepSeconds;

    private static string GenerateHotp(byte[] key, long counter)
    {
        Span<byte> buffer = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(buffer, (ulong)counter);
        Span<byte> hash = stackalloc byte[HMACSHA1.HashSizeInBytes];
        HMACSHA1.HashData(key, buffer, hash);
        // The low 4 bits of the last hash byte pick an offset of 0–15, so the four bytes read
        // never pass index 18 of the 20-byte hash. Masking the top bit keeps the value positive
        // before it is reduced modulo 10^6.
        var offset = hash[^1] & 0x0F;
        var binary = ((hash[offset] & 0x7F) << 24)
                     | ((hash[offset + 1] & 0xFF) << 16)
                     | ((hash[offset + 2] & 0xFF) << 8)
                     | (hash[offset + 3] & 0xFF);
        var token = binary % (int)Math.Pow(10, Digits);
        // D6 pads with zeros, so a value of 42 becomes 000042.
        return token.ToString($"D{Digits}", CultureInfo.InvariantCulture);
    }

    private static string Base32Encode(ReadOnlySpan<byte> data)
    {
        var output = new StringBuilder((data.Length * 8 + 4) / 5);
        var buffer = 0;
        var bitsLeft = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bitsLeft += 8;
            while (bitsLeft >= 5)
            {
                output.Append(Base32Alphabet[(buffer >> (bitsLeft - 5)) & 31]);
                bitsLeft -= 5;
            }
        }

        // Leftover bits are zero-filled: 11 bytes (88 bits) give 17 full characters plus one from
        // the last 3 bits, with no = padding.
        if (bitsLeft > 0)
            output.Append(Base32Alphabet[(buffer << (5 - bitsLeft)) & 31]);

        return output.ToString();
    }

    private static bool TryBase32Decode(string data, out byte[] key)
    {
        key = [];
        var buffer = 0;
        var bitsLeft = 0;
        var output = new List<byte>(data.Length * 5 / 8);
        foreach (var ch in data)
        {
            var index = Base32Alphabet.IndexOf(ch);
            if (index < 0)
                return false;

            buffer = (buffer << 5) | index;
            bitsLeft += 5;
            if (bitsLeft < 8)
                continue;

            output.Add((byte)((buffer >> (bitsLeft - 8)) & 0xFF));
            bitsLeft -= 8;
        }

        key = output.ToArray();
        // Trailing bits short of a whole byte are dropped, so a single character yields no bytes
        // and counts as a failure.
        return key.Length > 0;
    }
}
