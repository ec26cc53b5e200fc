/*
 * Converts a double width into half of what remains after subtracting an optional padding
 * parameter, with 1 as the floor.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace TorbeNor.Mvvm;

public sealed class HalfWidthConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        double w = value is double d ? d : 0;
        double pad = p is string s && double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var r) ? r : 0;
        double half = (w - pad) / 2;
        // E.g. width 200 with parameter "20" gives 90; width 10 with parameter "20" gives -5,
        // returned as 1.
        return half > 1 ? half : 1;
    }

    public object ConvertBack(object value, Type t, object p, CultureInfo c) =>
        Binding.DoNothing;
}
