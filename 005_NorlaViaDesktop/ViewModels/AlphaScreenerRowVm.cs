/*
 * Converts one screener result into display strings, using the shared screener formatting helpers
 * for the numeric columns and copying the text fields as they are.
 */
using NorlaVia.Application.Alpha;

namespace NorlaVia.Desktop.ViewModels;

public sealed class AlphaScreenerRowVm
{
    public required string Ticker { get; init; }

    public required string Name { get; init; }

    public required string PriceLabel { get; init; }

    public required string MomentumLabel { get; init; }

    public required string RiskLabel { get; init; }

    public required string AlphaLabel { get; init; }

    public required string ConfidenceLabel { get; init; }

    public required string Status { get; init; }

    /// <summary>
    /// Momentum, risk and alpha share one score format. Price and confidence each use their own
    /// helper.
    /// </summary>
    public static AlphaScreenerRowVm FromDto(AlphaScreenerRowDto dto) => new()
    {
        Ticker = dto.Ticker,
        Name = dto.Name,
        PriceLabel = AlphaScreenerFormatting.FormatPrice(dto.Price),
        MomentumLabel = AlphaScreenerFormatting.FormatScore(dto.Momentum),
        RiskLabel = AlphaScreenerFormatting.FormatScore(dto.Risk),
        AlphaLabel = AlphaScreenerFormatting.FormatScore(dto.Alpha),
        ConfidenceLabel = AlphaScreenerFormatting.FormatConfidence(dto.Confidence),
        Status = dto.Status
    };
}
