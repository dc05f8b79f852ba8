/*
 * Scales the sizes, fonts, paddings, borders, corner radii and pixel grid tracks of a WPF logical
 * tree to one of four fixed percentages. The first visit to an element records its original
 * metrics in dictionaries keyed by reference. Every later call scales from those originals, not
 * from values already scaled, so going back to 100 percent restores them up to quarter-pixel
 * rounding. The walk follows logical children and context menus, skips subtrees marked with the
 * excluded Uid, and uses a set per call to avoid visiting a node twice.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace GlassVideoPlayer;

internal sealed class InterfaceScaleService
{
    /// <summary>
    /// An element with this Uid is left unscaled, and so is everything beneath it.
    /// </summary>
    internal const string ExcludedSubtreeUid = "NoInterfaceScale";

    /// <summary>
    /// These dictionaries keep each element's original values for the lifetime of the service, and
    /// they hold strong references to every element visited.
    /// </summary>
    private readonly Dictionary<FrameworkElement, FrameworkMetrics> _frameworkMetrics =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<Control, ControlMetrics> _controlMetrics =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<TextBlock, TextMetrics> _textMetrics =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<Border, BorderMetrics> _borderMetrics =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<ColumnDefinition, GridLength> _columnWidths =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<RowDefinition, GridLength> _rowHeights =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Snaps to the nearest supported step, with the boundaries at the midpoints: 113 and 130 give
    /// 125, while 50 or a negative value gives 100 and 300 gives 175.
    /// </summary>
    internal static int NormalizePercent(int requested) => requested switch
    {
        <= 112 => 100,
        <= 137 => 125,
        <= 162 => 150,
        _ => 175
    };

    public void Apply(FrameworkElement root, int requestedPercent)
    {
        var scale = NormalizePercent(requestedPercent) / 100.0;
        var visited = new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance);
        // With true, the root's width, height and min/max bounds are captured but not changed,
        // though its fonts, padding and borders still scale. ApplySubtree passes false, so those
        // bounds scale there too.
        ApplyRecursive(root, scale, visited, true);
    }

    public void ApplySubtree(FrameworkElement root, int requestedPercent)
    {
        var scale = NormalizePercent(requestedPercent) / 100.0;
        var visited = new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance);
        ApplyRecursive(root, scale, visited, false);
    }

    private void ApplyRecursive(DependencyObject current, double scale, ISet<DependencyObject> visited,
        bool skipFrameworkSize)
    {
        // Add returns false on a repeat visit. This stops cycles, and it stops double scaling of a
        // node reached both as a logical child and through a ContextMenu.
        if (!visited.Add(current)) return;

        // This check runs before any capture, so excluded elements never enter the dictionaries
        // and their children are never walked.
        if (current is FrameworkElement { Uid: ExcludedSubtreeUid }) return;

        if (current is FrameworkElement element)
        {
            // Capture happens even when the size is skipped, so the originals are on record before
            // anything changes.
            var metrics = GetOrAdd(_frameworkMetrics, element, FrameworkMetrics.Capture);
            if (!skipFrameworkSize)
                metrics.Apply(element, scale);
            // A ContextMenu is not a logical child, so it is walked explicitly, with its own sizes
            // scaled.
            if (element.ContextMenu is not null)
                ApplyRecursive(element.ContextMenu, scale, visited, false);
        }

        // These checks are not exclusive. A node that matches several of them has its metrics
        // stored and applied for each one.
        if (current is Control control)
            GetOrAdd(_controlMetrics, control, ControlMetrics.Capture).Apply(control, scale);

        if (current is TextBlock textBlock)
            GetOrAdd(_textMetrics, textBlock, TextMetrics.Capture).Apply(textBlock, scale);

        if (current is Border border)
            GetOrAdd(_borderMetrics, border, BorderMetrics.Capture).Apply(border, scale);

        if (current is Grid grid)
            ApplyGridDefinitions(grid, scale);

        // Logical children can include non-DependencyObject items such as plain content strings,
        // and those are skipped.
        foreach (var child in LogicalTreeHelper.GetChildren(current))
            if (child is DependencyObject dependencyObject)
                ApplyRecursive(dependencyObject, scale, visited, false);
    }

    private void ApplyGridDefinitions(Grid grid, double scale)
    {
        foreach (var column in grid.ColumnDefinitions)
        {
            // The width seen on first visit is kept as the original. Later calls rescale from it.
            if (!_columnWidths.TryGetValue(column, out var original))
            {
                original = column.Width;
                _columnWidths.Add(column, original);
            }

            column.Width = ScaleGridLength(original, scale);
        }

        foreach (var row in grid.RowDefinitions)
        {
            if (!_rowHeights.TryGetValue(row, out var original))
            {
                original = row.Height;
                _rowHeights.Add(row, original);
            }

            row.Height = ScaleGridLength(original, scale);
        }
    }

    /// <summary>
    /// The create function runs only when the key is absent, so the first captured value wins for
    /// good.
    /// </summary>
    private static TValue GetOrAdd<TKey, TValue>(IDictionary<TKey, TValue> values, TKey key,
        Func<TKey, TValue> create)
    {
        if (values.TryGetValue(key, out var current)) return current;
        current = create(key);
        values.Add(key, current);
        return current;
    }

    /// <summary>
    /// Rounds to quarter units, with halves rounded away from zero. For example, 4.5 × 1.25 =
    /// 5.625, times 4 is 22.5, which rounds to 23, and 23 / 4 gives 5.75.
    /// </summary>
    internal static double ScaleMetric(double value, double scale) =>
        Math.Round(value * scale * 4, MidpointRounding.AwayFromZero) / 4;

    internal static Thickness ScaleThickness(Thickness value, double scale) =>
        new(ScaleMetric(value.Left, scale), ScaleMetric(value.Top, scale),
            ScaleMetric(value.Right, scale), ScaleMetric(value.Bottom, scale));

    private static CornerRadius ScaleCornerRadius(CornerRadius value, double scale) =>
        new(ScaleMetric(value.TopLeft, scale), ScaleMetric(value.TopRight, scale),
            ScaleMetric(value.BottomRight, scale), ScaleMetric(value.BottomLeft, scale));

    /// <summary>
    /// Only pixel lengths are scaled, and Auto and star lengths are returned unchanged.
    /// </summary>
    private static GridLength ScaleGridLength(GridLength value, double scale) =>
        value.IsAbsolute ? new GridLength(ScaleMetric(value.Value, scale), GridUnitType.Pixel) : value;

    /// <summary>
    /// An unset Width or Height is NaN and the default MaxWidth is infinity. Both become null, so
    /// Apply leaves those properties as they are.
    /// </summary>
    private static double? CaptureFinite(double value) =>
        double.IsNaN(value) || double.IsInfinity(value) ? null : value;

    // An inherited font size follows its scaled parent; scaling it again would compound the scale.
    private static double? CaptureOwnFontSize(DependencyObject element, DependencyProperty property) =>
        DependencyPropertyHelper.GetValueSource(element, property).BaseValueSource == BaseValueSource.Inherited
            ? null
            : (double)element.GetValue(property);

    private sealed record FrameworkMetrics(
        double? Width,
        double? Height,
        double? MinWidth,
        double? MinHeight,
        double? MaxWidth,
        double? MaxHeight)
    {
        public static FrameworkMetrics Capture(FrameworkElement element) =>
            new(CaptureFinite(element.Width),
                CaptureFinite(element.Height),
                CaptureFinite(element.MinWidth),
                CaptureFinite(element.MinHeight),
                CaptureFinite(element.MaxWidth),
                CaptureFinite(element.MaxHeight));

        public void Apply(FrameworkElement element, double scale)
        {
            // Only the finite values captured are written back, so an Auto-sized element stays
            // Auto.
            if (Width is { } width) element.Width = ScaleMetric(width, scale);
            if (Height is { } height) element.Height = ScaleMetric(height, scale);
            if (MinWidth is { } minWidth) element.MinWidth = ScaleMetric(minWidth, scale);
            if (MinHeight is { } minHeight) element.MinHeight = ScaleMetric(minHeight, scale);
            if (MaxWidth is { } maxWidth) element.MaxWidth = ScaleMetric(maxWidth, scale);
            if (MaxHeight is { } maxHeight) element.MaxHeight = ScaleMetric(maxHeight, scale);
        }
    }

    private sealed record ControlMetrics(
        double? FontSize,
        Thickness Padding,
        Thickness BorderThickness)
    {
        public static ControlMetrics Capture(Control control) =>
            new(CaptureOwnFontSize(control, Control.FontSizeProperty), control.Padding, control.BorderThickness);

        /// <summary>
        /// Padding and border thickness are always reassigned, even when zero, so each call sets
        /// them as local values.
        /// </summary>
        public void Apply(Control control, double scale)
        {
            if (FontSize is { } fontSize) control.FontSize = ScaleMetric(fontSize, scale);
            control.Padding = ScaleThickness(Padding, scale);
            control.BorderThickness = ScaleThickness(BorderThickness, scale);
        }
    }

    private sealed record TextMetrics(double? FontSize, double? LineHeight)
    {
        /// <summary>
        /// An unset LineHeight is NaN and is recorded as null, so it is never assigned.
        /// </summary>
        public static TextMetrics Capture(TextBlock textBlock) =>
            new(CaptureOwnFontSize(textBlock, TextBlock.FontSizeProperty), CaptureFinite(textBlock.LineHeight));

        public void Apply(TextBlock textBlock, double scale)
        {
            if (FontSize is { } fontSize) textBlock.FontSize = ScaleMetric(fontSize, scale);
            if (LineHeight is { } lineHeight)
                textBlock.LineHeight = ScaleMetric(lineHeight, scale);
        }
    }

    private sealed record BorderMetrics(
        Thickness Padding,
        Thickness BorderThickness,
        CornerRadius CornerRadius)
    {
        public static BorderMetrics Capture(Border border) =>
            new(border.Padding, border.BorderThickness, border.CornerRadius);

        /// <summary>
        /// Corner radii are scaled along with padding and border thickness, so rounded corners keep
        /// their shape at larger sizes.
        /// </summary>
        public void Apply(Border border, double scale)
        {
            border.Padding = ScaleThickness(Padding, scale);
            border.BorderThickness = ScaleThickness(BorderThickness, scale);
            border.CornerRadius = ScaleCornerRadius(CornerRadius, scale);
        }
    }
}
