/*
 * Declares help lookup: topics, categories and search, each optionally narrowed by a nullable set
 * of allowed module keys. GetTopic may return null, while ResolveTopicOrFallback returns a
 * non-nullable HelpTopic. IHelpContextAccessor keeps a current context id, and Push takes a
 * context id and returns an IDisposable.
 */
namespace NorlaVia.Application.Help;

public interface IHelpService
{
    IReadOnlyList<HelpTopic> GetAllTopics();

    IReadOnlyList<HelpCategory> GetCategories(IReadOnlySet<string>? allowedModules = null);

    HelpTopic? GetTopic(string topicId);

    HelpTopic ResolveTopicOrFallback(string topicId);

    /// <summary>
    /// maxResults defaults to 12, and allowedModules may be left null.
    /// </summary>
    IReadOnlyList<HelpSearchResult> Search(
        string query,
        IReadOnlySet<string>? allowedModules = null,
        int maxResults = 12);

    IReadOnlyList<HelpTopic> GetTopicsForCategory(string categoryId, IReadOnlySet<string>? allowedModules = null);

    bool IsTopicVisible(HelpTopic topic, IReadOnlySet<string> allowedModules);
}

public interface IHelpContextAccessor
{
    string? CurrentContextId { get; set; }

    IDisposable Push(string contextId);
}
