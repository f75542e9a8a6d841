/*
 * Records one component's share of an alpha score, with nullable Raw and Normalized allowing
 * absent values.
 */
namespace NorlaVia.Application.Alpha;

public sealed record AlphaScoreContribution(string Component, double? Raw, double? Normalized, double Weight, double Contribution, bool Missing);
