/*
 * Defines the row and option records that the Invest view model binds to lists and pickers: chart
 * range options, price series scope options, instrument rows and transaction rows. Each row record
 * can be built positionally or from a list item returned by the application layer. Display
 * properties are computed on every read from the stored values, formatting amounts with Pl and
 * quantities with Inv.
 */
using System;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Invest;
using NorlaVia.Desktop;
using NorlaVia.Desktop.Controls;
using Microsoft.Data.Sqlite;

namespace NorlaVia.Desktop.ViewModels
{
    /// <summary>Moduł Invest: portfele, instrumenty, transakcje.</summary>
    public sealed partial class InvestViewModel : ObservableObject
    {
        /// <summary>Opcja zakresu wykresu wartości portfela.</summary>
        public sealed record RangeOptionVm(string Value, string Label)
        {
            /// <summary>
            /// Returning Label means any control that falls back to ToString shows the label
            /// instead of the record's generated text containing Value.
            /// </summary>
            public override string ToString() => Label;
        }

        /// <summary>Opcja zakresu serii cenowej instrumentu (Stooq batch).</summary>
        public sealed record TimeseriesScopeOptionVm(string Value, string Label)
        {
            public override string ToString() => Label;
        }

        public sealed partial record WithdrawalYearRowVm;

        public sealed record InstrumentRowVm(
            int Id,
            string Symbol,
            string Name,
            string Market,
            string Currency,
            string? StooqTicker,
            bool Active)
        {
            /// <summary>
            /// Copies every field of the list item unchanged; a blank name is handled later by
            /// DisplayName rather than here.
            /// </summary>
            public InstrumentRowVm(InvestInstrumentListItem i)
                : this(i.Id, i.Symbol, i.Name, i.Market, i.Currency, i.StooqTicker, i.Active)
            {
            }

            /// <summary>
            /// Blank or whitespace Name falls back to Symbol, e.g. Name " " with Symbol "PKO"
            /// displays "PKO".
            /// </summary>
            public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Symbol : Name;

            public string ActiveText => Active ? "Tak" : "Nie";

            public string ActiveLabel => Active ? "Aktywny" : "Nieaktywny";

            public string ActiveTone => Active ? "success" : "neutral";

            public string StatusAccessibilityName => ActiveLabel;
        }

        public sealed record TxnRowVm(
            long Id,
            int PortfolioId,
            string PortfolioName,
            int InstrumentId,
            string Symbol,
            string InstrumentName,
            string Side,
            DateOnly TradeDate,
            long Qty,
            decimal Price,
            decimal Fee,
            string Currency)
        {
            /// <summary>
            /// A blank InstrumentName is replaced with Symbol at construction, so rows built from a
            /// list item show a blank name only if Symbol is blank too.
            /// </summary>
            public TxnRowVm(InvestTransactionListItem t)
                : this(
                    t.Id,
                    t.PortfolioId,
                    t.PortfolioName,
                    t.InstrumentId,
                    t.Symbol,
                    string.IsNullOrWhiteSpace(t.InstrumentName) ? t.Symbol : t.InstrumentName,
                    t.Side,
                    t.TradeDate,
                    t.Qty,
                    t.Price,
                    t.Fee,
                    t.Currency)
            {
            }

            public string DateText =>
                InvestCashNoteFormatter.FormatPolishDate(TradeDate);
            /// <summary>
            /// Four decimal places, then the currency code after a space.
            /// </summary>
            public string PriceText => Price.ToString("N4", Pl) + " " + Currency;
            public string FeeText => Fee.ToString("N4", Pl) + " " + Currency;
            /// <summary>
            /// A buy counts the fee as extra cost and a sell deducts it from proceeds: 10 units at
            /// 25.5 with fee 3 give 258 for a buy and 252 for a sell.
            /// </summary>
            public decimal TransactionValue => IsBuy
                ? Qty * Price + Fee
                : Qty * Price - Fee;
            public string ValueText => TransactionValue.ToString("N4", Pl) + " " + Currency;
            public string QtyText => Qty.ToString(Inv);
            public string SideLabel => InvestTxnSides.Label(Side);
            /// <summary>
            /// The comparison ignores case, so "buy" also counts as a buy; any other side string,
            /// empty included, takes the sell branch of TransactionValue.
            /// </summary>
            public bool IsBuy => string.Equals(Side, "BUY", StringComparison.OrdinalIgnoreCase);
            public string SideAccessibilityName => SideLabel;
        }

        public sealed partial record DivRowVm(
            long Id,
            int PortfolioId,
            string PortfolioName,
            int InstrumentId,
            string Symbol,
            string InstrumentName,
            DateOnly PayDate,
            decimal Gross,
            decimal Tax,
            decimal Net,
            string Currency);
    }
}
