/*
 * Turns an application-layer insurance list item into a display row. From copies the fields,
 * formats the end date as yyyy-MM-dd and the premium as a pl-PL number followed by the currency,
 * and uses a dash when either value is missing. It also asks ResolveExpiry for the expiry badge
 * text and tone. StatusLabel and StatusTone are recomputed from IsActive on every read rather than
 * stored.
 */
using System.Globalization;
using NorlaVia.Application.Insurance;

namespace NorlaVia.Desktop.ViewModels;

public sealed class InsuranceRowVm
{
    public long Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string InsuranceType { get; init; } = string.Empty;
    public string TypeLabel { get; init; } = string.Empty;
    public string InsurerName { get; init; } = string.Empty;
    public string PolicyNumber { get; init; } = string.Empty;
    public string EndDateText { get; init; } = "—";
    public string PremiumText { get; init; } = "—";
    public string AssetName { get; init; } = string.Empty;
    public bool ReminderEnabled { get; init; }
    public bool IsActive { get; init; }
    public int? DaysUntilExpiry { get; init; }
    public string ExpiryBadge { get; init; } = string.Empty;
    public string ExpiryTone { get; init; } = "neutral";

    public string StatusLabel => IsActive ? "Aktywne" : "Nieaktywne";
    public string StatusTone => IsActive ? "success" : "neutral";

    public static InsuranceRowVm From(InsuranceListItem item)
    {
        var (expiryLabel, expiryTone) = ResolveExpiry(item.DaysUntilExpiry, item.IsActive);
        return new InsuranceRowVm
        {
            Id = item.Id,
            Name = item.Name,
            InsuranceType = item.InsuranceType,
            TypeLabel = item.TypeLabel,
            InsurerName = item.InsurerName,
            PolicyNumber = item.PolicyNumber,
            EndDateText = item.EndDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "—",
            PremiumText = item.PremiumAmount is { } amt
                ? $"{amt.ToString("N2", CultureInfo.GetCultureInfo("pl-PL"))} {item.Currency}"
                : "—",
            AssetName = item.AssetName,
            ReminderEnabled = item.ReminderEnabled,
            IsActive = item.IsActive,
            DaysUntilExpiry = item.DaysUntilExpiry,
            ExpiryBadge = expiryLabel,
            ExpiryTone = expiryTone,
        };
    }

    /// <summary>
    /// Inactive policies and those with no known expiry never get a badge. Otherwise the first
    /// matching arm wins: days = 5 gives the ≤ 7 days label with "danger", days = 20 gives
    /// "warning", and 31 or more gives an empty badge with "neutral".
    /// </summary>
    private static (string Label, string Tone) ResolveExpiry(int? days, bool isActive)
    {
        if (!isActive || days is null)
            return (string.Empty, "neutral");

        return days switch
        {
            < 0 => ("Wygasło", "danger"),
            0 => ("Wygasa dziś", "danger"),
            <= 7 => ("Wygasa ≤ 7 dni", "danger"),
            <= 30 => ("Wygasa ≤ 30 dni", "warning"),
            _ => (string.Empty, "neutral"),
        };
    }
}
