namespace NorlaVia.Application.Invest;

/// <summary>
/// Salda kont emerytalnych: IKE, IKZE, PPK oraz obligacje.
/// </summary>
public sealed record RetirementBalances(
    decimal Ike,
    decimal Ikze,
    decimal Ppk,
    decimal Bonds);
