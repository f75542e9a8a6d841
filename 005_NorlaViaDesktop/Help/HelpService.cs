/*
 * Serves help topics that are loaded once, when the service is built, from a directory of markdown
 * files. The constructor chooses the directory (given, or probed from the application base
 * directory upward), loads topics through HelpTopicLoader and builds case-insensitive id and
 * category dictionaries that every later call reads. Role filtering through IsTopicVisible applies
 * to category listing, per-category topic lists and search, but not to GetTopic or
 * ResolveTopicOrFallback. Search normalizes the query into tokens with HelpTextNormalizer, scores
 * each visible topic by the fields that contain each token, and ranks the results by score and
 * then title.
 */
using System.IO;
using System.Text.RegularExpressions;
using NorlaVia.Application.Help;

namespace NorlaVia.Desktop.Help;

public sealed class HelpService : IHelpService
{
    private readonly IReadOnlyList<HelpTopic> _topics;
    private readonly Dictionary<string, HelpTopic> _byId;
    private readonly Dictionary<string, HelpCategory> _categories;

    public HelpService(string? contentDirectory = null)
    {
        string directory = contentDirectory ?? ResolveDefaultContentDirectory();
        _topics = HelpTopicLoader.LoadAll(directory);
        // ToDictionary throws on duplicate keys. LoadAll keeps only the first topic per id under
        // the same case-insensitive comparison, so no duplicates reach this point.
        _byId = _topics.ToDictionary(topic => topic.Id, StringComparer.OrdinalIgnoreCase);
        // Read only by Search, to turn a topic's category id into its display title.
        _categories = CategoryCatalog.ToDictionary(category => category.Id, StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyList<HelpTopic> GetAllTopics() => _topics;

    public IReadOnlyList<HelpCategory> GetCategories(IReadOnlySet<string>? allowedModules = null)
    {
        // A category is listed only when at least one visible topic uses it. Categories that
        // topics use but CategoryCatalog lacks are never returned, and the result follows the
        // catalog's Order rather than topic order.
        HashSet<string> visibleCategories = _topics
            .Where(topic => IsTopicVisible(topic, allowedModules))
            .Select(topic => topic.Category)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return CategoryCatalog
            .Where(category => visibleCategories.Contains(category.Id))
            .OrderBy(category => category.Order)
            .ToList();
    }

    public HelpTopic? GetTopic(string topicId)
    {
        if (string.IsNullOrWhiteSpace(topicId))
        {
            return null;
        }

        // The lookup trims the id and ignores case; it applies no role check.
        return _byId.TryGetValue(topicId.Trim(), out HelpTopic? topic) ? topic : null;
    }

    public HelpTopic ResolveTopicOrFallback(string? topicId)
    {
        if (!string.IsNullOrWhiteSpace(topicId) &&
            _byId.TryGetValue(topicId.Trim(), out HelpTopic? exact))
        {
            return exact;
        }

        // Walks up the dotted id looking for a parent overview. For example, "budget.limits.edit"
        // tries "budget.limits.overview" and then "budget.overview". The loop stops when no dot
        // remains or the only dot is at position 0.
        if (!string.IsNullOrWhiteSpace(topicId))
        {
            string current = topicId.Trim();
            int separator = current.LastIndexOf('.');
            while (separator > 0)
            {
                string parent = current[..separator] + ".overview";
                if (_byId.TryGetValue(parent, out HelpTopic? parentTopic))
                {
                    return parentTopic;
                }

                current = current[..separator];
                separator = current.LastIndexOf('.');
            }
        }

        // With no "help.home" topic, the fallback is the topic with the lowest Order. When no
        // topics were loaded at all, First() throws InvalidOperationException.
        return _byId.TryGetValue("help.home", out HelpTopic? home)
            ? home
            : _topics.OrderBy(topic => topic.Order).First();
    }

    public IReadOnlyList<HelpSearchResult> Search(
        string query,
        IReadOnlySet<string>? allowedModules = null,
        int maxResults = 12)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return [];
        }

        // Tokenize drops words shorter than two characters, so a query like "a" yields no tokens
        // and no results.
        IReadOnlyList<string> tokens = HelpTextNormalizer.Tokenize(query);
        if (tokens.Count == 0)
        {
            return [];
        }

        List<HelpSearchResult> results = [];

        foreach (HelpTopic topic in _topics.Where(item => IsTopicVisible(item, allowedModules)))
        {
            double score = Score(topic, tokens);
            if (score <= 0)
            {
                continue;
            }

            // Topics whose category is not in the catalog show their raw category id as the title.
            string categoryTitle = _categories.TryGetValue(topic.Category, out HelpCategory? category)
                ? category.Title
                : topic.Category;

            results.Add(new HelpSearchResult(
                topic.Id,
                topic.Title,
                topic.Category,
                categoryTitle,
                BuildSnippet(topic, tokens),
                score));
        }

        // Equal scores are ordered by title. maxResults is forced into 1..20, so 0 returns one
        // result and 50 returns at most twenty.
        return results
            .OrderByDescending(result => result.Score)
            .ThenBy(result => result.Title, StringComparer.CurrentCultureIgnoreCase)
            .Take(Math.Clamp(maxResults, 1, 20))
            .ToList();
    }

    public IReadOnlyList<HelpTopic> GetTopicsForCategory(string categoryId, IReadOnlySet<string>? allowedModules = null) =>
        _topics
            .Where(topic => topic.Category.Equals(categoryId, StringComparison.OrdinalIgnoreCase) &&
                            IsTopicVisible(topic, allowedModules))
            .OrderBy(topic => topic.Order)
            .ThenBy(topic => topic.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>
    /// Topics without roles are always visible, and a null set disables filtering. Otherwise one
    /// matching role is enough, compared with whatever comparer the caller's set uses.
    /// </summary>
    public bool IsTopicVisible(HelpTopic topic, IReadOnlySet<string>? allowedModules)
    {
        if (topic.Roles.Count == 0)
        {
            return true;
        }

        return allowedModules == null || topic.Roles.Any(allowedModules.Contains);
    }

    /// <summary>
    /// Each token adds a fixed weight for every field that contains it as a substring: title 12,
    /// keywords 8, headings 5, body 2. Repeated occurrences in a field do not add more. For
    /// example, the query "budzet limit" against title "Budżet" with both words in the body scores
    /// 12 + 2 + 2 = 16. Because fields are normalized like the query, "budzet" matches "Budżet" and
    /// "kont" matches "konta".
    /// </summary>
    private static double Score(HelpTopic topic, IReadOnlyList<string> tokens)
    {
        double score = 0;
        string normalizedTitle = HelpTextNormalizer.Normalize(topic.Title);
        string normalizedKeywords = string.Join(' ', topic.Keywords.Select(HelpTextNormalizer.Normalize));
        string normalizedHeadings = string.Join(' ', topic.Headings.Select(HelpTextNormalizer.Normalize));
        string normalizedBody = HelpTextNormalizer.Normalize(topic.PlainText);

        foreach (string token in tokens)
        {
            if (normalizedTitle.Contains(token, StringComparison.Ordinal))
            {
                score += 12;
            }

            if (normalizedKeywords.Contains(token, StringComparison.Ordinal))
            {
                score += 8;
            }

            if (normalizedHeadings.Contains(token, StringComparison.Ordinal))
            {
                score += 5;
            }

            if (normalizedBody.Contains(token, StringComparison.Ordinal))
            {
                score += 2;
            }
        }

        return score;
    }

    /// <summary>
    /// Normalizing drops punctuation and collapses spaces, so positions in the normalized body do
    /// not line up with the original text. The earliest token hit is therefore mapped
    /// proportionally. For example, index 100 in a 1000-character normalized body of a
    /// 1200-character text maps to 120, and the 160-character window starts at 80.
    /// </summary>
    private static string BuildSnippet(HelpTopic topic, IReadOnlyList<string> tokens)
    {
        string text = topic.PlainText;
        if (string.IsNullOrWhiteSpace(text))
        {
            return topic.Title;
        }

        string normalized = HelpTextNormalizer.Normalize(text);
        int bestIndex = -1;
        string? anchor = null;

        foreach (string token in tokens)
        {
            int index = normalized.IndexOf(token, StringComparison.Ordinal);
            if (index >= 0 && (bestIndex < 0 || index < bestIndex))
            {
                bestIndex = index;
                anchor = token;
            }
        }

        // No token occurs in the body, which happens when the score came only from the title,
        // keywords or headings, so the snippet shows the opening 140 characters.
        if (bestIndex < 0 || anchor == null)
        {
            return TrimSnippet(text, 0, 140);
        }

        int approximateOriginalIndex = Math.Clamp(
            (int)(bestIndex * ((double)text.Length / Math.Max(1, normalized.Length))),
            0,
            text.Length);
        return TrimSnippet(text, Math.Max(0, approximateOriginalIndex - 40), 160);
    }

    private static string TrimSnippet(string text, int start, int length)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        start = Math.Clamp(start, 0, text.Length);
        string snippet = text.Substring(start, Math.Min(length, text.Length - start)).Trim();
        // For example, start 80 with length 160 in a 1200-character text gets an ellipsis on both
        // sides. The trailing check uses the requested length, not the trimmed snippet's length.
        if (start > 0)
        {
            snippet = "…" + snippet;
        }

        if (start + length < text.Length)
        {
            snippet += "…";
        }

        return Regex.Replace(snippet, "\\s+", " ");
    }

    /// <summary>
    /// Returns the first candidate that holds at least one .md file anywhere below it. It first
    /// checks the two locations under the base directory, then walks each parent directory trying
    /// two layouts. If nothing is found it returns the first candidate even when it does not exist,
    /// and LoadAll then yields no topics.
    /// </summary>
    private static string ResolveDefaultContentDirectory()
    {
        string baseDirectory = AppContext.BaseDirectory;
        string[] candidates =
        [
            Path.Combine(baseDirectory, "HelpContent", "pl-PL"),
            Path.Combine(baseDirectory, "Resources", "Help", "pl-PL")
        ];

        foreach (string candidate in candidates)
        {
            if (Directory.Exists(candidate) &&
                Directory.EnumerateFiles(candidate, "*.md", SearchOption.AllDirectories).Any())
            {
                return candidate;
            }
        }

        DirectoryInfo? current = new(baseDirectory);
        while (current != null)
        {
            string probe = Path.Combine(current.FullName, "HelpContent", "pl-PL");
            if (Directory.Exists(probe) && Directory.EnumerateFiles(probe, "*.md", SearchOption.AllDirectories).Any())
            {
                return probe;
            }

            probe = Path.Combine(current.FullName, "src", "NorlaVia.Desktop", "HelpContent", "pl-PL");
            if (Directory.Exists(probe) && Directory.EnumerateFiles(probe, "*.md", SearchOption.AllDirectories).Any())
            {
                return probe;
            }

            current = current.Parent;
        }

        return candidates[0];
    }

    /// <summary>
    /// Only categories listed here can be returned by GetCategories, and their third value sets the
    /// display order.
    /// </summary>
    private static readonly HelpCategory[] CategoryCatalog =
    [
        new("getting-started", "Pierwsze kroki", 10),
        new("dashboard", "Pulpit", 20),
        new("transactions", "Transakcje i import", 30),
        new("accounts", "Konta i karty", 40),
        new("categories", "Kategorie i reguły", 50),
        new("budget", "Budżet", 60),
        new("analysis", "Analiza finansów", 70),
        new("loans", "Zobowiązania i kredyty", 80),
        new("investments", "Inwestycje", 90),
        new("calculators", "Kalkulatory inwestycyjne", 100),
        new("goals", "Cele", 110),
        new("assets", "Majątek", 120),
        new("projects", "Projekty", 130),
        new("rentals", "Wynajem", 140),
        new("notifications", "Powiadomienia", 150),
        new("administration", "Administracja i bezpieczeństwo", 160),
        new("backup", "Kopie zapasowe", 170),
        new("updates", "Aktualizacja systemu", 180),
        new("shortcuts", "Skróty klawiaturowe", 190),
        new("troubleshooting", "Rozwiązywanie problemów", 200)
    ];
}
