/*
 * Sizes a progress bar's fill for a multi-binding by turning a progress value, a maximum and the
 * track's actual width into a pixel width proportional to progress.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace FennoLio.Converters
{
    /// values: [0]=progress(double), [1]=max(double=100), [2]=trackActualWidth(double)
    public class ProgressToWidthConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values == null || values.Length < 3) return 0.0;

            double p = SafeToDouble(values[0], 0.0);
            double max = SafeToDouble(values[1], 100.0);
            double track = SafeToDouble(values[2], 0.0);

            if (max <= 0) return 0.0;

            // Clamps the ratio to 0..1: p=150 with max=100 on a 200-wide track gives 200, and p=-5
            // gives 0.
            double fraction = Math.Max(0.0, Math.Min(1.0, p / max));
            double w = track * fraction;
            return (double.IsNaN(w) || double.IsInfinity(w)) ? 0.0 : w;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();

        /// <summary>
        /// Unboxes only double, float, int or decimal; any other type, including null or a string,
        /// gets the fallback.
        /// </summary>
        private static double SafeToDouble(object o, double fallback)
        {
            if (o is double d) return d;
            if (o is float f) return f;
            if (o is int i) return i;
            if (o is decimal m) return (double)m;
            return fallback;
        }
    }
}
