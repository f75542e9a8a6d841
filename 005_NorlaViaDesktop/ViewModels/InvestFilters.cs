namespace NorlaVia.Desktop.ViewModels;

// Filtry list zakładki Inwestycje; nazwy wartości są kluczami opcji filtrów (Enum.TryParse).

public enum InvestPortfolioStatusFilter
{
    All,
    Active,
    Inactive
}

public enum InvestInstrumentActivityFilter
{
    /// <summary>
    /// Active is listed first, so the default value of this filter is Active, while every other
    /// filter here defaults to All.
    /// </summary>
    Active,
    All,
    Inactive
}

public enum InvestTxnSideFilter
{
    All,
    Buy,
    Sell
}

public enum InvestCashTypeFilter
{
    All,
    Deposit,
    Withdraw
}

public enum InvestPerformanceStatusFilter
{
    All,
    Open,
    Closed
}

/// <summary>Klucz opcji „wszystkie” filtrów okresu (transakcje, dywidendy, gotówka).</summary>
internal static class InvestPeriodOptions
{
    /// <summary>
    /// The transaction and cash period key setters fall back to this same literal when given null.
    /// </summary>
    public const string AllKey = "all";
}

/// <summary>Pozycja „wszystkie” list rynków i walut filtra instrumentów (pusty ciąg).</summary>
internal static class InvestInstrumentListOptions
{
    public const string AllSelection = "";
}
