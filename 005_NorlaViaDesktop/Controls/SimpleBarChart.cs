/*
 * Draws a grouped income/expense bar chart on a Canvas by rebuilding all of its children from
 * scratch. Every property change, size change and visibility change calls Redraw, which clears the
 * canvas and lays everything out again from ActualWidth and ActualHeight, so nothing carries over
 * between draws. Bars are scaled against the largest absolute value in either series. The y-axis
 * has five gridlines, month labels are thinned when slots get narrow, and a legend and hint row
 * sit at the bottom. Tooltip amounts and axis numbers use Polish number formatting.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace NorlaVia.Desktop.Controls;

public sealed class SimpleBarChart : Canvas
{
    /// <summary>
    /// Fixed culture for axis labels and tooltip amounts, so the output does not depend on the
    /// thread culture.
    /// </summary>
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    /// <summary>
    /// Labels are matched to bar slots by index only; the slot count comes from the value lists, so
    /// missing labels leave slots unlabelled and extra labels are ignored.
    /// </summary>
    public static readonly DependencyProperty LabelsProperty =
        DependencyProperty.Register(nameof(Labels), typeof(IList<string>), typeof(SimpleBarChart),
            new PropertyMetadata(null, OnDataChanged));

    public static readonly DependencyProperty IncomeValuesProperty =
        DependencyProperty.Register(nameof(IncomeValues), typeof(IList<double>), typeof(SimpleBarChart),
            new PropertyMetadata(null, OnDataChanged));

    public static readonly DependencyProperty ExpenseValuesProperty =
        DependencyProperty.Register(nameof(ExpenseValues), typeof(IList<double>), typeof(SimpleBarChart),
            new PropertyMetadata(null, OnDataChanged));

    /// <summary>
    /// The default brush instances are created once per registration and shared by every chart that
    /// does not set its own.
    /// </summary>
    public static readonly DependencyProperty IncomeBrushProperty =
        DependencyProperty.Register(nameof(IncomeBrush), typeof(Brush), typeof(SimpleBarChart),
            new PropertyMetadata(new SolidColorBrush(Color.FromRgb(0x0B, 0x8F, 0x71)), OnDataChanged));

    public static readonly DependencyProperty ExpenseBrushProperty =
        DependencyProperty.Register(nameof(ExpenseBrush), typeof(Brush), typeof(SimpleBarChart),
            new PropertyMetadata(new SolidColorBrush(Color.FromRgb(0xDC, 0x35, 0x45)), OnDataChanged));

    /// <summary>
    /// Currency is trimmed and upper-cased at draw time, and a blank value falls back to "PLN".
    /// </summary>
    public static readonly DependencyProperty CurrencyProperty =
        DependencyProperty.Register(nameof(Currency), typeof(string), typeof(SimpleBarChart),
            new PropertyMetadata("PLN", OnDataChanged));

    public SimpleBarChart()
    {
        // Redraws when shown or hidden, so the drawing matches the size and data current at that
        // moment.
        IsVisibleChanged += (_, _) => Redraw();
    }

    public IList<string>? Labels
    {
        get => (IList<string>?)GetValue(LabelsProperty);
        set => SetValue(LabelsProperty, value);
    }

    public IList<double>? IncomeValues
    {
        get => (IList<double>?)GetValue(IncomeValuesProperty);
        set => SetValue(IncomeValuesProperty, value);
    }

    public IList<double>? ExpenseValues
    {
        get => (IList<double>?)GetValue(ExpenseValuesProperty);
        set => SetValue(ExpenseValuesProperty, value);
    }

    public Brush? IncomeBrush
    {
        get => (Brush?)GetValue(IncomeBrushProperty);
        set => SetValue(IncomeBrushProperty, value);
    }

    public Brush? ExpenseBrush
    {
        get => (Brush?)GetValue(ExpenseBrushProperty);
        set => SetValue(ExpenseBrushProperty, value);
    }

    public string? Currency
    {
        get => (string?)GetValue(CurrencyProperty);
        set => SetValue(CurrencyProperty, value);
    }

    /// <summary>
    /// All positions are absolute pixel coordinates, so any size change needs a full rebuild.
    /// </summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        Redraw();
    }

    /// <summary>
    /// Shared change callback for all six dependency properties.
    /// </summary>
    private static void OnDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is SimpleBarChart chart)
            chart.Redraw();
    }

    private void Redraw()
    {
        // Redraw owns every child, so anything else added to this Canvas is removed here.
        Children.Clear();

        var incomeValues = IncomeValues;
        var expenseValues = ExpenseValues;
        var labels = Labels;
        // The slot count is the longer series, and the shorter one is padded with zero-height
        // bars: 12 income and 10 expense values give 12 slots, and the last two expense bars are
        // flat.
        var n = Math.Max(incomeValues?.Count ?? 0, expenseValues?.Count ?? 0);
        // Below 40 px in either dimension nothing is drawn; with no data but enough space, a
        // centred placeholder text appears instead.
        if (n == 0 || ActualWidth < 40 || ActualHeight < 40)
        {
            if (ActualWidth >= 40 && ActualHeight >= 40)
            {
                var empty = new TextBlock
                {
                    Text = "Brak danych",
                    FontSize = 12,
                    Foreground = ResolveBrush("TextMutedBrush", Color.FromRgb(0x64, 0x74, 0x8B)),
                };
                Children.Add(empty);
                // DesiredSize stays zero until Measure runs, and the centring needs the real text
                // size.
                empty.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(empty, (ActualWidth - empty.DesiredSize.Width) / 2);
                Canvas.SetTop(empty, (ActualHeight - empty.DesiredSize.Height) / 2);
            }

            return;
        }

        // Ylabels is the left gutter for y-axis text, and LegendH reserves the bottom band for
        // month labels and the legend row.
        const double Ylabels = 52;
        const double Xpad = 12;
        const double Ypad = 12;
        const double LegendH = 40;

        // Clamped to 10 so very small controls still get a positive plot area: ActualWidth 60
        // gives 60-52-12 = -4, which becomes 10.
        var w = Math.Max(10, ActualWidth - Ylabels - Xpad);
        var h = Math.Max(10, ActualHeight - Ypad - LegendH);

        // Starting at 1 keeps an all-zero series from dividing by zero, and values below 1 are
        // scaled against 1; negative values are drawn by their magnitude.
        var max = 1d;
        for (var i = 0; i < n; i++)
        {
            var iv = i < (incomeValues?.Count ?? 0) ? Math.Abs(incomeValues![i]) : 0;
            var ev = i < (expenseValues?.Count ?? 0) ? Math.Abs(expenseValues![i]) : 0;
            max = Math.Max(max, Math.Max(iv, ev));
        }

        var gridBrush = ResolveBrush("PanelBorderBrush", Color.FromRgb(0xE2, 0xE8, 0xF0));
        var mutedBrush = ResolveBrush("TextMutedBrush", Color.FromRgb(0x64, 0x74, 0x8B));
        var currency = string.IsNullOrWhiteSpace(Currency) ? "PLN" : Currency.Trim().ToUpperInvariant();

        const int gridLines = 4;
        // Draws five lines (gi 0..4) from the baseline up, with a heavier baseline. For max 2000
        // the labels are 0, 500, 1 tys., 1,5 tys. and 2 tys.
        for (var gi = 0; gi <= gridLines; gi++)
        {
            var t = gi / (double)gridLines;
            var y = Ypad + h * (1 - t);
            Children.Add(new Line
            {
                X1 = Ylabels,
                X2 = Ylabels + w,
                Y1 = y,
                Y2 = y,
                Stroke = gridBrush,
                StrokeThickness = gi == 0 ? 1.2 : 1.0,
                Opacity = gi == 0 ? 1 : 0.65,
            });

            var value = max * t;
            var yText = new TextBlock
            {
                Text = FormatAxisValue(value),
                FontSize = 10,
                Foreground = mutedBrush,
            };
            Children.Add(yText);
            yText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Right-aligns the value 6 px left of the plot area and never lets it go past the left
            // edge.
            Canvas.SetLeft(yText, Math.Max(0, Ylabels - yText.DesiredSize.Width - 6));
            Canvas.SetTop(yText, y - yText.DesiredSize.Height / 2);
        }

        // Thins month labels when slots are narrow: w=400 and n=12 gives 33.3 px per slot, which
        // is under 36, so labelStep is 3 and only slots 0, 3, 6 and 9 get labels.
        var labelStep = 1;
        if (n > 8 && w / n < 48)
            labelStep = 2;

        if (n > 10 && w / n < 36)
            labelStep = 3;

        var slotW = w / n;
        for (var i = 0; i < n; i++)
        {
            var iv = i < (incomeValues?.Count ?? 0) ? Math.Abs(incomeValues![i]) : 0;
            var ev = i < (expenseValues?.Count ?? 0) ? Math.Abs(expenseValues![i]) : 0;
            // Each bar is 28% of the slot wide, but at least 3 px. Income starts at 16% of the
            // slot and expense at 52%, so the pair sits inside its slot with small gaps.
            var barW = Math.Max(3, slotW * 0.28);
            var xLeft = Ylabels + i * slotW;
            var month = ShortLabel(labels is not null && i < labels.Count ? labels[i] : string.Empty);

            // Bar height is the bar's share of max, and its top is measured up from the baseline
            // at Ypad + h.
            var incomeHeight = h * (iv / max);
            var incomeRect = new Rectangle
            {
                Width = barW,
                Height = Math.Max(0, incomeHeight),
                Fill = IncomeBrush,
                RadiusX = 3,
                RadiusY = 3,
                Opacity = 0.92,
                ToolTip = BuildBarToolTip(month, "Przychody", iv, currency),
            };
            Children.Add(incomeRect);
            Canvas.SetLeft(incomeRect, xLeft + slotW * 0.16);
            Canvas.SetTop(incomeRect, Ypad + h - incomeHeight);

            var expenseHeight = h * (ev / max);
            var expenseRect = new Rectangle
            {
                Width = barW,
                Height = Math.Max(0, expenseHeight),
                Fill = ExpenseBrush,
                RadiusX = 3,
                RadiusY = 3,
                Opacity = 0.88,
                ToolTip = BuildBarToolTip(month, "Wydatki", ev, currency),
            };
            Children.Add(expenseRect);
            Canvas.SetLeft(expenseRect, xLeft + slotW * 0.52);
            Canvas.SetTop(expenseRect, Ypad + h - expenseHeight);

            // A label is drawn only when one exists for this index and the index falls on
            // labelStep. It is centred on the slot and then clamped to stay within the plot width.
            if (labels is not null && i < labels.Count && (i % labelStep) == 0)
            {
                var monthText = new TextBlock
                {
                    Text = month,
                    FontSize = 10,
                    Foreground = mutedBrush,
                };
                Children.Add(monthText);
                monthText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                var left = xLeft + slotW / 2 - monthText.DesiredSize.Width / 2;
                left = Math.Max(Ylabels, Math.Min(left, Ylabels + w - monthText.DesiredSize.Width));
                Canvas.SetLeft(monthText, left);
                Canvas.SetTop(monthText, Ypad + h + 8);
            }
        }

        // Legend entries sit 18 px above the bottom edge, with the expense entry 110 px to the
        // right of the income entry.
        AddLegendDot(IncomeBrush, "Przychody", Ylabels, ActualHeight - 18, mutedBrush);
        AddLegendDot(ExpenseBrush, "Wydatki", Ylabels + 110, ActualHeight - 18, mutedBrush);

        var hint = new TextBlock
        {
            Text = "Najedź na słupek, aby zobaczyć kwotę",
            FontSize = 10,
            Foreground = mutedBrush,
        };
        Children.Add(hint);
        hint.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // The hint is right-aligned against the padding but never starts left of the y-axis
        // gutter.
        Canvas.SetLeft(hint, Math.Max(Ylabels, ActualWidth - Xpad - hint.DesiredSize.Width));
        Canvas.SetTop(hint, ActualHeight - 20);
    }

    private void AddLegendDot(Brush? brush, string text, double x, double y, Brush mutedBrush)
    {
        var dot = new Rectangle
        {
            Width = 10,
            Height = 10,
            Fill = brush,
            RadiusX = 2,
            RadiusY = 2,
        };
        Children.Add(dot);
        Canvas.SetLeft(dot, x);
        Canvas.SetTop(dot, y);

        var label = new TextBlock
        {
            Text = text,
            FontSize = 11,
            Foreground = mutedBrush,
        };
        Children.Add(label);
        Canvas.SetLeft(label, x + 14);
        Canvas.SetTop(label, y - 2);
    }

    /// <summary>
    /// TryFindResource searches up the element tree and into application resources. A missing key,
    /// or a resource that is not a Brush, gives a new brush of the fallback colour.
    /// </summary>
    private Brush ResolveBrush(string key, Color fallback)
    {
        var fromResources = TryFindResource(key) as Brush;
        return fromResources ?? new SolidColorBrush(fallback);
    }

    /// <summary>
    /// Two-line tooltip: the short month label, then the series name and amount. "N2" in pl-PL
    /// turns 1234.5 into 1 234,50, grouped with a space.
    /// </summary>
    private static string BuildBarToolTip(string month, string kind, double amount, string currency)
    {
        return $"{month}\n{kind}: {amount.ToString("N2", Pl)} {currency}";
    }

    /// <summary>
    /// Compact axis text with one optional decimal: 1 500 000 gives "1,5 mln", 2500 gives "2,5
    /// tys.", 250 gives "250", and zero or less gives "0".
    /// </summary>
    private static string FormatAxisValue(double value)
    {
        if (value <= 0)
            return "0";

        if (value >= 1_000_000)
            return (value / 1_000_000).ToString("0.#", Pl) + " mln";

        if (value >= 1_000)
            return (value / 1_000).ToString("0.#", Pl) + " tys.";

        return value.ToString("0", Pl);
    }

    /// <summary>
    /// Shortens a two-part dashed label by swapping the parts and keeping only the last two
    /// characters of the first: "ab-cd" becomes "cd.ab". Labels with any other shape are returned
    /// unchanged, and blank labels become empty.
    /// </summary>
    private static string ShortLabel(string label)
    {
        if (string.IsNullOrWhiteSpace(label))
            return string.Empty;

        var parts = label.Split('-');
        if (parts.Length == 2 && parts[0].Length >= 2)
            return parts[1] + "." + parts[0][^2..];

        return label;
    }
}
