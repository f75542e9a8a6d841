/*
 * Builds HelpTopic records from markdown files that begin with a front-matter block between "---"
 * lines. LoadAll reads every .md file under a directory in path order and skips files that throw
 * or lack required fields. It then keeps the first topic per id and sorts by order, then title.
 * Parse separates front matter from body and reads the metadata with a small line-based parser
 * that accepts "key: value" pairs and "- item" lists. It also derives the plain text and heading
 * list that search scores against.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using NorlaVia.Application.Help;

namespace NorlaVia.Desktop.Help;

internal static class HelpTopicLoader
{
    /// <summary>
    /// The front matter must start the text, and the lazy group ends at the first closing "---"
    /// line. That line must itself end with a newline, so a file ending exactly at the closing
    /// "---" does not match and is skipped.
    /// </summary>
    private static readonly Regex FrontMatterRegex = new(
        @"^---\r?\n(.*?)\r?\n---\r?\n(.*)$",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// Captures the text of level one to three headings only; deeper headings are not indexed.
    /// </summary>
    private static readonly Regex HeadingRegex = new(
        @"^#{1,3}\s+(.+)$",
        RegexOptions.Multiline | RegexOptions.Compiled);

    public static IReadOnlyList<HelpTopic> LoadAll(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return Array.Empty<HelpTopic>();
        }

        List<HelpTopic> topics = [];

        // Sorting by path fixes which file wins when two files declare the same id.
        foreach (string path in Directory.EnumerateFiles(directory, "*.md", SearchOption.AllDirectories)
                                         .OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                HelpTopic? topic = ParseFile(path);
                if (topic != null)
                {
                    topics.Add(topic);
                }
            }
            catch (Exception)
            {
                // Nie przerywamy ładowania całej pomocy, gdy jeden plik markdown
                // ma błędny front matter.
                continue;
            }
        }

        // Among topics sharing an id, ignoring case, the one from the earliest path is kept.
        return topics
            .GroupBy(topic => topic.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(topic => topic.Order)
            .ThenBy(topic => topic.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public static HelpTopic? ParseFile(string path)
    {
        // Drops a leading byte-order mark so the front-matter pattern anchored at "---" can match.
        string raw = File.ReadAllText(path, Encoding.UTF8).TrimStart('\uFEFF');
        return Parse(raw, path);
    }

    public static HelpTopic? Parse(string raw, string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        Match match = FrontMatterRegex.Match(raw.TrimStart());
        if (!match.Success)
        {
            return null;
        }

        Dictionary<string, string> metadata = ParseFrontMatter(match.Groups[1].Value);
        // A missing or blank id, title or category returns null, and LoadAll then skips the file
        // without reporting it.
        if (!metadata.TryGetValue("id", out string? id) || string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        if (!metadata.TryGetValue("title", out string? title) || string.IsNullOrWhiteSpace(title))
        {
            return null;
        }

        if (!metadata.TryGetValue("category", out string? category) || string.IsNullOrWhiteSpace(category))
        {
            return null;
        }

        string body = match.Groups[2].Value.Trim();
        // Topics without a valid integer order sort at 100, so "order: abc" behaves the same as no
        // order at all.
        int order = 100;
        if (metadata.TryGetValue("order", out string? orderValue) &&
            int.TryParse(orderValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedOrder))
        {
            order = parsedOrder;
        }

        // A list arrives either inline ("a, b; c") or as "- item" lines joined with '|' by
        // ParseFrontMatter. SplitList accepts all three separators, so both forms give the same
        // list.
        List<string> keywords = SplitList(metadata.GetValueOrDefault("keywords"));
        List<string> related = SplitList(metadata.GetValueOrDefault("relatedTopics"));
        List<string> contexts = SplitList(metadata.GetValueOrDefault("contextIds"));
        List<string> roles = SplitList(metadata.GetValueOrDefault("roles"));

        string plainText = HelpMarkdown.ToPlainText(body);
        List<string> headings = HeadingRegex.Matches(body)
            .Select(item => item.Groups[1].Value.Trim())
            .Where(item => item.Length > 0)
            .ToList();

        return new HelpTopic(
            id.Trim(),
            title.Trim(),
            category.Trim(),
            keywords,
            order,
            related,
            contexts,
            roles,
            body,
            plainText,
            headings,
            sourcePath);
    }

    /// <summary>
    /// A key with an empty value opens a list, and the "- " lines that follow fill it until the
    /// next key line flushes it. Blank lines do not close a list. A "- " line with no open list is
    /// dropped. A line without a colon, or with a colon first, is ignored. Keys ignore case, and a
    /// repeated key overwrites the earlier value.
    /// </summary>
    private static Dictionary<string, string> ParseFrontMatter(string yaml)
    {
        Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);
        string? currentKey = null;
        List<string> listBuffer = [];

        void FlushList()
        {
            if (currentKey == null)
            {
                return;
            }

            result[currentKey] = string.Join('|', listBuffer);
            listBuffer.Clear();
            currentKey = null;
        }

        foreach (string rawLine in yaml.Split('\n'))
        {
            string line = rawLine.TrimEnd('\r');
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            if (line.TrimStart().StartsWith("- ", StringComparison.Ordinal))
            {
                if (currentKey != null)
                {
                    listBuffer.Add(line.TrimStart()[2..].Trim().Trim('"', '\''));
                }

                continue;
            }

            FlushList();

            int separator = line.IndexOf(':');
            if (separator <= 0)
            {
                continue;
            }

            string key = line[..separator].Trim();
            // Only the first colon splits the line, so title: "Konto: ustawienia" keeps its inner
            // colon and loses only the surrounding quotes.
            string value = line[(separator + 1)..].Trim().Trim('"', '\'');

            if (string.IsNullOrEmpty(value))
            {
                currentKey = key;
            }
            else
            {
                result[key] = value;
            }
        }

        FlushList();
        return result;
    }

    /// <summary>
    /// Duplicates are removed ignoring case, and the first spelling is kept.
    /// </summary>
    private static List<string> SplitList(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return [];
        }

        return raw
            .Split(new[] { '|', ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(item => item.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
