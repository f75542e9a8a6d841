/*
 * Classifies investment account type codes into feature flags: which tax-wrapper tools apply,
 * whether the account is valued manually or holds bonds, and whether prices can be refreshed. Most
 * checks go through Canonical, which trims, upper-cases and turns underscores into hyphens before
 * matching against All. IsTaxFreeWrapper, IsManualValuation, IsBondPortfolio and
 * IsEquityRefreshable only trim and upper-case. Null input throws from Trim in every method.
 */
namespace NorlaVia.Application.Invest;

public static class InvestAccountTypes
{
    public const string Broker = "BROKER";
    public const string Ike = "IKE";
    public const string Ikze = "IKZE";
    public const string Obligacje = "OBLIGACJE";
    public const string Ppk = "PPK";
    public const string Ofe = "OFE";
    public const string IkzeJdg = "IKZE-JDG";
    public const string Oipe = "OIPE";
    public const string Crypto = "CRYPTO";

    public static readonly IReadOnlyList<string> All =
    [
        Broker, Ike, Ikze, Obligacje, Ppk, Ofe, IkzeJdg, Oipe, Crypto
    ];

    public static readonly IReadOnlyList<string> EquityEditable = [Broker, Ike, Ikze];

    /// <summary>Wartość z ręcznej korekty — bez cen rynkowych i ręcznych pozycji.</summary>
    public static readonly IReadOnlyList<string> ManualValuation = [Ppk, Ofe];

    public static bool IsTaxFreeWrapper(string accountType)
    {
        var t = accountType.Trim().ToUpperInvariant();
        // Lists "IKZE_JDG" by hand because this check skips Canonical and so never converts the
        // underscore.
        return t is Ike or Ikze or IkzeJdg or "IKZE_JDG" or Oipe;
    }

    public static bool HasContributionLimits(string accountType) =>
        Canonical(accountType) is Ike or Oipe;

    public static bool HasPitSettlement(string accountType) =>
        Canonical(accountType) is Ikze or IkzeJdg;

    public static bool HasBelkaLedger(string accountType) =>
        string.Equals(Canonical(accountType), Broker, StringComparison.Ordinal);

    public static bool HasWithdrawalSimulator(string accountType) =>
        Canonical(accountType) is Ike or Ikze or IkzeJdg or Oipe;

    /// <summary>
    /// True for IKE, IKZE, IKZE-JDG, OIPE and BROKER; false for OBLIGACJE, PPK, OFE, CRYPTO and
    /// unknown codes.
    /// </summary>
    public static bool HasTaxWrapperOverlay(string accountType) =>
        HasContributionLimits(accountType) || HasPitSettlement(accountType)
        || HasBelkaLedger(accountType) || HasWithdrawalSimulator(accountType);

    public static bool IsManualValuation(string accountType)
    {
        var t = accountType.Trim().ToUpperInvariant();
        return t is Ppk or Ofe;
    }

    public static bool IsBondPortfolio(string accountType) =>
        accountType.Trim().ToUpperInvariant() == Obligacje;

    /// <summary>Obligacje, PPK i OFE mają własne zakładki — bez ręcznych pozycji w Broker/IKE/IKZE.</summary>
    public static bool IsEquityRefreshable(string accountType)
    {
        var t = accountType.Trim().ToUpperInvariant();
        // Excludes only those three, so CRYPTO and any unknown code count as refreshable.
        return t is not (Obligacje or Ppk or Ofe);
    }

    public static string Canonical(string accountType)
    {
        var normalized = accountType.Trim().ToUpperInvariant().Replace('_', '-');
        // Example: " ikze_jdg " becomes "IKZE-JDG" and matches; an unknown code comes back
        // normalized rather than null.
        return All.FirstOrDefault(t => string.Equals(t, normalized, StringComparison.OrdinalIgnoreCase)) ?? normalized;
    }
}
