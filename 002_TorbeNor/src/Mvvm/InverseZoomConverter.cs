/*
 * Returns the reciprocal of a zoom factor, optionally multiplied by a numeric parameter;
 * non-double or NaN input counts as 1.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TorbeNor.Mvvm;

public sealed class InverseZoomConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        double zoom = value is double d ? d : 1.0;
        if (double.IsNaN(zoom)) zoom = 1.0;
        // Values below 0.01, including zero and negatives, are clamped, so the result never
        // exceeds 100 before the parameter factor is applied.
        if (zoom < 0.01) zoom = 0.01;   // avoid divide-by-zero & infinity

        double inverse = 1.0 / zoom;

        // optional parameter lets you fine-tune, e.g. "1.05"
        if (parameter != null && double.TryParse(parameter.ToString(),
                                                 NumberStyles.Float,
                                                 CultureInfo.InvariantCulture,
                                                 out var factor))
            inverse *= factor;

        // E.g. zoom 2 with parameter "1.05" returns 0.525; an unparsable parameter leaves it at
        // 0.5.
        return inverse;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
