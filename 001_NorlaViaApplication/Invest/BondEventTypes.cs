/*
 * Defines the bond event type codes, the subset offered as selectable types, and Polish labels for
 * every code including the buy order.
 */
namespace NorlaVia.Application.Invest;

public static class BondEventTypes
{
    public const string OrderBuy = "ORDER_BUY";
    public const string BuyExec = "BUY_EXEC";
    public const string RedeemEarlyQty = "REDEEM_EARLY_QTY";
    public const string RedeemMaturityQty = "REDEEM_MATURITY_QTY";
    public const string RedeemEarlyPrincipal = "REDEEM_EARLY_PRINCIPAL";
    public const string RedeemMaturityPrincipal = "REDEEM_MATURITY_PRINCIPAL";
    public const string Interest = "INTEREST";
    public const string InterestAccrual = "INTEREST_ACCRUAL";
    public const string TaxWithholding = "TAX_WITHHOLDING";
    public const string Payout = "PAYOUT";
    public const string Fee = "FEE";
    public const string Other = "OTHER";

    /// <summary>
    /// Omits OrderBuy, which still has a label below, so code that enumerates All never yields it,
    /// while stored ORDER_BUY events still resolve a label.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        BuyExec, RedeemEarlyQty, RedeemMaturityQty, RedeemEarlyPrincipal, RedeemMaturityPrincipal,
        Interest, InterestAccrual, TaxWithholding, Payout, Fee, Other
    ];

    /// <summary>
    /// Uses the default ordinal, case-sensitive comparer and has no Label helper, so callers must
    /// pass exact upper-case codes; the Qty and Principal variants of each redemption carry
    /// separate labels.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Labels = new Dictionary<string, string>
    {
        [OrderBuy] = "Dyspozycja zakupu",
        [BuyExec] = "Zakup papierów",
        [RedeemEarlyQty] = "Dyspozycja przedterminowego wykupu",
        [RedeemMaturityQty] = "Wykup papierów (liczba)",
        [RedeemEarlyPrincipal] = "Przedterminowy wykup",
        [RedeemMaturityPrincipal] = "Wykup — kapitał",
        [Interest] = "Odsetki",
        [InterestAccrual] = "Naliczenie odsetek",
        [TaxWithholding] = "Podatek",
        [Payout] = "Wypłata przelewem",
        [Fee] = "Opłata",
        [Other] = "Inne"
    };
}
