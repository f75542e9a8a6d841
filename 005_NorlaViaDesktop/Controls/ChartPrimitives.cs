/*
 * Draws a donut chart on a fixed 160 by 160 canvas, with a legend beside it in a two-column grid.
 * Changing Segments or Currency runs Redraw through the dependency-property callback, which
 * rebuilds both the ring and the legend from scratch. Each segment becomes its own stroked ellipse
 * whose dash pattern shows only that segment's arc, shifted along the ring by the arcs drawn
 * before it. The legend is an ItemsControl fed with DonutLegendRow items built in Redraw and shown
 * through a template built in code. Colors are chosen from segment keys, so a segment's arc and
 * its legend swatch match.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Canvas = System.Windows.Controls.Canvas;
using Panel = System.Windows.Controls.Panel;

namespace NorlaVia.Desktop.Controls;

/// <summary>
/// Segment prezentowany przez wykres kolowy.
/// </summary>
public sealed record DonutSegment(string Key, string Label, double Value, double Share);

/// <summary>
/// Prosty wykres kolowy (donut) oraz legenda.
/// </summary>
public sealed class SimpleDonutChart : Grid
{
    /// <summary>
    /// Segmenty danych do prezentacji.
    /// </summary>
    public static readonly DependencyProperty SegmentsProperty =
        DependencyProperty.Register(nameof(Segments), typeof(IList<DonutSegment>), typeof(SimpleDonutChart), new PropertyMetadata(null, OnDataChanged));

    /// <summary>
    /// Symbol waluty stosowany w wyswietlanych wartosciach.
    /// </summary>
    public static readonly DependencyProperty CurrencyProperty =
        DependencyProperty.Register(nameof(Currency), typeof(string), typeof(SimpleDonutChart), new PropertyMetadata("PLN", OnDataChanged));

    /// <summary>
    /// The canvas is 160 wide and high, so a ring of radius 70 centered at (80, 80) fits inside it.
    /// </summary>
    private readonly Canvas _canvas;
    private readonly ItemsControl _legend;

    /// <summary>
    /// Tworzy kontrolke z domyslnym ukladem elementow.
    /// </summary>
    public SimpleDonutChart()
    {
        _canvas = new Canvas { Width = 160, Height = 160, VerticalAlignment = VerticalAlignment.Center };
        _legend = new ItemsControl();

        // The first column sizes itself to the canvas, and the legend takes the remaining width.
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        Children.Add(_canvas);
        SetColumn(_canvas, 0);

        _legend.Margin = new Thickness(16, 0, 0, 0);
        _legend.VerticalAlignment = VerticalAlignment.Center;
        _legend.ItemTemplate = CreateLegendTemplate();
        Children.Add(_legend);
        SetColumn(_legend, 1);
    }

    /// <summary>
    /// Aktualne dane wykresu.
    /// </summary>
    public IList<DonutSegment>? Segments
    {
        get => (IList<DonutSegment>?)GetValue(SegmentsProperty);
        set => SetValue(SegmentsProperty, value);
    }

    /// <summary>
    /// Symbol waluty dla sformatowanych wartosci.
    /// </summary>
    public string Currency
    {
        get => (string)GetValue(CurrencyProperty);
        set => SetValue(CurrencyProperty, value);
    }

    /// <summary>
    /// Both properties share this callback. WPF raises it only when a new value is assigned, so
    /// adding items to the same list instance does not redraw; a new list must be set.
    /// </summary>
    private static void OnDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is SimpleDonutChart chart)
        {
            chart.Redraw();
        }
    }

    private void Redraw()
    {
        // Clearing first stops rings from earlier redraws from piling up.
        _canvas.Children.Clear();
        var segments = Segments ?? Array.Empty<DonutSegment>();
        // Negative values count as zero here and in the arc loop, so they take no part of the
        // ring.
        var total = segments.Sum(segment => Math.Max(0, segment.Value));

        const double r = 70;
        const double cx = 80;
        const double cy = 80;
        // The Ellipse draws its stroke inside its 140-unit box, so the stroke centerline has
        // radius 70 - 9 = 61. That gives a length of about 383.3 units.
        var circumference = (2 * Math.PI) * (r - (18 / 2.0));

        // A near-zero total also covers an empty list. A full-length dash with no gap draws one
        // solid gray ring, and the legend is cleared.
        if (total <= 0.0001)
        {
            _canvas.Children.Add(CreateRing(cx, cy, r, 18, new SolidColorBrush(Color.FromRgb(226, 232, 240)), circumference, 0, 0));
            _legend.ItemsSource = null;
            return;
        }

        var accumulated = 0.0;
        foreach (var segment in segments)
        {
            var value = Math.Max(0, segment.Value);
            // Example: values 30 and 10 give a total of 40. The first arc is 287.45 long with a
            // gap of 95.82. The second arc is 95.82 long and starts at offset -287.45.
            var dash = (value / total) * circumference;
            var gap = circumference - dash;
            // A negative offset moves the start of the pattern forward along the path, so this arc
            // begins where the previous one ended.
            _canvas.Children.Add(CreateRing(cx, cy, r, 18, ColorFor(segment.Key), dash, gap, -accumulated));
            accumulated += dash;
        }

        // Text always uses Polish formatting, whatever the thread culture is, so a share of 12.5
        // is shown as "12,5%". The shown share comes from Share as given, not from Value.
        var culture = CultureInfo.GetCultureInfo("pl-PL");
        var currency = Currency;
        var rows = segments.Select(segment => new DonutLegendRow(
            segment.Label,
            segment.Share.ToString("0.#", culture) + "%",
            segment.Value.ToString("N2", culture) + " " + currency,
            ColorFor(segment.Key))).ToList();
        _legend.ItemsSource = rows;
    }

    /// <summary>
    /// WPF measures dash lengths and offsets in multiples of StrokeThickness, which is why each
    /// length is divided by stroke. The -90 degree rotation about the center turns the start of the
    /// pattern a quarter turn counterclockwise.
    /// </summary>
    private static Ellipse CreateRing(
        double cx,
        double cy,
        double r,
        double stroke,
        Brush brush,
        double dash,
        double gap,
        double offset)
    {
        var ring = new Ellipse
        {
            Width = r * 2,
            Height = r * 2,
            Stroke = brush,
            StrokeThickness = stroke,
            Fill = Brushes.Transparent,
            StrokeDashArray = new DoubleCollection { dash / stroke, gap / stroke },
            StrokeDashOffset = offset / stroke,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(-90),
        };
        Canvas.SetLeft(ring, cx - r);
        Canvas.SetTop(ring, cy - r);
        return ring;
    }

    /// <summary>
    /// Keys match without regard to case, and every unknown key gets the same gray. Each call makes
    /// a new brush, so the arc and its swatch use separate brushes of the same color.
    /// </summary>
    private static SolidColorBrush ColorFor(string key) => key.ToLowerInvariant() switch
    {
        "real_estate" => new SolidColorBrush(Color.FromRgb(46, 111, 186)),
        "investments" => new SolidColorBrush(Color.FromRgb(11, 143, 113)),
        "cash" => new SolidColorBrush(Color.FromRgb(100, 116, 139)),
        "vehicle" => new SolidColorBrush(Color.FromRgb(196, 146, 42)),
        _ => new SolidColorBrush(Color.FromRgb(148, 163, 184)),
    };

    /// <summary>
    /// The bindings resolve by property name against DonutLegendRow, so renaming a record member
    /// breaks them with no compile error.
    /// </summary>
    private static DataTemplate CreateLegendTemplate()
    {
        var template = new DataTemplate(typeof(DonutLegendRow));

        var root = new FrameworkElementFactory(typeof(DockPanel));
        root.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 4, 0, 4));

        var swatch = new FrameworkElementFactory(typeof(Border));
        swatch.SetValue(DockPanel.DockProperty, System.Windows.Controls.Dock.Left);
        swatch.SetValue(Border.WidthProperty, 10d);
        swatch.SetValue(Border.HeightProperty, 10d);
        swatch.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
        swatch.SetValue(Border.MarginProperty, new Thickness(0, 4, 8, 0));
        swatch.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Brush"));

        var value = new FrameworkElementFactory(typeof(TextBlock));
        value.SetValue(DockPanel.DockProperty, System.Windows.Controls.Dock.Right);
        value.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        value.SetValue(TextBlock.FontSizeProperty, 12d);
        value.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("ValueText"));

        var centerStack = new FrameworkElementFactory(typeof(StackPanel));
        centerStack.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

        var label = new FrameworkElementFactory(typeof(TextBlock));
        label.SetValue(TextBlock.FontSizeProperty, 12d);
        label.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        label.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Label"));

        var share = new FrameworkElementFactory(typeof(TextBlock));
        share.SetValue(TextBlock.FontSizeProperty, 11d);
        share.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
        share.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(100, 116, 139)));
        share.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("ShareText"));

        centerStack.AppendChild(label);
        centerStack.AppendChild(share);

        // DockPanel stretches its last child into the space left over, so the label stack is
        // appended after the left swatch and the right value, which places it between them.
        root.AppendChild(swatch);
        root.AppendChild(value);
        root.AppendChild(centerStack);

        template.VisualTree = root;
        return template;
    }
}

/// <summary>
/// Wiersz legendy do prezentowanych wartosci.
/// </summary>
public sealed record DonutLegendRow(string Label, string ShareText, string ValueText, SolidColorBrush Brush);
