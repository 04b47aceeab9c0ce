/*
 * One-way Avalonia binding converters that turn a boolean into a brush, a status word, a height or
 * an opacity. Each ConvertBack throws NotSupportedException, so these converters only work in
 * one-way bindings.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace SoundFactory.Views
{
    /// <summary>true → green (available/on), false → grey.</summary>
    public class BoolToColorConverter : IValueConverter
    {
        /// <summary>
        /// Parses a new brush on every call. Any value other than a boxed true, including null or a
        /// non-bool, takes the grey branch.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is true ? Brush.Parse("#22C55E") : Brush.Parse("#71717A");

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>true → "Available", false → "Not found".</summary>
    public class BoolToStatusConverter : IValueConverter
    {
        /// <summary>
        /// Returns fixed English text; the culture argument is ignored.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is true ? "Available" : "Not found";

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>true (player shown) → the player bar's height, false → 0.</summary>
    public class BoolToPlayerHeightConverter : IValueConverter
    {
        /// <summary>
        /// Returns a double so the result can feed a Height property directly. A null value
        /// collapses the bar to 0.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is true ? 72.0 : 0.0;

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>true → fully opaque, false → dimmed.</summary>
    public class BoolToOpacityConverter : IValueConverter
    {
        /// <summary>
        /// A value of 0.4 keeps the control visible but dimmed. Null or unknown values also dim it.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is true ? 1.0 : 0.4;

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
