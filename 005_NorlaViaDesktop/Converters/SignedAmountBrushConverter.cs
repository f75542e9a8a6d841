/*
 * Colours a bound amount by its sign. The value is converted to decimal, UiTone.FromSigned picks
 * the tone, and the non-soft brush for that tone comes from SemanticBrushConverter.Resolve.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using NorlaVia.Desktop.Ui;

namespace NorlaVia.Desktop.Converters;

public sealed class SignedAmountBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // NaN becomes 0, and magnitudes of 1e28 or more are replaced by their sign (±1), because
        // the cast to decimal would overflow past decimal's range. Strings are parsed first with
        // the binding culture and then invariant, and unparseable strings or other types count as
        // 0.
        var amount = value switch
        {
            decimal d => d,
            double d => double.IsNaN(d) ? 0m : (Math.Abs(d) < 1e28 ? (decimal)d : Math.Sign(d)),
            float f => float.IsNaN(f) ? 0m : (Math.Abs(f) < 1e28f ? (decimal)f : Math.Sign(f)),
            int i => i,
            long l => l,
            string s when decimal.TryParse(s, NumberStyles.Any, culture, out var parsed) => parsed,
            string s when decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => 0m
        };

        var tone = UiTone.FromSigned(amount);
        return SemanticBrushConverter.Resolve(tone);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
