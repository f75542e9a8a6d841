/*
 * Reduces text to a comparable form for help search. Text is lower-cased invariantly and Polish
 * diacritics map to base letters. Letters and digits are kept, whitespace, hyphen, dot and
 * underscore become spaces, any other character is dropped, and whitespace runs collapse. Tokenize
 * splits this form into distinct words of at least two characters, so queries and topic fields are
 * matched on the same terms.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace NorlaVia.Desktop.Help;

internal static class HelpTextNormalizer
{
    private static readonly Dictionary<char, char> Diacritics = new()
    {
        ['ą'] = 'a',
        ['ć'] = 'c',
        ['ę'] = 'e',
        ['ł'] = 'l',
        ['ń'] = 'n',
        ['ó'] = 'o',
        ['ś'] = 's',
        ['ź'] = 'z',
        ['ż'] = 'z',
        ['Ą'] = 'a',
        ['Ć'] = 'c',
        ['Ę'] = 'e',
        ['Ł'] = 'l',
        ['Ń'] = 'n',
        ['Ó'] = 'o',
        ['Ś'] = 's',
        ['Ź'] = 'z',
        ['Ż'] = 'z'
    };

    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        StringBuilder builder = new(value.Length);
        string lower = value.ToLowerInvariant();

        foreach (char ch in lower)
        {
            if (Diacritics.TryGetValue(ch, out char replacement))
            {
                builder.Append(replacement);
                continue;
            }

            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(ch);
                continue;
            }

            // For example, "Konto-bankowe (PKO)" becomes "konto bankowe pko": the hyphen becomes a
            // space and the parentheses vanish.
            if (char.IsWhiteSpace(ch) || ch is '-' or '.' or '_')
            {
                builder.Append(' ');
            }
        }

        return Regex.Replace(builder.ToString(), @"\s+", " ").Trim();
    }

    public static IReadOnlyList<string> Tokenize(string? query) =>
        Normalize(query)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(token => token.Length >= 2)
            .Distinct(StringComparer.Ordinal)
            .ToList();
}
