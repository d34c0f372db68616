/*
 * Shrinks a TextBlock's font so its wrapped text fits within a share of the height of the nearest
 * enclosing ScrollViewer's viewport. Setting IsEnabled to true hooks Loaded and SizeChanged. Those
 * events, and changes to the size settings, queue one fit on the dispatcher. The fit measures the
 * text at the block's current width. If the base size is too tall, it binary-searches between the
 * minimum and base sizes. Two private attached flags on each TextBlock record whether handlers are
 * hooked and whether a fit is already queued.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace LorneRia.App.Views;

public static partial class PrompterTextFit
{
    /// <summary>
    /// Only TextBlock targets react; on any other object the value is stored but has no effect.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
        "IsEnabled",
        typeof(bool),
        typeof(PrompterTextFit),
        new PropertyMetadata(false, OnIsEnabledChanged));

    public static readonly DependencyProperty BaseFontSizeProperty = DependencyProperty.RegisterAttached(
        "BaseFontSize",
        typeof(double),
        typeof(PrompterTextFit),
        new PropertyMetadata(72d, OnFitPropertyChanged));

    public static readonly DependencyProperty MinimumFontSizeProperty = DependencyProperty.RegisterAttached(
        "MinimumFontSize",
        typeof(double),
        typeof(PrompterTextFit),
        new PropertyMetadata(28d, OnFitPropertyChanged));

    /// <summary>
    /// Share of the ScrollViewer viewport height the text may fill; it is clamped to 0.22–0.82 when
    /// read in GetMaxTextHeight.
    /// </summary>
    public static readonly DependencyProperty MaxViewportHeightFractionProperty = DependencyProperty.RegisterAttached(
        "MaxViewportHeightFraction",
        typeof(double),
        typeof(PrompterTextFit),
        new PropertyMetadata(0.52d, OnFitPropertyChanged));

    /// <summary>
    /// True while a fit is queued, so a burst of SizeChanged events and property changes collapses
    /// into one dispatcher callback.
    /// </summary>
    private static readonly DependencyProperty FitScheduledProperty = DependencyProperty.RegisterAttached(
        "FitScheduled",
        typeof(bool),
        typeof(PrompterTextFit),
        new PropertyMetadata(false));

    /// <summary>
    /// Prevents subscribing the same handlers twice when IsEnabled is set repeatedly, which would
    /// make each event schedule twice.
    /// </summary>
    private static readonly DependencyProperty HandlersAttachedProperty = DependencyProperty.RegisterAttached(
        "HandlersAttached",
        typeof(bool),
        typeof(PrompterTextFit),
        new PropertyMetadata(false));

    public static bool GetIsEnabled(DependencyObject dependencyObject)
    {
        return (bool)dependencyObject.GetValue(IsEnabledProperty);
    }

    public static void SetIsEnabled(DependencyObject dependencyObject, bool value)
    {
        dependencyObject.SetValue(IsEnabledProperty, value);
    }

    public static double GetBaseFontSize(DependencyObject dependencyObject)
    {
        return (double)dependencyObject.GetValue(BaseFontSizeProperty);
    }

    public static void SetBaseFontSize(DependencyObject dependencyObject, double value)
    {
        dependencyObject.SetValue(BaseFontSizeProperty, value);
    }

    public static double GetMinimumFontSize(DependencyObject dependencyObject)
    {
        return (double)dependencyObject.GetValue(MinimumFontSizeProperty);
    }

    public static void SetMinimumFontSize(DependencyObject dependencyObject, double value)
    {
        dependencyObject.SetValue(MinimumFontSizeProperty, value);
    }

    public static double GetMaxViewportHeightFraction(DependencyObject dependencyObject)
    {
        return (double)dependencyObject.GetValue(MaxViewportHeightFractionProperty);
    }

    public static void SetMaxViewportHeightFraction(DependencyObject dependencyObject, double value)
    {
        dependencyObject.SetValue(MaxViewportHeightFractionProperty, value);
    }

    private static void OnIsEnabledChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is not TextBlock textBlock)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            AttachHandlers(textBlock);
            ScheduleFit(textBlock);
            return;
        }

        // Disabling leaves the current FontSize as it is rather than restoring the base size.
        DetachHandlers(textBlock);
    }

    private static void OnFitPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        // Size settings applied before IsEnabled is true queue nothing; enabling schedules a fit
        // that reads them all.
        if (dependencyObject is TextBlock textBlock && GetIsEnabled(textBlock))
        {
            ScheduleFit(textBlock);
        }
    }

    private static void AttachHandlers(TextBlock textBlock)
    {
        if ((bool)textBlock.GetValue(HandlersAttachedProperty))
        {
            return;
        }

        textBlock.Loaded += OnTextBlockLayoutChanged;
        textBlock.SizeChanged += OnTextBlockLayoutChanged;
        textBlock.SetValue(HandlersAttachedProperty, true);
    }

    private static void DetachHandlers(TextBlock textBlock)
    {
        if (!(bool)textBlock.GetValue(HandlersAttachedProperty))
        {
            return;
        }

        textBlock.Loaded -= OnTextBlockLayoutChanged;
        textBlock.SizeChanged -= OnTextBlockLayoutChanged;
        textBlock.SetValue(HandlersAttachedProperty, false);
    }

    private static void OnTextBlockLayoutChanged(object sender, RoutedEventArgs e)
    {
        if (sender is TextBlock textBlock && GetIsEnabled(textBlock))
        {
            ScheduleFit(textBlock);
        }
    }

    private static void ScheduleFit(TextBlock textBlock)
    {
        if ((bool)textBlock.GetValue(FitScheduledProperty))
        {
            return;
        }

        textBlock.SetValue(FitScheduledProperty, true);

        // Loaded priority runs after layout has been processed, so ActualWidth and ViewportHeight
        // reflect the latest arrange.
        textBlock.Dispatcher.BeginInvoke(
            DispatcherPriority.Loaded,
            new Action(() =>
            {
                // The flag is cleared before Fit so that a SizeChanged caused by the new FontSize
                // can queue another pass; the 0.25 tolerance in Fit keeps that from repeating.
                textBlock.SetValue(FitScheduledProperty, false);
                Fit(textBlock);
            }));
    }

    private static void Fit(TextBlock textBlock)
    {
        var baseFontSize = NormalizeFontSize(GetBaseFontSize(textBlock), 72d);
        // The minimum is capped at the base so the search range is never inverted, e.g. base 24
        // with minimum 28 searches 24 to 24.
        var minimumFontSize = Math.Min(baseFontSize, NormalizeFontSize(GetMinimumFontSize(textBlock), 28d));
        var availableWidth = textBlock.ActualWidth;
        // Before the first layout the width is 0, so the base size is used until a real width
        // exists.
        if (availableWidth <= 1)
        {
            textBlock.FontSize = baseFontSize;
            return;
        }

        var maxTextHeight = GetMaxTextHeight(textBlock);
        // Infinity means no ScrollViewer ancestor or an empty viewport, so there is no height
        // limit and the base size applies.
        if (double.IsInfinity(maxTextHeight) || maxTextHeight <= 0)
        {
            textBlock.FontSize = baseFontSize;
            return;
        }

        var targetFontSize = baseFontSize;
        if (MeasureTextHeight(textBlock, availableWidth, targetFontSize) > maxTextHeight)
        {
            var low = minimumFontSize;
            var high = baseFontSize;

            // Eight halvings shrink the range 256-fold; with defaults 28 to 72 the final gap is
            // about 0.17 points. Low only rises to sizes measured as fitting, so the result is the
            // largest fitting size found, or the minimum if none fits.
            for (var index = 0; index < 8; index++)
            {
                var middle = (low + high) / 2;
                if (MeasureTextHeight(textBlock, availableWidth, middle) <= maxTextHeight)
                {
                    low = middle;
                }
                else
                {
                    high = middle;
                }
            }

            targetFontSize = low;
        }

        // Differences under a quarter point are ignored, which avoids a re-layout and SizeChanged
        // round trip for negligible changes.
        if (Math.Abs(textBlock.FontSize - targetFontSize) > 0.25)
        {
            textBlock.FontSize = targetFontSize;
        }
    }

    private static double GetMaxTextHeight(TextBlock textBlock)
    {
        var scrollViewer = FindVisualAncestor<ScrollViewer>(textBlock);
        if (scrollViewer is null || scrollViewer.ViewportHeight <= 0)
        {
            return double.PositiveInfinity;
        }

        // Example: a 600-pixel viewport with the default 0.52 allows 312; a setting of 0.9 is
        // clamped to 0.82, allowing 492.
        var fraction = Math.Clamp(GetMaxViewportHeightFraction(textBlock), 0.22d, 0.82d);
        return scrollViewer.ViewportHeight * fraction;
    }

    /// <summary>
    /// Walks up the visual parents to the nearest element of type T.
    /// </summary>
    private static T? FindVisualAncestor<T>(DependencyObject element)
        where T : DependencyObject
    {
        for (var parent = VisualTreeHelper.GetParent(element); parent is not null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is T match)
            {
                return match;
            }
        }

        return null;
    }

    private static double MeasureTextHeight(TextBlock textBlock, double maxWidth, double fontSize)
    {
        // Blank text measures as zero height, which always fits, so the base size is kept.
        if (string.IsNullOrWhiteSpace(textBlock.Text))
        {
            return 0;
        }

        var typeface = new Typeface(
            textBlock.FontFamily,
            textBlock.FontStyle,
            textBlock.FontWeight,
            textBlock.FontStretch);
        // PixelsPerDip makes the measured height match the layout at the monitor's DPI.
        var dpi = VisualTreeHelper.GetDpi(textBlock);
        // Copies the block's font, flow direction and alignment, and wraps at maxWidth so the
        // height matches the TextBlock's wrapped layout. The brush is only required by the
        // constructor and does not change the height.
        var formattedText = new FormattedText(
            textBlock.Text,
            CultureInfo.CurrentUICulture,
            textBlock.FlowDirection,
            typeface,
            fontSize,
            Brushes.White,
            dpi.PixelsPerDip)
        {
            MaxTextWidth = Math.Max(1, maxWidth),
            TextAlignment = textBlock.TextAlignment,
            Trimming = TextTrimming.None
        };

        return formattedText.Height;
    }

    private static double NormalizeFontSize(double fontSize, double fallback)
    {
        // NaN, zero or negative settings fall back to the given default: 72 for the base size and
        // 28 for the minimum.
        return double.IsNaN(fontSize) || fontSize <= 0
            ? fallback
            : fontSize;
    }
}
