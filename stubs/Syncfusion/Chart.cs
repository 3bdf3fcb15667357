// Stand-in for Syncfusion SfChart (Syncfusion.SfChart.XForms): the chart's title, axes, series and behaviors,
// all logical children so {Binding} and {DynamicResource} on them reach the page. Nothing draws: the text screen
// reads each series' ItemsSource through XBindingPath / YBindingPath, and asks CreateAxisLabels for the labels a
// laid-out chart would put on an axis (each raised through LabelCreated, as a real layout does).
// SfChartStyles is the theme dictionary, left empty.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;

namespace Syncfusion.SfChart.XForms
{
    public enum ChartColorPalette
    {
        Metro,
        Pastel,
        Natural,
    }

    public enum ChartLegendIcon
    {
        SeriesType,
        Circle,
    }

    public enum DateTimeIntervalType
    {
        Auto,
        Years,
        Months,
        Days,
        Hours,
        Minutes,
        Seconds,
    }

    public class SfChartStyles : ResourceDictionary
    {
    }

    public class ChartColorModel
    {
        public ChartColorPalette Palette { get; set; }
    }

    public class ChartLegend
    {
        public bool ToggleSeriesVisibility { get; set; }
    }

    public class ChartTitle : Element
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(ChartTitle), null);
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(ChartTitle), Color.Default);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
    }

    public class ChartAxisTitle
    {
        public string Text { get; set; }
    }

    public class ChartAxisLabelStyle
    {
        public string LabelFormat { get; set; }
    }

    public class ChartAxisLabelEventArgs : EventArgs
    {
        public string LabelContent { get; set; }
    }

    public abstract class ChartAxis : Element
    {
        // A laid-out chart shows at most this many labels on an axis: a denser interval is widened by a whole factor.
        internal const int MaxLabels = 50;

        public bool ShowMajorGridLines { get; set; } = true;
        public bool OpposedPosition { get; set; }
        public ChartAxisLabelStyle LabelStyle { get; set; } = new ChartAxisLabelStyle();
        public ChartAxisTitle Title { get; set; } = new ChartAxisTitle();

        public event EventHandler<ChartAxisLabelEventArgs> LabelCreated;

        internal abstract IEnumerable<string> Labels(List<object> values);

        internal string RaiseLabelCreated(string text)
        {
            var args = new ChartAxisLabelEventArgs { LabelContent = text };
            LabelCreated?.Invoke(this, args);
            return args.LabelContent;
        }
    }

    // Labels from the first (rounded down to the interval unit) to the last value, every IntervalType × Interval.
    public class DateTimeAxis : ChartAxis
    {
        public DateTimeIntervalType IntervalType { get; set; }
        public double Interval { get; set; } = double.NaN;

        internal override IEnumerable<string> Labels(List<object> values)
        {
            var dates = values.Select(ToDate).Where(d => d.HasValue).Select(d => d.Value).ToList();
            if (dates.Count == 0)
            {
                yield break;
            }
            DateTime min = dates.Min(), max = dates.Max();
            var span = max - min;
            var type = IntervalType != DateTimeIntervalType.Auto ? IntervalType
                : span.TotalDays >= 1000 ? DateTimeIntervalType.Years
                : span.TotalDays >= 90 ? DateTimeIntervalType.Months
                : span.TotalDays >= 2 ? DateTimeIntervalType.Days
                : span.TotalHours >= 2 ? DateTimeIntervalType.Hours
                : span.TotalMinutes >= 2 ? DateTimeIntervalType.Minutes : DateTimeIntervalType.Seconds;
            var start = Floor(min, type);
            var step = !(Interval > 0) ? 1 : type == DateTimeIntervalType.Years || type == DateTimeIntervalType.Months ? Math.Max(1, Math.Round(Interval)) : Interval;
            var count = Units(max, type) - Units(start, type);
            if (count / step > MaxLabels)
            {
                step *= Math.Ceiling(count / step / MaxLabels);
            }
            var format = string.IsNullOrEmpty(LabelStyle?.LabelFormat) ? "g" : LabelStyle.LabelFormat;
            for (int i = 0; ; i++)
            {
                var date = Add(start, type, i * step);
                if (date > max)
                {
                    yield break;
                }
                yield return date.ToString(format, CultureInfo.CurrentCulture);
            }
        }

        static DateTime? ToDate(object value)
        {
            return value is DateTime date ? date
                : value is DateTimeOffset offset ? offset.DateTime
                : value is string text && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed
                : (DateTime?)null;
        }

        static long Ticks(DateTimeIntervalType type)
        {
            return type == DateTimeIntervalType.Days ? TimeSpan.TicksPerDay
                : type == DateTimeIntervalType.Hours ? TimeSpan.TicksPerHour
                : type == DateTimeIntervalType.Minutes ? TimeSpan.TicksPerMinute : TimeSpan.TicksPerSecond;
        }

        static DateTime Floor(DateTime d, DateTimeIntervalType type)
        {
            return type == DateTimeIntervalType.Years ? new DateTime(d.Year, 1, 1, 0, 0, 0, d.Kind)
                : type == DateTimeIntervalType.Months ? new DateTime(d.Year, d.Month, 1, 0, 0, 0, d.Kind)
                : new DateTime(d.Ticks - d.Ticks % Ticks(type), d.Kind);
        }

        static double Units(DateTime d, DateTimeIntervalType type)
        {
            return type == DateTimeIntervalType.Years ? d.Year
                : type == DateTimeIntervalType.Months ? d.Year * 12 + d.Month
                : d.Ticks / (double)Ticks(type);
        }

        static DateTime Add(DateTime d, DateTimeIntervalType type, double amount)
        {
            return type == DateTimeIntervalType.Years ? d.AddYears((int)Math.Round(amount))
                : type == DateTimeIntervalType.Months ? d.AddMonths((int)Math.Round(amount))
                : d.AddTicks((long)Math.Round(amount * Ticks(type)));
        }
    }

    // Labels from the minimum rounded down to the maximum rounded up, every Interval (or a round step of about a fifth of the range).
    public class NumericalAxis : ChartAxis
    {
        public double Interval { get; set; } = double.NaN;

        internal override IEnumerable<string> Labels(List<object> values)
        {
            var numbers = values.Select(ToDouble).Where(n => n.HasValue && !double.IsNaN(n.Value) && !double.IsInfinity(n.Value)).Select(n => n.Value).ToList();
            if (numbers.Count == 0)
            {
                yield break;
            }
            double min = numbers.Min(), max = numbers.Max();
            var step = Interval > 0 ? Interval : Round((max - min) / 5);
            var start = Math.Floor(min / step) * step;
            var count = Math.Max(1, Math.Ceiling(max / step) - Math.Floor(min / step));
            if (count > MaxLabels)
            {
                var factor = Math.Ceiling(count / MaxLabels);
                step *= factor;
                start = Math.Floor(min / step) * step;
                count = Math.Max(1, Math.Ceiling(max / step) - Math.Floor(min / step));
            }
            for (int i = 0; i <= count; i++)
            {
                yield return (Math.Round(start + i * step, 10) + 0.0).ToString("0.##", CultureInfo.CurrentCulture);
            }
        }

        static double Round(double range)
        {
            if (!(range > 0))
            {
                return 1;
            }
            var power = Math.Pow(10, Math.Floor(Math.Log10(range)));
            var fraction = range / power;
            return (fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 5 ? 5 : 10) * power;
        }

        static double? ToDouble(object value)
        {
            if (value is DateTime || !(value is IConvertible))
            {
                return null;
            }
            try
            {
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                return null;
            }
        }
    }

    public abstract class ChartSeries : Element
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ChartSeries), null);

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public string XBindingPath { get; set; }
        public string YBindingPath { get; set; }
        public bool EnableAnimation { get; set; }
        public string Label { get; set; }
        public NumericalAxis YAxis { get; set; }
        public ChartLegendIcon LegendIcon { get; set; }
        public bool IsVisibleOnLegend { get; set; }
        public DataTemplate TrackballLabelTemplate { get; set; }
    }

    public class LineSeries : ChartSeries
    {
    }

    public class ColumnSeries : ChartSeries
    {
    }

    public abstract class ChartBehavior : Element
    {
    }

    public class ChartZoomPanBehavior : ChartBehavior
    {
        public bool EnableDirectionalZooming { get; set; }
    }

    public class ChartTrackballLabelStyle : Element
    {
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(ChartTrackballLabelStyle), Color.Default);

        public Color BackgroundColor { get => (Color)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
    }

    public class ChartTrackballBehavior : ChartBehavior
    {
        ChartTrackballLabelStyle _labelStyle;

        public ChartTrackballBehavior()
        {
            LabelStyle = new ChartTrackballLabelStyle();
        }

        public ChartTrackballLabelStyle LabelStyle
        {
            get => _labelStyle;
            set
            {
                RemoveLogicalChild(_labelStyle);
                _labelStyle = value;
                AddLogicalChild(value);
            }
        }
    }

    public class SfChart : View
    {
        ChartTitle _title;
        ChartAxis _primaryAxis;
        ChartAxis _secondaryAxis;

        public SfChart()
        {
            Series = new ChildCollection<ChartSeries>(AddLogicalChild, RemoveLogicalChild);
            ChartBehaviors = new ChildCollection<ChartBehavior>(AddLogicalChild, RemoveLogicalChild);
        }

        public ChartColorModel ColorModel { get; set; } = new ChartColorModel();
        public ChartLegend Legend { get; set; }
        public ChartTitle Title { get => _title; set => _title = Replace(_title, value); }
        public ChartAxis PrimaryAxis { get => _primaryAxis; set => _primaryAxis = Replace(_primaryAxis, value); }
        public ChartAxis SecondaryAxis { get => _secondaryAxis; set => _secondaryAxis = Replace(_secondaryAxis, value); }
        public IList<ChartSeries> Series { get; }
        public IList<ChartBehavior> ChartBehaviors { get; }

        // Stand-in only: the labels a laid-out chart puts on axis, after LabelCreated. The primary axis is labelled from
        // every series' X values; another axis from the Y values of the series on it (a series without YAxis is on
        // SecondaryAxis).
        public IReadOnlyList<string> CreateAxisLabels(ChartAxis axis)
        {
            var values = new List<object>();
            foreach (var series in Series.Where(s => s.ItemsSource != null))
            {
                var primary = axis == PrimaryAxis;
                if (primary || ((ChartAxis)series.YAxis ?? SecondaryAxis) == axis)
                {
                    var path = primary ? series.XBindingPath : series.YBindingPath;
                    values.AddRange(series.ItemsSource.Cast<object>().Select(item => PropertyPath.Get(item, path)).Where(v => v != null));
                }
            }
            return axis == null ? new List<string>() : axis.Labels(values).Select(axis.RaiseLabelCreated).ToList();
        }

        T Replace<T>(T old, T value) where T : Element
        {
            RemoveLogicalChild(old);
            AddLogicalChild(value);
            return value;
        }
    }
}
