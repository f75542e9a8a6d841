/*
 * Turns application-layer list items for dividends, cash movements, valuations and positions into
 * display rows whose text and tone strings are worked out once, at construction. Cash rows go from
 * the public constructor or Create, through DescribeNote and InvestCashNoteFormatter.Describe,
 * into a private constructor that splits the returned tuple into FriendlyNote and TechnicalRef.
 * Position rows have one constructor for ordinary holdings and one for bonds, and both fill the
 * same read-only properties. Bond rows use nominal value where ordinary rows use price data.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Invest;
using NorlaVia.Desktop.Ui;

namespace NorlaVia.Desktop.ViewModels;

public sealed partial class InvestViewModel : ObservableObject
{
    public sealed partial record DivRowVm
    {
        /// <summary>
        /// Initialised from the record's positional Currency parameter, so the property below keeps
        /// that value unless an init accessor or with-expression replaces it.
        /// </summary>
        private string _currency = Currency;

        /// <summary>
        /// Replaces the generated positional property with one backed by _currency, keeping the
        /// same init-only behaviour.
        /// </summary>
        public string Currency
        {
            get => _currency;
            init => _currency = value;
        }

        /// <summary>
        /// A blank or whitespace instrument name falls back to the symbol, so the name column shows
        /// the symbol instead of an empty cell.
        /// </summary>
        public DivRowVm(InvestDividendListItem d)
            : this(d.Id, d.PortfolioId, d.PortfolioName, d.InstrumentId, d.Symbol, string.IsNullOrWhiteSpace(d.InstrumentName) ? d.Symbol : d.InstrumentName,
                d.PayDate, d.Gross, d.Tax, d.Net, d.Currency)
        {
        }

        public string DateText => InvestCashNoteFormatter.FormatPolishDate(PayDate);
        /// <summary>
        /// The " PLN" suffix is fixed text appended after N2 formatting.
        /// </summary>
        public string NetText => Net.ToString("N2", Pl) + " PLN";
        /// <summary>
        /// The tone follows the sign of Net, so a negative net gets a different tone from a
        /// positive one.
        /// </summary>
        public string NetTone => UiTone.FromSigned(Net);
    }

    public sealed record CashRowVm(
        long Id,
        int PortfolioId,
        string PortfolioName,
        DateOnly MovementDate,
        string MovementType,
        decimal Amount,
        string Currency,
        string Note,
        bool IsAuto,
        string FriendlyNote,
        string? TechnicalRef)
    {
        /// <summary>
        /// Passes null for both lookup dictionaries, so the note is described without resolving
        /// transaction or dividend ids; Create is the path that supplies them.
        /// </summary>
        public CashRowVm(InvestCashListItem c)
            : this(
                c.Id,
                c.PortfolioId,
                c.PortfolioName,
                c.MovementDate,
                c.MovementType,
                c.Amount,
                c.Currency,
                c.Note,
                c.IsAuto,
                DescribeNote(c.Note, c.MovementType, null, null))
        {
        }

        /// <summary>
        /// Builds the same row as the list-item constructor, but the lookups let the formatter use
        /// transaction type, portfolio and symbol data for the friendly note.
        /// </summary>
        public static CashRowVm Create(
            InvestCashListItem c,
            IReadOnlyDictionary<long, (string Type, long PortfolioId, string Symbol)>? transactionsById,
            IReadOnlyDictionary<long, string>? dividendSymbolsById)
        {
            return new CashRowVm(
                c.Id,
                c.PortfolioId,
                c.PortfolioName,
                c.MovementDate,
                c.MovementType,
                c.Amount,
                c.Currency,
                c.Note,
                c.IsAuto,
                DescribeNote(c.Note, c.MovementType, transactionsById, dividendSymbolsById));
        }

        /// <summary>
        /// The other constructors pass DescribeNote's tuple as the last argument, which selects
        /// this overload; it then unpacks the tuple into the primary constructor's last two
        /// parameters.
        /// </summary>
        private CashRowVm(
            long id,
            int portfolioId,
            string portfolioName,
            DateOnly movementDate,
            string movementType,
            decimal amount,
            string currency,
            string note,
            bool isAuto,
            (string FriendlyNote, string? TechnicalRef) described)
            : this(id, portfolioId, portfolioName, movementDate, movementType, amount, currency, note, isAuto, described.FriendlyNote, described.TechnicalRef)
        {
        }

        private static (string FriendlyNote, string? TechnicalRef) DescribeNote(
            string? note,
            string movementType,
            IReadOnlyDictionary<long, (string Type, long PortfolioId, string Symbol)>? transactionsById,
            IReadOnlyDictionary<long, string>? dividendSymbolsById)
        {
            return InvestCashNoteFormatter.Describe(note, movementType, transactionsById, dividendSymbolsById);
        }

        public string DateText => InvestCashNoteFormatter.FormatPolishDate(MovementDate);
        /// <summary>
        /// The sign comes from the movement type rather than from the stored Amount, and AmountTone
        /// uses the same signed value, so text and colour agree.
        /// </summary>
        public string AmountText => InvestCashNoteFormatter.FormatSignedAmount(MovementType, Amount);
        public string AmountTone => UiTone.FromSigned(InvestCashNoteFormatter.SignedAmount(MovementType, Amount));
        public string MovementTypeLabel => InvestCashTypes.Label(MovementType);
        /// <summary>
        /// The check ignores case, so "deposit" and "DEPOSIT" both count.
        /// </summary>
        public bool IsDeposit => string.Equals(MovementType, "DEPOSIT", StringComparison.OrdinalIgnoreCase);
        public string SourceLabel => InvestCashNoteFormatter.SourceLabel(IsAuto);
        public string AutoText => IsAuto ? "Automatyczne" : string.Empty;

        /// <summary>
        /// With FriendlyNote "Zakup" and TechnicalRef "tx 12", the name is "Zakup (tx 12)"; a blank
        /// TechnicalRef leaves only the friendly note.
        /// </summary>
        public string NoteAccessibilityName =>
            string.IsNullOrWhiteSpace(TechnicalRef) ? FriendlyNote : $"{FriendlyNote} ({TechnicalRef})";
    }

    public sealed record ValRowVm(int Id, int PortfolioId, string PortfolioName, string YearMonth, decimal ValueAmount, string Note)
    {
        public ValRowVm(InvestValuationListItem v) : this(v.Id, v.PortfolioId, v.PortfolioName, v.YearMonth, v.ValueAmount, v.Note)
        {
        }

        /// <summary>
        /// Formatted with N2 and no currency suffix, unlike the dividend NetText.
        /// </summary>
        public string ValueText => ValueAmount.ToString("N2", Pl);
    }
    public sealed partial class PositionRowVm : ObservableObject
    {
        private bool _isSelected;

        public string AlertBadgeText { get; private set; } = string.Empty;

        /// <summary>
        /// A missing LastPrice, MarketValue or UnrealizedPl shows "—" and gets a neutral tone
        /// instead of a zero.
        /// </summary>
        public PositionRowVm(InvestPositionRow p)
        {
            InstrumentId = p.InstrumentId; IsBond = false; Symbol = p.Symbol; InstrumentName = string.IsNullOrWhiteSpace(p.InstrumentName) ? p.Symbol : p.InstrumentName;
            QtyText = p.Quantity.ToString(Inv); AvgCost = p.AvgCost; LastPrice = p.LastPrice;
            AvgText = p.AvgCost.ToString("N2", Pl);
            // With LastPrice 105 and AvgCost 100, the tone comes from +5; with no price, it is
            // "neutral".
            AvgTone = p.LastPrice is { } lp ? UiTone.FromSigned(lp - p.AvgCost) : "neutral";
            PriceText = p.LastPrice?.ToString("N2", Pl) ?? "—"; ValueAmount = p.MarketValue;
            MvText = p.MarketValue is { } mv ? Money(mv) : "—"; UplText = p.UnrealizedPl is { } u ? MoneySigned(u) : "—";
            UplTone = p.UnrealizedPl is { } uv ? UiTone.FromSigned(uv) : "neutral";
            NominalValue = p.CostBasis; CurrentValue = p.MarketValue;
        }

        /// <summary>
        /// Prefers BondCode over Symbol. When a series is present, it is appended to the name after
        /// a middle dot.
        /// </summary>
        public PositionRowVm(BondPositionRow p)
        {
            InstrumentId = p.InstrumentId; IsBond = true; Symbol = string.IsNullOrWhiteSpace(p.BondCode) ? p.Symbol : p.BondCode;
            InstrumentName = string.IsNullOrWhiteSpace(p.BondSeries) ? p.Symbol : $"{p.Symbol} · seria {p.BondSeries}";
            // Bonds use a fixed average of 100 and have no market price.
            QtyText = p.Qty.ToString(Inv); AvgCost = 100m; LastPrice = null;
            AvgText = "100"; AvgTone = "neutral"; NominalValue = p.NominalValue; CurrentValue = p.CurrentValue;
            // Fallback order: CurrentValue, then NominalValue if it is nonzero, else null. With
            // CurrentValue null and NominalValue 1000, ValueAmount is 1000; if NominalValue were
            // 0, MvText would be "—".
            ValueAmount = p.CurrentValue ?? (p.NominalValue != 0 ? p.NominalValue : null);
            // The price column for a bond shows its total nominal value, not a per-unit price.
            PriceText = p.NominalValue != 0 ? Money(p.NominalValue) : "—";
            MvText = ValueAmount is { } eff ? Money(eff) : "—";
            UplText = p.UnrealizedPl is { } up ? MoneySigned(up) : "—";
            UplTone = p.UnrealizedPl is { } upv ? UiTone.FromSigned(upv) : "neutral";
        }

        public int InstrumentId { get; }
        public bool IsBond { get; }
        public string Symbol { get; }
        public string InstrumentName { get; }
        public string QtyText { get; }
        public decimal AvgCost { get; }
        public decimal? LastPrice { get; }
        public string AvgText { get; }
        public string AvgTone { get; }
        public string PriceText { get; }
        public string MvText { get; }
        public string UplText { get; }
        public string UplTone { get; }
        public decimal NominalValue { get; }
        public decimal? CurrentValue { get; }
        public decimal? ValueAmount { get; }
        /// <summary>
        /// Neither constructor sets these, so they start as false and null, and only code inside
        /// this class can change them.
        /// </summary>
        public bool IsAlertBreached { get; private set; }
        public decimal? EffectiveDropPct { get; private set; }
        public decimal? DropFromAvgPct { get; private set; }
        /// <summary>
        /// Bond rows never show the badge, even when IsAlertBreached is true.
        /// </summary>
        public bool ShowAlertBadge => !IsBond && IsAlertBreached;
        /// <summary>
        /// Stays at the dash placeholder until code inside the class assigns a share.
        /// </summary>
        private string _shareText = "—";
        public string ShareText => _shareText;
    }
}
