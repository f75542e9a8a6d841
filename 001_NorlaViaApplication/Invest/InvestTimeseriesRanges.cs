/*
 * Timeseries range codes, three day counts plus "all", each paired with a display label.
 */
namespace NorlaVia.Application.Invest;

public static class InvestTimeseriesRanges
{
    public const string Days90 = "90";
    public const string Days180 = "180";
    public const string Days365 = "365";
    public const string All = "all";

    /// <summary>
    /// Ordered from the shortest range to the longest, ending with All.
    /// </summary>
    public static readonly IReadOnlyList<(string Value, string Label)> Options =
    [
        (Days90, "90 dni"),
        (Days180, "6 mies."),
        (Days365, "1 rok"),
        (All, "Max"),
    ];
}
