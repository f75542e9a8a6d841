/*
 * Defines the cash movement type codes for investment accounts with Polish labels and a lookup
 * from code to label.
 */
namespace NorlaVia.Application.Invest;

public static class InvestCashTypes
{
    public const string Deposit = "DEPOSIT";
    public const string Withdraw = "WITHDRAW";
    public const string Adjust = "ADJUST";

    public static readonly IReadOnlyList<string> All = [Deposit, Withdraw, Adjust];

    public static readonly IReadOnlyDictionary<string, string> Labels = new Dictionary<string, string>
    {
        [Deposit] = "Wpłata",
        [Withdraw] = "Wypłata",
        [Adjust] = "Korekta"
    };

    /// <summary>
    /// Normalizes the key by trimming and upper-casing; input that does not match is returned
    /// untouched.
    /// </summary>
    public static string Label(string type) =>
        Labels.TryGetValue(type.Trim().ToUpperInvariant(), out var label) ? label : type;
}
