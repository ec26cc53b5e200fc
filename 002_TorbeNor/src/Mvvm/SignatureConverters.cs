/*
 * Two converters turn a SignatureInfo.Standing into an icon symbol and a brush; Unverified and
 * ChangedAllowed share the warning brush but keep separate icons.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using TorbeNor.Services;
using Wpf.Ui.Controls;
using SignatureInfo = TorbeNor.Services.SignatureInfo;

namespace TorbeNor.Mvvm;

public sealed class SignatureIconConverter : IValueConverter
{
    /// <summary>
    /// Any other Standing, null, or a value of another type falls to Dismiss24, the same as the
    /// default arm.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        value is SignatureInfo.Standing s
            ? s switch
            {
                SignatureInfo.Standing.Sealed => SymbolRegular.Checkmark24,
                SignatureInfo.Standing.ChangedAllowed => SymbolRegular.Warning24,
                SignatureInfo.Standing.Unverified => SymbolRegular.ShieldQuestion24,
                _ => SymbolRegular.Dismiss24
            }
            : SymbolRegular.Dismiss24;

    public object ConvertBack(object value, Type t, object p, CultureInfo c) =>
        Binding.DoNothing;
}

public sealed class SignatureColorConverter : IValueConverter
{
    /// <summary>
    /// Brushes are built once, and the same instances are returned for every conversion rather than
    /// allocated per call.
    /// </summary>
    private static readonly SolidColorBrush Good = new(Color.FromRgb(46, 160, 67));
    private static readonly SolidColorBrush Warn = new(Color.FromRgb(249, 168, 37));
    private static readonly SolidColorBrush Bad = new(Color.FromRgb(209, 52, 56));

    /// <summary>
    /// Mirrors the icon mapping: Sealed is the only standing that yields Good, and anything
    /// unrecognized yields Bad.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        value is SignatureInfo.Standing s
            ? s switch
            {
                SignatureInfo.Standing.Sealed => Good,
                SignatureInfo.Standing.ChangedAllowed => Warn,
                SignatureInfo.Standing.Unverified => Warn,
                _ => Bad
            }
            : Bad;

    public object ConvertBack(object value, Type t, object p, CultureInfo c) =>
        Binding.DoNothing;
}
