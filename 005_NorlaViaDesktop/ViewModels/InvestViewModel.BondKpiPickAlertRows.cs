/*
 * Display-row types for the investment view, each built from an application-layer item and holding
 * ready-made text for binding. Import batch rows add a local timestamp, a stats string and a
 * Polish status label. KPI rows format six amounts and can act as a totals line. The pick records
 * pair an id with a label, and loss alert rows copy their ids and precompute price, drop and
 * threshold texts.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorlaVia.Desktop.ViewModels;

public sealed partial class InvestViewModel : ObservableObject
{
    public sealed partial record BondImportBatchRowVm
    {
        public BondImportBatchRowVm(NorlaVia.Application.Invest.BondImportBatchItem b)
            : this(b.Id, b.PortfolioId, b.SourceFilename, b.ImportedAt, b.RowsTotal, b.RowsInserted, b.RowsSkipped,
                b.RowsCancelled, b.Status, b.ErrorMessage)
        {
        }

        /// <summary>
        /// Converted to local time before formatting, so the list shows the user's clock rather
        /// than the stored value.
        /// </summary>
        public string ImportedAtText => ImportedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", Inv);

        /// <summary>
        /// Shows inserted/skipped/cancelled against the total: 8 inserted, 1 skipped, 0 cancelled
        /// of 9 gives "8/1/0 (Σ 9)".
        /// </summary>
        public string StatsText => $"{RowsInserted}/{RowsSkipped}/{RowsCancelled} (Σ {RowsTotal})";

        /// <summary>
        /// Trimming and upper-casing let " done " or "Ok" match. A status outside these groups is
        /// shown as the raw, untrimmed Status.
        /// </summary>
        public string StatusLabel => Status.Trim().ToUpperInvariant() switch
        {
            "DONE" or "COMPLETED" or "SUCCESS" or "OK" => "Gotowe",
            "ERROR" or "FAILED" => "Błąd",
            "PENDING" or "RUNNING" => "W toku",
            "PARTIAL" => "Częściowy",
            _ => Status
        };
    }

    public sealed record BondKpiRowVm(
        int InstrumentId,
        string BondCode,
        string Symbol,
        string BoughtText,
        string RedeemedText,
        string InterestText,
        string PayoutText,
        string TaxText,
        string FeeText)
    {
        /// <summary>
        /// With isTotals the code becomes "SUMA" and the symbol is blanked, while InstrumentId and
        /// the amounts still come from r, so one row type also serves as the totals line.
        /// </summary>
        public BondKpiRowVm(NorlaVia.Application.Invest.BondKpiRow r, bool isTotals = false)
            : this(r.InstrumentId,
                isTotals ? "SUMA" : r.BondCode,
                isTotals ? "" : r.Symbol,
                r.BoughtValue.ToString("N2", Pl),
                r.RedeemedValue.ToString("N2", Pl),
                r.InterestValue.ToString("N2", Pl),
                r.PayoutValue.ToString("N2", Pl),
                r.TaxValue.ToString("N2", Pl),
                r.FeeValue.ToString("N2", Pl))
        {
        }
    }

    public sealed record PortfolioPickVm(int Id, string Label);

    public sealed record InstrumentPickVm(int Id, string Label);

    public sealed record CodeLabelVm(string Value, string Label);

    public sealed record BondInstrumentPickVm(int Id, string Label)
    {
        /// <summary>
        /// BondCode leads the label when non-blank, otherwise Symbol. A null Name falls back to
        /// Symbol, so Symbol "X" with no code or name yields "X — X".
        /// </summary>
        public BondInstrumentPickVm(NorlaVia.Application.Invest.BondInstrumentOption o)
            : this(o.Id, string.IsNullOrWhiteSpace(o.BondCode)
                ? $"{o.Symbol} — {o.Name ?? o.Symbol}"
                : $"{o.BondCode} — {o.Name ?? o.Symbol}")
        {
        }
    }

    public sealed class PositionLossAlertRowVm
    {
        public PositionLossAlertRowVm(NorlaVia.Application.Invest.PositionLossAlertItem item)
        {
            PortfolioId = item.PortfolioId;
            InstrumentId = item.InstrumentId;
            PortfolioName = item.PortfolioName;
            Symbol = item.Symbol;
            InstrumentName = item.InstrumentName;
            AvgCostText = item.AvgCost.ToString("N2", Pl);
            LastPriceText = item.LastPrice.ToString("N2", Pl);
            // The minus sign is added here, so DropPctFromAvg is shown as a magnitude with one
            // decimal place.
            DropText = "−" + item.DropPctFromAvg.ToString("N1", Pl) + "%";
            ThresholdText = item.ThresholdPct.ToString("N0", Pl) + "%";
            // Reuses the already formatted price texts, so it must stay after the lines that set
            // them.
            SummaryText = $"{item.PortfolioName} · średnia {AvgCostText} → kurs {LastPriceText}";
        }

        public int PortfolioId { get; }
        public int InstrumentId { get; }
        public string PortfolioName { get; }
        public string Symbol { get; }
        public string? InstrumentName { get; }
        public string AvgCostText { get; }
        public string LastPriceText { get; }
        public string DropText { get; }
        public string ThresholdText { get; }
        public string SummaryText { get; }
    }
}
