/*
 * Turns account data into Polish display text: masked card numbers, money amounts in pl-PL number
 * format with an uppercase currency code, icon glyphs, balance captions and a pluralised count of
 * active cards. The methods are independent of each other, and only FormatMoney uses the shared
 * culture field.
 */
using System.Globalization;
using System.Text;
using NorlaVia.Application.Finance;

namespace NorlaVia.Desktop.Ui;

public static class AccountPresentation
{
    public static string MaskCardNumber(string cardNumber)
    {
        if (string.IsNullOrWhiteSpace(cardNumber))
        {
            return "••••";
        }

        var sb = new StringBuilder(cardNumber.Length);
        foreach (var ch in cardNumber)
        {
            // Separators are dropped first, so only significant characters count toward the last
            // four; for example, "1234-5678 9012 3456" gives "•••• 3456".
            if (!char.IsWhiteSpace(ch) && ch is not ('-' or '.' or '/' or '_'))
            {
                sb.Append(ch);
            }
        }

        // This is reached when the input held only separators, such as "--//".
        if (sb.Length == 0)
        {
            return "••••";
        }

        var value = sb.ToString();
        // Values of four characters or fewer are shown whole after the mask.
        var suffix = value.Length <= 4 ? value : value[^4..];
        return "•••• " + suffix;
    }

    public static string FormatMoney(decimal amount, string currency)
    {
        var normalizedCurrency = string.IsNullOrWhiteSpace(currency)
            ? string.Empty
            : currency.Trim().ToUpperInvariant();
        // N2 always gives two decimals with Polish grouping; for example, 1234.5 with " pln "
        // becomes "1 234,50 PLN".
        var number = amount.ToString("N2", Pl);
        return string.IsNullOrEmpty(normalizedCurrency) ? number : $"{number} {normalizedCurrency}";
    }

    /// <summary>
    /// Type codes are matched case-insensitively, and any unknown or null type gets the last glyph.
    /// </summary>
    public static string AccountIconGlyph(string type) => (type ?? string.Empty).ToUpperInvariant() switch
    {
        "CASH" => "\uE8C8",
        "BANK" => "\uE825",
        "CARD" => "\uE8C7",
        "SAVINGS" => "\uE8C8",
        "LOAN" => "\uE8C7",
        _ => "\uE8B7"
    };

    public static string BalanceContext(FinancialAccountListItem account)
    {
        var isNegative = account.Balance < 0;
        var isLiability = string.Equals(account.Type, "CARD", StringComparison.OrdinalIgnoreCase)
            || string.Equals(account.Type, "LOAN", StringComparison.OrdinalIgnoreCase);

        // The liability caption applies only when the balance is negative and the type is CARD or
        // LOAN; a positive card balance still reads as available funds.
        return isNegative && isLiability
            ? "Wykorzystane środki"
            : "Saldo dostępne";
    }

    public static string BalanceBaseContext(FinancialAccountListItem account)
    {
        var accountCurrency = (account.Currency ?? string.Empty).Trim();
        var baseCurrency = (account.OrgCurrency ?? string.Empty).Trim();

        // The rate caption needs both a currency mismatch and a rate date; differing currencies
        // without a date still fall through to the base-currency caption.
        if (!string.Equals(accountCurrency, baseCurrency, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(account.FxEffectiveDate))
        {
            return "Kurs z " + account.FxEffectiveDate;
        }

        return "Waluta bazowa";
    }

    public static string FormatActiveCardsSummary(int activeCount, int totalCount)
    {
        if (totalCount <= 0)
        {
            return "Brak przypisanych kart";
        }

        // This follows Polish plural rules: 1 is singular, numbers ending in 2 to 4 (except 12 to
        // 14) take "aktywne karty", and the rest take "aktywnych kart". For example, 22 gives "22
        // aktywne karty", while 12 or 0 gives "aktywnych kart".
        var suffix = activeCount == 1
            ? "1 aktywna karta"
            : (activeCount % 10) is >= 2 and <= 4 && activeCount % 100 is < 12 or > 14
                ? $"{activeCount} aktywne karty"
                : $"{activeCount} aktywnych kart";

        return suffix;
    }

    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");
}
