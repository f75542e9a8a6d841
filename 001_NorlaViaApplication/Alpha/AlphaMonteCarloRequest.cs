namespace NorlaVia.Application.Alpha;

/// <summary>v2.6 — request dla <see cref="Interfaces.IAlphaMonteCarloService"/>.</summary>
public sealed record AlphaMonteCarloRequest(
    int NPaths = 10_000,
    int Seed = 42,
    double? WishfulMu = null);
