/*
 * Turns a contribution limit DTO into one table row, with each limit shown as Polish-formatted
 * money, so 7000 becomes "7 000,00 PLN", and a missing limit shown as a dash.
 */
using System.Globalization;
using NorlaVia.Application.Admin;

namespace NorlaVia.Desktop.ViewModels;

public sealed record ContributionLimitRowVm(
    int TaxYear,
    string IkeText,
    string IkzeText,
    string IkzeJdgText,
    string OipeText)
{
    public static ContributionLimitRowVm From(ContributionLimitDto dto) =>
        new(
            dto.TaxYear,
            FormatAmount(dto.IkeLimit),
            FormatAmount(dto.IkzeLimit),
            FormatAmount(dto.IkzeJdgLimit),
            FormatAmount(dto.OipeLimit));

    private static string FormatAmount(decimal? value) =>
        value is { } v ? $"{v.ToString("N2", CultureInfo.GetCultureInfo("pl-PL"))} PLN" : "—";
}
