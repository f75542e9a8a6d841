/*
 * Turns simulation results for the PPK, IKE, IKZE and OKI forecasts and the retirement plan into
 * ready-to-bind display text, tones, breakdown rows and chart series. Every Apply method fills the
 * same out parameters: three KPI label/value/tone triples, a headline, a detail line, an overall
 * tone, a structure breakdown and three parallel chart lists, so a caller can bind any tab the
 * same way. Headers and EmptyHint give fixed texts keyed by the tab string. Chart series come
 * either from a precomputed chart on the result (MapChart) or from yearly rows turned into a
 * running contribution total (BuildYearChart). The only shared state is the read-only Polish
 * culture.
 */
using System.Globalization;
using NorlaVia.Application.Invest;
using NorlaVia.Desktop.Ui;

namespace NorlaVia.Desktop.ViewModels;

/// <summary>
/// One row of a result breakdown: a label, the formatted amount, its formatted share of the row
/// set's basis, and a tone string taken from UiTone or a literal.
/// </summary>
public sealed record CalcStructureRowVm(
    string Name,
    string ValueText,
    string ShareText,
    string Tone);

/// <summary>Prezenter rozszerzeń prognostycznych (PPK, IKE, IKZE, OKI) oraz kalkulatora emerytalnego.</summary>
public static class CalculatorsResultPresentation
{
    /// <summary>
    /// Polish culture used by every amount and percentage, so numbers show Polish group separators
    /// and a decimal comma.
    /// </summary>
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    /// <summary>
    /// Formats with two decimals and thousand grouping under pl-PL, so 1234.5 becomes "1 234,50
    /// PLN"; negative amounts keep their sign.
    /// </summary>
    public static string Money(decimal value) => value.ToString("N2", Pl) + " PLN";

    /// <summary>
    /// Percentage of value within basis with one decimal; for example 250 of 1000 gives 25.0, shown
    /// as "25,0 %". Negative values give negative percentages, and results are not clamped to
    /// 0–100.
    /// </summary>
    public static string Share(decimal value, decimal basis)
    {
        // A zero basis yields a dash instead of dividing, since decimal division by zero throws.
        if (basis == 0) return "—";
        return (value / basis * 100m).ToString("N1", Pl) + " %";
    }

    /// <summary>
    /// Title, subtitle and names for the two chart series per tab; matching is exact and
    /// case-sensitive, and any other string falls back to generic names.
    /// </summary>
    public static (string Title, string Subtitle, string S1, string S2) Headers(string tab) => tab switch
    {
        "PPK" => ("Prognoza PPK", "Składki, dopłaty państwa oraz prognozowana wartość rachunku.", "Suma wpłat", "Wartość prognozowana"),
        "IKE" => ("Prognoza IKE", "Wpłaty do limitu IKE oraz korzyść z braku podatku Belki.", "Suma wpłat", "Wartość prognozowana"),
        "IKZE" => ("Prognoza IKZE", "Uwzględnia zwroty PIT i ryczałtowy podatek przy wypłacie.", "Suma wpłat", "Wartość prognozowana"),
        "OKI" => ("Prognoza OKI", "Porównanie Osobistego Konta Inwestycyjnego z rachunkiem z Belką.", "Suma wpłat", "Wartość prognozowana"),
        "RETIREMENT" => ("Plan emerytalny", "Kapitał potrzebny do finansowania założonego celu miesięcznego.", "Kapitał wymagany", "Prognozowany kapitał"),
        _ => ("Wynik", string.Empty, "Seria 1", "Seria 2"),
    };

    /// <summary>
    /// Prompt text per tab for when there is no result yet; unknown tabs get a generic prompt to
    /// fill in parameters and recalculate.
    /// </summary>
    public static string EmptyHint(string tab) => tab switch
    {
        "PPK" => "Uzupełnij składki i okres, a następnie przelicz scenariusz PPK.",
        "IKE" => "Uzupełnij limity i założenia, a następnie porównaj IKE z rachunkiem zwykłym.",
        "IKZE" => "Uzupełnij limity, stawkę PIT i podatek wyjścia, a następnie przelicz IKZE.",
        "OKI" => "Uzupełnij kapitał, alokację i limity OKI, a następnie porównaj z Belką.",
        "RETIREMENT" => "Uzupełnij plan emerytury i salda, a następnie przelicz potrzebny kapitał.",
        _ => "Po uzupełnieniu parametrów kliknij Przelicz.",
    };

    public static void ApplyPpk(PpkSimulationResult result,
        out string kpi1Label, out string kpi1Value, out string kpi1Tone,
        out string kpi2Label, out string kpi2Value, out string kpi2Tone,
        out string kpi3Label, out string kpi3Value, out string kpi3Tone,
        out string headline, out string detail, out string tone,
        out IReadOnlyList<CalcStructureRowVm> structure,
        out IList<double> primary, out IList<double> secondary, out IList<string> labels)
    {
        // Row count is treated as the number of months and floored at 1 so an empty row list does
        // not divide by zero; for example employee 6000 plus employer 3000 over 60 rows gives 150
        // per month.
        var months = Math.Max(1, result.Rows.Count);
        var monthly = (result.Emp + result.Empr) / months;
        // The second KPI adds employer contributions and the state payments in StateLost into one
        // subsidy figure.
        var subsidies = result.Empr + result.StateLost;

        kpi1Label = "Kapitał końcowy"; kpi1Value = Money(result.Payout); kpi1Tone = "neutral";
        kpi2Label = "Dopłaty pracodawcy i państwa"; kpi2Value = Money(subsidies); kpi2Tone = "success";
        kpi3Label = "Miesięczna wpłata"; kpi3Value = Money(monthly); kpi3Tone = "neutral";
        // The headline wording follows NetCashPositive, and the negative case prints the absolute
        // amount so the sentence reads as a decrease by a positive sum.
        headline = result.NetCashPositive
            ? $"PPK poprawia saldo gotówkowe o {Money(result.NetCash)}"
            : $"PPK obniża saldo gotówkowe o {Money(Math.Abs(result.NetCash))}";
        detail = $"Wpłaty pracownika {Money(result.Emp)} · pracodawcy {Money(result.Empr)} · " +
                 $"dopłaty państwa {Money(result.StateLost)} · Belka {Money(result.Belka)}";
        tone = result.NetCashPositive ? UiTone.Success : UiTone.Warning;

        // Shares are taken against the sum of the three contribution sources, so the projected
        // payout row can exceed 100 %.
        var structBasis = result.Emp + result.Empr + result.StateLost;
        // If the sources sum to zero or less, the absolute payout becomes the basis; if that is
        // also zero, every share shows a dash.
        if (structBasis <= 0) structBasis = Math.Abs(result.Payout);
        structure = new[]
        {
            new CalcStructureRowVm("Wpłaty pracownika", Money(result.Emp), Share(result.Emp, structBasis), UiTone.Neutral),
            new CalcStructureRowVm("Wpłaty pracodawcy", Money(result.Empr), Share(result.Empr, structBasis), UiTone.Neutral),
            new CalcStructureRowVm("Dopłaty państwa", Money(result.StateLost), Share(result.StateLost, structBasis), UiTone.Success),
            new CalcStructureRowVm("Prognozowany wynik", Money(result.Payout), Share(result.Payout, structBasis), UiTone.Neutral),
        };

        // PPK charts always come from the precomputed chart on the result, not from its rows.
        MapChart(result.Chart, out primary, out secondary, out labels);
    }

    public static void ApplyIke(IkeSimulationResult result,
        out string kpi1Label, out string kpi1Value, out string kpi1Tone,
        out string kpi2Label, out string kpi2Value, out string kpi2Tone,
        out string kpi3Label, out string kpi3Value, out string kpi3Tone,
        out string headline, out string detail, out string tone,
        out IReadOnlyList<CalcStructureRowVm> structure,
        out IList<double> primary, out IList<double> secondary, out IList<string> labels)
    {
        kpi1Label = "Wartość końcowa"; kpi1Value = Money(result.IkeNet); kpi1Tone = "neutral";
        // The tone follows the sign of Diff, while the headline below follows WorthIt, so the two
        // are set from different fields.
        kpi2Label = "Korzyść podatkowa"; kpi2Value = Money(result.Diff); kpi2Tone = UiTone.FromSigned(result.Diff);
        kpi3Label = "Suma wpłat"; kpi3Value = Money(result.Contrib); kpi3Tone = "neutral";
        // The losing case prints the absolute difference so the advantage is always shown as a
        // positive amount.
        headline = result.WorthIt
            ? $"IKE korzystniejsze — przewaga {Money(result.Diff)}"
            : $"Rachunek zwykły korzystniejszy — przewaga {Money(Math.Abs(result.Diff))}";
        detail = $"IKE netto {Money(result.IkeNet)} vs rachunek zwykły {Money(result.TaxableNet)} · " +
                 $"Belka poza IKE {Money(result.BelkaTax)}";
        tone = result.WorthIt ? UiTone.Success : UiTone.Warning;

        // Growth above contributions, floored at zero; for example a balance of 50000 with 40000
        // paid in gives 10000, and a balance below contributions gives 0.
        var ikeBase = Math.Max(0, result.IkeBalance - result.Contrib);
        // Basis for the IKE breakdown: with contributions 40000, growth 10000 and Belka 1900 the
        // basis is 51900, so contributions show as "77,1 %".
        var basis3 = result.Contrib + ikeBase + Math.Abs(result.BelkaTax);
        // The tax-on-IKE row is fixed at zero with a dash share, and the saved-tax row reuses the
        // Belka amount that the taxable account would pay.
        structure = new[]
        {
            new CalcStructureRowVm("Suma wpłat", Money(result.Contrib), Share(result.Contrib, basis3), UiTone.Neutral),
            new CalcStructureRowVm("Prognozowany wynik", Money(ikeBase), Share(ikeBase, basis3), UiTone.Neutral),
            new CalcStructureRowVm("Podatek na IKE", Money(0), "—", UiTone.Neutral),
            new CalcStructureRowVm("Oszczędzony podatek", Money(result.BelkaTax), Share(result.BelkaTax, basis3), UiTone.Success)
        };

        // Series A is the running total of yearly contributions and series B the IKE balance that
        // year; contributions of 5000 and 5000 give A = 5000, 10000.
        var points = new List<(string Label, decimal A, decimal B)>(result.Rows.Count);
        decimal acc = 0;
        foreach (var r in result.Rows)
        {
            acc += r.Contrib;
            // Year labels use the invariant culture so they get no Polish grouping, giving labels
            // such as "R1", "R2".
            points.Add(("R" + r.Year.ToString(CultureInfo.InvariantCulture), acc, r.IkeBalance));
        }
        BuildYearChart(points, out primary, out secondary, out labels);
    }

    public static void ApplyIkze(IkzeSimulationResult result,
        out string kpi1Label, out string kpi1Value, out string kpi1Tone,
        out string kpi2Label, out string kpi2Value, out string kpi2Tone,
        out string kpi3Label, out string kpi3Value, out string kpi3Tone,
        out string headline, out string detail, out string tone,
        out IReadOnlyList<CalcStructureRowVm> structure,
        out IList<double> primary, out IList<double> secondary, out IList<string> labels)
    {
        kpi1Label = "Wartość po podatku"; kpi1Value = Money(result.IkzeNet); kpi1Tone = "neutral";
        // The PIT refund KPI is always shown with the success tone whatever its value.
        kpi2Label = "Łączna korzyść PIT"; kpi2Value = Money(result.Refund); kpi2Tone = UiTone.Success;
        kpi3Label = "Suma wpłat"; kpi3Value = Money(result.Contrib); kpi3Tone = "neutral";
        headline = result.WorthIt
            ? $"IKZE korzystniejsze — przewaga {Money(result.Diff)}"
            : $"Rachunek zwykły korzystniejszy — przewaga {Money(Math.Abs(result.Diff))}";
        // The detail keeps the refunds apart from the pre-tax balance and exit tax, so the
        // investment result is not mixed with them.
        detail = $"Wartość przed podatkiem {Money(result.IkzeBalance)} · podatek przy wypłacie {Money(result.IkzeTax)} · " +
                 $"zwroty PIT {Money(result.Refund)} (osobno od wyniku inwestycyjnego)";
        tone = result.WorthIt ? UiTone.Success : UiTone.Warning;

        // Growth above contributions, floored at zero as in the IKE breakdown.
        var ikzeBase = Math.Max(0, result.IkzeBalance - result.Contrib);
        // Basis adds exit tax and refunds as given, without taking absolute values, unlike the IKE
        // and OKI bases.
        var basis4 = result.Contrib + ikzeBase + result.IkzeTax + result.Refund;
        structure = new[]
        {
            new CalcStructureRowVm("Suma wpłat", Money(result.Contrib), Share(result.Contrib, basis4), UiTone.Neutral),
            new CalcStructureRowVm("Prognozowany wynik", Money(ikzeBase), Share(ikzeBase, basis4), UiTone.Neutral),
            new CalcStructureRowVm("Podatek przy wypłacie", Money(result.IkzeTax), Share(result.IkzeTax, basis4), UiTone.Danger),
            new CalcStructureRowVm("Zwroty PIT", Money(result.Refund), Share(result.Refund, basis4), UiTone.Success)
        };

        // Same yearly series as IKE: running contribution total against the IKZE balance.
        var points = new List<(string Label, decimal A, decimal B)>(result.Rows.Count);
        decimal acc = 0;
        foreach (var r in result.Rows)
        {
            acc += r.Contrib;
            points.Add(("R" + r.Year.ToString(CultureInfo.InvariantCulture), acc, r.IkzeBalance));
        }
        BuildYearChart(points, out primary, out secondary, out labels);
    }

    public static void ApplyOki(OkiSimulationResult result, OkiAssetTaxResult? control,
        out string kpi1Label, out string kpi1Value, out string kpi1Tone,
        out string kpi2Label, out string kpi2Value, out string kpi2Tone,
        out string kpi3Label, out string kpi3Value, out string kpi3Tone,
        out string headline, out string detail, out string tone,
        out IReadOnlyList<CalcStructureRowVm> structure,
        out IList<double> primary, out IList<double> secondary, out IList<string> labels)
    {
        kpi1Label = "OKI netto"; kpi1Value = Money(result.OkiNet); kpi1Tone = "neutral";
        kpi2Label = "Korzyść vs Belka"; kpi2Value = Money(result.Diff); kpi2Tone = UiTone.FromSigned(result.Diff);
        kpi3Label = "Suma wpłat"; kpi3Value = Money(result.Contrib); kpi3Tone = "neutral";
        headline = result.WorthIt
            ? $"OKI korzystniejsze — przewaga {Money(result.Diff)}"
            : $"Rachunek z Belką korzystniejszy — przewaga {Money(Math.Abs(result.Diff))}";
        detail = $"OKI netto {Money(result.OkiNet)} vs po Belce {Money(result.TaxableNet)} · " +
                 $"podatek od aktywów {Money(result.OkiAssetTaxTotal)} · Belka {Money(result.BelkaTax)}";
        // The optional annual check appends its taxable base, tax and rate to the detail line only
        // when a control result is given.
        if (control is not null)
            detail += $" · kontrola roczna: podstawa {Money(control.TaxableBase)}, podatek {Money(control.Tax)} ({control.RatePct.ToString("N2", Pl)}%)";
        tone = result.WorthIt ? UiTone.Success : UiTone.Warning;

        // Basis sums contributions with the absolute asset tax, Belka and difference, so a
        // negative difference still adds to the basis.
        var basis5 = result.Contrib + Math.Abs(result.OkiAssetTaxTotal) + Math.Abs(result.BelkaTax) + Math.Abs(result.Diff);
        var structRows = new List<CalcStructureRowVm>
        {
            new("Suma wpłat", Money(result.Contrib), Share(result.Contrib, basis5), UiTone.Neutral),
            new("Podatek od aktywów (suma)", Money(result.OkiAssetTaxTotal), Share(result.OkiAssetTaxTotal, basis5), UiTone.Warning),
            new("Belka na rachunku zwykłym", Money(result.BelkaTax), Share(result.BelkaTax, basis5), UiTone.Danger),
            new("Przewaga OKI", Money(result.Diff), Share(Math.Abs(result.Diff), basis5), UiTone.FromSigned(result.Diff)),
        };
        // The control row divides by the larger of the basis and the control's taxable base, and
        // is marked as a warning only when the annual tax is above zero.
        if (control is not null)
            structRows.Add(new("Kontrola: podatek roczny", Money(control.Tax), Share(control.Tax, Math.Max(basis5, control.TaxableBase)), control.Tax > 0 ? UiTone.Warning : UiTone.Success));
        structure = structRows;

        // A non-empty precomputed chart takes priority; returning here skips the row-based series,
        // and both branches assign every chart output.
        if (result.Chart.Count > 0)
        {
            MapChart(result.Chart, out primary, out secondary, out labels);
            return;
        }

        // Fallback series from yearly rows: running contribution total against the OKI balance,
        // read from the Contribution field.
        var points = new List<(string Label, decimal A, decimal B)>(result.Rows.Count);
        decimal acc = 0;
        foreach (var r in result.Rows)
        {
            acc += r.Contribution;
            points.Add(("R" + r.Year.ToString(CultureInfo.InvariantCulture), acc, r.OkiBalance));
        }
        BuildYearChart(points, out primary, out secondary, out labels);
    }

    public static void ApplyRetirement(RetirementSimulationResult result,
        out string kpi1Label, out string kpi1Value, out string kpi1Tone,
        out string kpi2Label, out string kpi2Value, out string kpi2Tone,
        out string kpi3Label, out string kpi3Value, out string kpi3Tone,
        out string headline, out string detail, out string tone,
        out IReadOnlyList<CalcStructureRowVm> structure,
        out IList<double> primary, out IList<double> secondary, out IList<string> labels)
    {
        kpi1Label = "Potrzebny kapitał"; kpi1Value = Money(result.TotalNeed); kpi1Tone = "neutral";
        kpi2Label = "Prognozowany kapitał"; kpi2Value = Money(result.FromPortfoliosAtRetirement); kpi2Tone = UiTone.Success;
        // With a surplus, the third KPI shows how far the projected capital exceeds the need;
        // otherwise it shows the monthly saving still required.
        if (result.Surplus)
        {
            // Surplus is projected capital minus total need, recomputed here rather than read from
            // the result.
            var surplus = result.FromPortfoliosAtRetirement - result.TotalNeed;
            kpi3Label = "Prognozowana nadwyżka"; kpi3Value = Money(surplus); kpi3Tone = UiTone.Success;
            headline = $"Portfele pokrywają plan — nadwyżka {Money(surplus)}";
            detail = "Prognoza wskazuje, że zgromadzone środki wystarczą na planowane wypłaty.";
            tone = UiTone.Success;
        }
        else
        {
            kpi3Label = "Brakująca wpłata miesięczna"; kpi3Value = Money(result.MonthlySave); kpi3Tone = "neutral";
            headline = $"Do celu brakuje {Money(result.Shortfall)}";
            detail = "Aby pokryć planowane wypłaty, zwiększ miesięczne oszczędności.";
            // A shortfall under half the total need is a warning, otherwise danger; with a need of
            // 800000, a 300000 gap is a warning and a 500000 gap is danger.
            tone = result.Shortfall < result.TotalNeed * 0.5m ? UiTone.Warning : UiTone.Danger;
        }

        // Signed gap between projected capital and need; only its absolute value goes into the
        // breakdown.
        var difference = result.FromPortfoliosAtRetirement - result.TotalNeed;
        // Future contributions count only without a surplus: monthly saving × years × 12, so 1500
        // over 20 years gives 360000.
        var futureContrib = result.Surplus ? 0m : result.MonthlySave * result.YearsToRetirement * 12m;
        // Basis sums current balances with the absolute future contributions and absolute gap.
        var structBasis = result.BreakdownCurrentSum + Math.Abs(futureContrib) + Math.Abs(difference);
        // The future-contributions row shows a dash when zero, and the last row's label and tone
        // switch between surplus and gap.
        structure = new[]
        {
            new CalcStructureRowVm("Obecne salda", Money(result.BreakdownCurrentSum), Share(result.BreakdownCurrentSum, structBasis), UiTone.Neutral),
            new CalcStructureRowVm("Przyszłe wpłaty", Money(futureContrib), futureContrib == 0 ? "—" : Share(futureContrib, structBasis), UiTone.Neutral),
            new CalcStructureRowVm("Prognozowany wynik", Money(result.FromPortfoliosAtRetirement), Share(result.FromPortfoliosAtRetirement, structBasis), UiTone.Success),
            new CalcStructureRowVm(result.Surplus ? "Nadwyżka do celu" : "Luka do celu", Money(Math.Abs(difference)), Share(Math.Abs(difference), structBasis), result.Surplus ? UiTone.Success : UiTone.Warning),
        };

        // Retirement charts come only from the precomputed chart on the result.
        MapChart(result.Chart, out primary, out secondary, out labels);
    }

    /// <summary>
    /// Lists the points once, then projects them into three parallel lists of the same length and
    /// order, converting decimal amounts to double for the chart.
    /// </summary>
    private static void BuildYearChart(
        IEnumerable<(string Label, decimal A, decimal B)> points,
        out IList<double> primary, out IList<double> secondary, out IList<string> labels)
    {
        var list = points.ToList();
        primary = list.Select(p => (double)p.A).ToList();
        secondary = list.Select(p => (double)p.B).ToList();
        labels = list.Select(p => p.Label).ToList();
    }

    /// <summary>
    /// Copies the precomputed chart points into the same three parallel lists, in the same order,
    /// casting both series values to double.
    /// </summary>
    private static void MapChart(IReadOnlyList<CalculatorChartPoint> chart,
        out IList<double> primary, out IList<double> secondary, out IList<string> labels)
    {
        primary = chart.Select(p => (double)p.Primary).ToList();
        secondary = chart.Select(p => (double)p.Secondary).ToList();
        labels = chart.Select(p => p.Label).ToList();
    }
}
