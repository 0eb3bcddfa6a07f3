/*
 * Multi-binding converter that turns progress into a bar width. It computes progress over total,
 * clamped to 0 to 1, times the actual width less the left and right border. Fewer than four values
 * or a non-positive total give 0. Example: progress 50, total 100, width 204 and a border of 2 per
 * side give 100.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace QualityDownloader.Utils
{
    public class ProgressWidthConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
        {
            // values[0] = Progress (double), values[1] = TotalWidth, values[2] = ActualWidth, values[3] = ElementBorderThickness
            if (values == null || values.Length < 4) return 0d;

            var progress = ToDouble(values[0]);
            var total = ToDouble(values[1]);
            var actual = ToDouble(values[2]);
            // A value that is not a Thickness counts as no border.
            var border = values[3] as Thickness? ?? new Thickness(0);

            if (total <= 0) return 0d;

            var inner = Math.Max(0, actual - (border.Left + border.Right));
            var frac = Math.Clamp(progress / total, 0d, 1d);
            return inner * frac;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotSupportedException();

        /// <summary>
        /// Numbers convert with the invariant culture. Values that are not IConvertible count as 0.
        /// </summary>
        private static double ToDouble(object? o) => o switch
        {
            double d => d,
            IConvertible c => System.Convert.ToDouble(c, CultureInfo.InvariantCulture),
            _ => 0d
        };
    }
}
