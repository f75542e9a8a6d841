namespace NorlaVia.Application.Assets;

/// <summary>
/// Pojedynczy segment struktury majątku: klucz, etykieta, wartość i udział procentowy.
/// </summary>
public sealed record WealthStructureSegment(string Key, string Label, decimal Value, decimal SharePercent);

/// <summary>
/// Zbiorcze statystyki majątku. <see cref="LiabilitySharePercent"/> może być <c>null</c>.
/// </summary>
public sealed record WealthSummary(
    int Count,
    int ActiveCount,
    decimal TotalEstimated,
    decimal TotalNet,
    decimal TotalLiabilities,
    decimal? LiabilitySharePercent,
    IReadOnlyList<WealthStructureSegment> Structure);

/// <summary>
/// Pełny widok agregatu: pozycje + podsumowanie.
/// </summary>
public sealed record WealthOverview(IReadOnlyList<WealthItem> Items, WealthSummary Summary);

/// <summary>
/// Błąd walidacji pozycji majątku, wskazujący pole, którego dotyczy.
/// </summary>
public sealed class AssetValidationException : Exception
{
    /// <summary>
    /// The message becomes Exception.Message, while field is stored separately so the failing input
    /// can be identified without parsing text. Neither argument is checked for null.
    /// </summary>
    public AssetValidationException(string field, string message)
        : base(message)
    {
        Field = field;
    }

    /// <summary>
    /// Get-only and assigned only in the constructor, so it never changes after construction.
    /// </summary>
    public string Field { get; }
}
