namespace NorlaVia.Application.Finance;

/// <summary>Częstotliwość budżetu. String DB-owy — przyszłe wartości dodają się same (bez zmiany schematu).</summary>
public static class BudgetFrequencies
{
    /// <summary>
    /// These strings are stored values. Renaming one would stop it matching rows that already hold
    /// the old text.
    /// </summary>
    public const string Monthly = "MONTHLY";
    public const string Quarterly = "QUARTERLY";
    public const string Yearly = "YEARLY";
    public const string Custom = "CUSTOM";

    /// <summary>
    /// A new frequency constant must also be added here, or it will be missing from All.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Monthly, Quarterly, Yearly, Custom];
}

/// <summary>
/// Jak dzielimy kwotę budżetu, gdy nie jest ona wprost przypisana do konkretnych miesięcy okresu
/// (opcja "rozbij na miesiące"). Gdy kwota jest per-miesiąc (miesięczny plan), ten wybór
/// nie ma znaczenia.
/// </summary>
public static class BudgetDistributions
{
    /// <summary>Pełna kwota liczona w każdym miesiącu (domyślne zachowanie; jak "trwały override").</summary>
    public const string Full = "FULL";
    /// <summary>Kwota/liczba miesięcy w każdym miesiącu.</summary>
    public const string Equal = "EQUAL";
    /// <summary>Kwota rozbita na 12 miesięcy.</summary>
    public const string Spread12 = "SPREAD12";

    /// <summary>
    /// Worked example for 1200 over a 3-month period: Full gives 1200 in each month, Equal gives
    /// 400, Spread12 gives 1200/12 = 100. A new distribution must be added here too.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Full, Equal, Spread12];
}

/// <summary>Wiersz Plan vs Wykonanie — dla 1 kategorii × miesiąc.</summary>
public sealed record BudgetMonthRow(
    int CategoryId,
    string CategoryName,
    int ParentId,
    string Kind,
    decimal Manual,
    decimal FromRules,
    decimal Planned,
    decimal Actual,
    decimal Remaining,
    long? BudgetId,
    DateOnly? PaymentDate,
    IReadOnlyList<CurrencyAmount>? ActualByCurrency = null);

/// <summary>Suma per waluta. Analiza zawsze per waluta, bez przeliczania.</summary>
public sealed record CurrencyAmount(string Currency, decimal Amount);

/// <summary>Sumy nagłówkowe miesiąca planu (top-level Przychody/Wydatki).</summary>
public sealed record BudgetMonthTotals(
    decimal IncomePlanned, decimal IncomeActual,
    decimal ExpensePlanned, decimal ExpenseActual);
