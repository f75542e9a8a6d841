namespace NorlaVia.Application.Alpha;

/// <summary>Request dla <see cref="IAlphaMonteCarloService"/>.</summary>
public sealed record AlphaMonteCarloRequest(
    int NPaths = 10_000,
    int Seed = 42,
    double? WishfulMu = null);
