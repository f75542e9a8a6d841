/*
 * Wraps one contract cost detail as a read-only grid row. It formats the rate or fixed fee with
 * pl-PL number rules and the date range as ISO dates. Every property reads the wrapped detail on
 * each access, so nothing is cached.
 */
using System.Globalization;
using NorlaVia.Application.Rentals;

namespace NorlaVia.Desktop.ViewModels;

public sealed class ContractCostRowVm
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    public ContractCostRowVm(RentalContractCostDetail source)
    {
        Source = source;
    }

    public RentalContractCostDetail Source { get; }

    public string Name => Source.CostTypeName;

    public string Method => Ui.RentalLabels.CostMethod(Source.Method);

    public string MethodLabel => Method;

    /// <summary>
    /// Rate takes precedence over FixedFee when both are set, and with neither an em dash is shown.
    /// Under pl-PL a rate of 1234.5 renders with a comma decimal and grouped thousands, as "1
    /// 234,50".
    /// </summary>
    public string RateText => Source.Rate is { } rate
        ? string.Create(Pl, $"{rate:N2}")
        : Source.FixedFee is { } fee
            ? string.Create(Pl, $"{fee:N2}")
            : "—";

    public string FromText => Source.AppliesFrom.ToString("yyyy-MM-dd", Inv);

    /// <summary>
    /// A null AppliesTo marks an open-ended period, which renders as the start date, an arrow and
    /// an ellipsis.
    /// </summary>
    public string PeriodText => Source.AppliesFrom.ToString("yyyy-MM-dd", Inv) + " → "
        + (Source.AppliesTo?.ToString("yyyy-MM-dd", Inv) ?? "…");
}
