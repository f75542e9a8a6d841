namespace NorlaVia.Application.Admin;

/// <summary>
/// Pojedynczy rok-rekord z tabeli <c>contribution_limits</c>.
/// Pole null oznacza "opcjonalny, brak definicji" — UI wyświetla myślnik.
/// </summary>
public sealed record ContributionLimitDto(
    int TaxYear,
    decimal? IkeLimit,
    decimal? IkzeLimit,
    decimal? IkzeJdgLimit,
    decimal? OipeLimit);
