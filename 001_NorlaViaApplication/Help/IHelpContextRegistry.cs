/*
 * Resolves a nullable context id to a help topic id and exposes every mapping as a read-only
 * dictionary.
 */
namespace NorlaVia.Application.Help;

public interface IHelpContextRegistry
{
    string ResolveTopicId(string? contextId);

    IReadOnlyDictionary<string, string> GetAllMappings();
}
