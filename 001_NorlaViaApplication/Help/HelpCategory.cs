namespace NorlaVia.Application.Help;

/// <summary>
/// Kategoria grupujaca tematy pomocy, z tytulem i kolejnoscia sortowania.
/// </summary>
public sealed record HelpCategory(string Id, string Title, int Order);
