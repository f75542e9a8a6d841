/*
 * Bundles the choice lists for a form: account types, transaction sides, cash types, portfolios
 * and instruments.
 */
namespace NorlaVia.Application.Invest;

public sealed record InvestFormOptions(
    IReadOnlyList<string> AccountTypes,
    IReadOnlyList<string> TxnSides,
    IReadOnlyList<string> CashTypes,
    IReadOnlyList<InvestPortfolioListItem> Portfolios,
    IReadOnlyList<InvestInstrumentListItem> Instruments);
