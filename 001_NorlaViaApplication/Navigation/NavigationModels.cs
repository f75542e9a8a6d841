namespace NorlaVia.Application.Navigation;

/// <summary>
/// Element paska bocznego / menu — niezależny od shella.
/// Shell (lokalny lub serwerowy) mapuje to na własny komponent wizualny.
/// </summary>
/// <param name="Key">Stabilny klucz elementu (np. "dashboard", "planner.wydajnosc").</param>
/// <param name="Label">Etykieta wyświetlana w shellu (po polsku).</param>
/// <param name="Route">Docelowa trasa; <c>null</c> dla wpisów grupujących bez własnej strony.</param>
/// <param name="ModuleKey">Moduł, którego dotyczy wpis (np. "planner", "invest"); <c>null</c> dla core.</param>
/// <param name="Placement">Gdzie shell powinien pokazać element.</param>
/// <param name="IsAvailable">Czy pozycja jest dostępna.</param>
/// <param name="IsActive">Czy trasa odpowiada bieżącemu URL.</param>
/// <param name="Children">Podelementy — np. podmenu „Efektywność”.</param>
public sealed record NavigationItem(
    string Key,
    string Label,
    string? Route,
    string? ModuleKey,
    string Placement,
    bool IsAvailable,
    bool IsActive,
    IReadOnlyList<NavigationItem> Children)
{
    /// <summary>Czy wpis ma zagnieżdżone podelementy.</summary>
    public bool HasChildren => Children.Count > 0;
}
