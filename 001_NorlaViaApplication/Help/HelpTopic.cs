namespace NorlaVia.Application.Help;

/// <summary>
/// Pojedynczy temat systemu pomocy wraz z metadanymi i treścią w markdownie.
/// </summary>
/// <param name="Id">Identyfikator tematu.</param>
/// <param name="Title">Tytul prezentowany w panelu pomocy.</param>
/// <param name="Category">Kategoria grupujaca tematy (patrz HelpCategory).</param>
/// <param name="Keywords">Slowa kluczowe wspomagajace wyszukiwanie.</param>
/// <param name="Order">Kolejnosc w obrebie kategorii.</param>
/// <param name="RelatedTopics">Id innych tematow powiazanych.</param>
/// <param name="ContextIds">Klucze kontekstu UI (np. "module::accounts").</param>
/// <param name="Roles">Role powiazane z tematem.</param>
/// <param name="BodyMarkdown">Pełna treść w formacie markdown.</param>
/// <param name="PlainText">Treść oczyszczona z markdowna.</param>
/// <param name="Headings">Lista naglowkow tematu.</param>
/// <param name="SourcePath">Sciezka pliku zrodlowego.</param>
public sealed record HelpTopic(
    string Id,
    string Title,
    string Category,
    IReadOnlyList<string> Keywords,
    int Order,
    IReadOnlyList<string> RelatedTopics,
    IReadOnlyList<string> ContextIds,
    IReadOnlyList<string> Roles,
    string BodyMarkdown,
    string PlainText,
    IReadOnlyList<string> Headings,
    string SourcePath);
