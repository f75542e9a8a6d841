/*
 * Flattens a markdown help body into one line of plain text. Links keep only their label, bold,
 * italic and inline-code markers are dropped, and heading and list prefixes are removed. Table
 * pipes become spaces and every whitespace run collapses to a single space.
 */
using System.Text.RegularExpressions;

namespace NorlaVia.Desktop.Help;

internal static class HelpMarkdown
{
    private static readonly Regex MdLinkRegex = new(@"\[([^\]]+)\]\(([^)]+)\)", RegexOptions.Compiled);
    private static readonly Regex MdBoldRegex = new(@"\*\*([^*]+)\*\*", RegexOptions.Compiled);
    private static readonly Regex MdItalicRegex = new(@"(?<!\*)\*([^*]+)\*(?!\*)", RegexOptions.Compiled);
    private static readonly Regex MdCodeRegex = new(@"`([^`]+)`", RegexOptions.Compiled);
    private static readonly Regex MdHeadingRegex = new(@"^#{1,3}\s+", RegexOptions.Multiline | RegexOptions.Compiled);
    private static readonly Regex MdListRegex = new(@"^\s*([-*+]|\d+\.)\s+", RegexOptions.Multiline | RegexOptions.Compiled);

    public static string ToPlainText(string? markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return string.Empty;
        }

        string text = markdown;
        text = MdLinkRegex.Replace(text, "$1");
        // Bold has to be removed before italic. The italic pattern rejects an asterisk next to
        // another asterisk, so "**x**" would otherwise keep its markers.
        text = MdBoldRegex.Replace(text, "$1");
        text = MdItalicRegex.Replace(text, "$1");
        text = MdCodeRegex.Replace(text, "$1");
        text = MdHeadingRegex.Replace(text, string.Empty);
        text = MdListRegex.Replace(text, string.Empty);
        text = text.Replace('|', ' ');
        return Regex.Replace(text, @"\s+", " ").Trim();
    }
}
