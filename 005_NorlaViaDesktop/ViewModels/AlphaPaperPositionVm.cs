/*
 * Converts one paper-portfolio position into display strings for a grid, formatting every number
 * with the invariant culture.
 */
using System.Globalization;
using NorlaVia.Application.Alpha;

namespace NorlaVia.Desktop.ViewModels;

public sealed class AlphaPaperPositionVm
{
    public required string Ticker { get; init; }

    public required string Name { get; init; }

    public required string QtyLabel { get; init; }

    public required string AvgLabel { get; init; }

    public required string MarkLabel { get; init; }

    public required string ValueLabel { get; init; }

    public required string WeightLabel { get; init; }

    /// <summary>
    /// Quantity shows up to four decimals with no trailing zeros (10.5 stays 10.5, 3 shows as 3).
    /// Prices and value use two decimals with comma thousands separators. Weight is a fraction
    /// shown as a percentage, so 0.125 appears as 12.5 percent.
    /// </summary>
    public static AlphaPaperPositionVm FromRow(AlphaPaperPositionRow row) => new()
    {
        Ticker = row.Ticker,
        Name = row.Name,
        QtyLabel = row.Qty.ToString("0.####", CultureInfo.InvariantCulture),
        AvgLabel = row.AvgPrice.ToString("N2", CultureInfo.InvariantCulture),
        MarkLabel = row.MarkPrice.ToString("N2", CultureInfo.InvariantCulture),
        ValueLabel = row.MarketValue.ToString("N2", CultureInfo.InvariantCulture),
        WeightLabel = row.Weight.ToString("P1", CultureInfo.InvariantCulture)
    };
}
