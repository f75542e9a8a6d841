/*
 * Carries one scored help search hit with its topic, category and snippet.
 */
namespace NorlaVia.Application.Help;
public sealed record HelpSearchResult(string TopicId, string Title, string CategoryId, string CategoryTitle, string Snippet, double Score);
