/*
 * Two WPF binding converters that invert a bool. Input that is not a bool, including null, counts
 * as not false: it gives false from the first converter and Collapsed from the second. Its
 * ConvertBack turns Visible into false and Hidden or Collapsed into true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace IdleHub.Infrastructure;

public sealed class InverseBooleanConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return value is bool b && !b;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return value is bool b && !b;
	}
}

public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		var isFalse = value is bool b && !b;
		return isFalse ? Visibility.Visible : Visibility.Collapsed;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return value is Visibility visibility && visibility != Visibility.Visible;
	}
}
