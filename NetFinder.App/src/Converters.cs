/*
 * Two WPF binding converters. One shows an element only for a non-empty string, and the other
 * negates a bool in both directions.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace NetFinder.App;

public sealed class NonEmptyToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Any value that isn't a string, including null, counts as empty and collapses the element.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// The binding is one-way, so the source is never updated.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}

public sealed class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Values that aren't bool pass through unchanged in both directions.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b ? !b : value;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b ? !b : value;
}
