/*
 * Maps a boolean binding to Visible or Collapsed, optionally inverted, and maps visibility back to
 * a boolean by the same rule.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Launcher.UI.Converters;

/// <summary>
/// Converts boolean true to <see cref="Visibility.Visible"/>; false to <see cref="Visibility.Collapsed"/> (supports inversion).
/// </summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>When true, result is inverted (true shows Collapsed).</summary>
    public bool Invert { get; set; }

    /// <inheritdoc />
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed true counts; null or any non-bool value is treated as false.
        var v = value is true;
        if (Invert)
        {
            v = !v;
        }

        return v ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <inheritdoc />
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // XOR with Invert undoes the inversion; Hidden counts the same as Collapsed.
        return (value is Visibility vis && vis == Visibility.Visible) ^ Invert;
    }
}
