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
