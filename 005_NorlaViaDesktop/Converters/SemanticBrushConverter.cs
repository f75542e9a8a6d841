/*
 * Turns a bound tone or severity word into a brush from application resources. Convert normalizes
 * the value with NormalizeTone, and Resolve then picks a full brush, or the soft variant when the
 * parameter is "Soft" in any case. Both helpers are internal and reused by
 * SignedAmountBrushConverter. Conversion back is not supported.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using NorlaVia.Desktop.Ui;

namespace NorlaVia.Desktop.Converters;

public sealed class SemanticBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var tone = NormalizeTone(value?.ToString());
        var soft = parameter is string useSoft
                   && useSoft.Equals("Soft", StringComparison.OrdinalIgnoreCase);
        return Resolve(tone, soft);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }

    /// <summary>
    /// Blank input gives "neutral" and the five known tones pass through. high/critical, medium and
    /// low map onto tones, and any other word is lower-cased, trimmed and handed to
    /// UiTone.FromSeverity.
    /// </summary>
    internal static string NormalizeTone(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "neutral";

        var normalized = raw.Trim().ToLowerInvariant();
        return normalized switch
        {
            "success" or "warning" or "neutral" or "danger" or "info" => normalized,
            "high" or "critical" => "danger",
            "medium" => "warning",
            "low" => "info",
            _ => UiTone.FromSeverity(normalized)
        };
    }

    /// <summary>
    /// Without a running Application this returns gray. Neutral and unrecognised tones use the text
    /// brush, or the muted panel brush when soft, and a missing key or a non-brush resource also
    /// yields gray.
    /// </summary>
    internal static Brush Resolve(string tone, bool soft = false)
    {
        var dict = System.Windows.Application.Current?.Resources;
        if (dict is null)
            return Brushes.Gray;

        var key = tone switch
        {
            "success" when !soft => "SuccessBrush",
            "success"            => "SuccessSoftBrush",
            "warning" when !soft => "WarningBrush",
            "warning"            => "WarningSoftBrush",
            "danger" when !soft  => "DangerBrush",
            "danger"             => "DangerSoftBrush",
            "info" when !soft    => "InfoBrush",
            "info"               => "InfoSoftBrush",
            _ when !soft         => "TextPrimaryBrush",
            _                    => "MutedPanelBrush",
        };

        return dict[key] as Brush ?? Brushes.Gray;
    }
}
