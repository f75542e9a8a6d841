namespace NorlaVia.Application.Invest;

using System.Collections.Generic;

/// <summary>
/// Zakładki kalkulatora produktów inwestycyjnych; wartości <see cref="All"/> to klucze
/// osobnego kalkulatora per produkt.
/// </summary>
public static class CalculatorTabs
{
    /// <summary>
    /// Each value is also an entry of All and a calculator key, so editing the string changes that
    /// key. Keep the strings unique so that no two tabs share a calculator.
    /// </summary>
    public const string Ppk = "PPK";

    public const string Ike = "IKE";

    public const string Ikze = "IKZE";

    public const string Oki = "OKI";

    /// <summary>
    /// This value is listed last in All, so it is the final tab.
    /// </summary>
    public const string Retirement = "RETIREMENT";

    /// <summary>Wszystkie zakładki kalkulatora.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        Ppk,
        Ike,
        Ikze,
        Oki,
        Retirement,
    ];
}

/// <summary>
/// Domyślne wartości PPK.
/// </summary>
public static class PpkDefaults
{
    /// <summary>Minimalne wynagrodzenie 2026 (tekst).</summary>
    public const string MinWage2026Text = "4806";

    /// <summary>Minimalne wynagrodzenie 2026.</summary>
    public const decimal MinWage2026 = 4806m;
}

/// <summary>Domyślne limity i stawki OKI.</summary>
public static class OkiDefaults
{
    /// <summary>Pierwszy rok OKI.</summary>
    public const int StartYear = 2027;

    /// <summary>
    /// First indexation year, three years after StartYear (2030 − 2027 = 3).
    /// </summary>
    public const int IndexationFromYear = 2030;

    /// <summary>Limit inwestycji.</summary>
    public const decimal InvestmentLimit = 100000m;

    /// <summary>Limit oszczędności.</summary>
    public const decimal SavingsLimit = 25000m;

    /// <summary>Stawka na rok 2027.</summary>
    public const decimal Rate2027Pct = 0.85m;

    /// <summary>Podatek Belki, 19%.</summary>
    public const decimal BelkaPct = 19m;

    /// <summary>Minimalna stawka.</summary>
    public const decimal MinRatePct = 0.1m;
}
