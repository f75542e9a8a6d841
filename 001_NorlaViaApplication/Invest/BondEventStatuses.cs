/*
 * Lists the bond event status codes with their Polish display labels and maps a status code to its
 * label.
 */
namespace NorlaVia.Application.Invest;

public static class BondEventStatuses
{
    public const string Realized = "REALIZED";
    public const string Pending = "PENDING";
    public const string Cancelled = "CANCELLED";

    public static readonly IReadOnlyList<string> All = [Realized, Pending, Cancelled];

    public static readonly IReadOnlyDictionary<string, string> Labels = new Dictionary<string, string>
    {
        [Realized] = "Zrealizowane",
        [Pending] = "Oczekujące",
        [Cancelled] = "Anulowane"
    };

    /// <summary>
    /// Trims and upper-cases before the lookup, so " pending " finds its label; input that does not
    /// match is returned as given.
    /// </summary>
    public static string Label(string status) =>
        Labels.TryGetValue(status.Trim().ToUpperInvariant(), out var label) ? label : status;
}
