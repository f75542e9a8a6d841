/*
 * Defines the buy and sell transaction side codes with Polish labels and a normalizing label
 * lookup.
 */
namespace NorlaVia.Application.Invest;

public static class InvestTxnSides
{
    public const string Buy = "BUY";
    public const string Sell = "SELL";

    public static readonly IReadOnlyList<string> All = [Buy, Sell];

    public static readonly IReadOnlyDictionary<string, string> Labels = new Dictionary<string, string>
    {
        [Buy] = "Kupno",
        [Sell] = "Sprzedaż"
    };

    /// <summary>
    /// Unknown sides come back exactly as passed, untrimmed.
    /// </summary>
    public static string Label(string side) =>
        Labels.TryGetValue(side.Trim().ToUpperInvariant(), out var label) ? label : side;
}
