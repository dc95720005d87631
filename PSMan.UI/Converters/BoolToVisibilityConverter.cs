/*
 * WPF binding converters that turn view-model values into what XAML needs: visibility, booleans,
 * brushes and display strings. None of the classes keeps per-binding state, so one instance can
 * serve many bindings. The log-line brushes are the only shared state. Every ConvertBack here
 * except the two bool-to-visibility ones throws NotSupportedException, so those converters only
 * suit one-way bindings. Timestamps are treated as UTC and shown in local time. A DateTime whose
 * Kind is Local or Unspecified is relabelled as UTC before conversion.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PSMan.UI.Converters
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// The pattern "is true" only matches a boxed bool true, so false, null and any non-bool
        /// value all give Collapsed.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c)
            => value is true ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Only Visible maps back to true; Hidden and Collapsed both read back as false.
        /// </summary>
        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => value is Visibility v && v == Visibility.Visible;
    }

    public class InverseBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
            => value is true ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// Only Collapsed maps back to true, so Hidden reads back as false even though it also
        /// hides the element.
        /// </summary>
        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => value is Visibility v && v == Visibility.Collapsed;
    }

    public class NullToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
            => value == null ? Visibility.Collapsed : Visibility.Visible;
        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => throw new NotSupportedException();
    }

    public class InverseNullToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
            => value == null ? Visibility.Visible : Visibility.Collapsed;
        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => throw new NotSupportedException();
    }

    public class NullToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c) => value != null;
        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => throw new NotSupportedException();
    }

    public class IntToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Requires a boxed int, so zero, negatives and other numeric types such as long or double
        /// all give Collapsed.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c)
            => value is int i && i > 0 ? Visibility.Visible : Visibility.Collapsed;
        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => throw new NotSupportedException();
    }

    public class BoolToBrushConverter : IValueConverter
    {
        /// <summary>
        /// The parameter is "trueColour|falseColour", and each part is parsed by BrushConverter, so
        /// any colour string it accepts works; a non-string or absent parameter uses the built-in
        /// pair.
        /// </summary>
        public object Convert(object value, Type t, object param, CultureInfo c)
        {
            var parts = (param as string ?? "#ffffff|#888888").Split('|');
            // With a one-part parameter such as "Red", true gives Red and false falls back to the
            // same second colour as the built-in pair.
            string color = value is true ? parts[0] : parts.Length > 1 ? parts[1] : "#888888";
            // A new brush is created on every call, so bound elements never share a brush
            // instance.
            return new System.Windows.Media.BrushConverter().ConvertFrom(color)!;
        }
        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => throw new NotSupportedException();
    }

    public class UtcToLocalDateConverter : IValueConverter
    {
        public object Convert(object value, Type t, object param, CultureInfo c)
        {
            // A DateTimeOffset is reduced to its UTC instant; any other type, including null,
            // produces an empty string.
            DateTime? utc = value switch
            {
                DateTime d      => d,
                DateTimeOffset dto => dto.UtcDateTime,
                _               => null
            };
            if (utc is null) return string.Empty;
            // Values whose Kind is Local or Unspecified are relabelled as UTC without shifting the
            // clock, so the stored value must already be UTC. Example: 14:05:30 stored as
            // Unspecified and shown in a UTC+2 zone becomes 16:05 in the compact form.
            var local = utc.Value.Kind == DateTimeKind.Utc
                ? utc.Value.ToLocalTime()
                : DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc).ToLocalTime();
            // Compact form drops seconds; long form available via param "long".
            var fmt = param as string == "long" ? "dd-MM-yy HH:mm:ss" : "dd-MM-yy HH:mm";
            // Formatting uses the current thread culture rather than the binding's culture
            // argument, with a fixed day-month-year pattern and a two-digit year.
            return local.ToString(fmt);
        }
        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => throw new NotSupportedException();
    }

    public class RunInfoConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type t, object param, CultureInfo c)
        {
            // Expects bindings in the order name, who, start, and optionally stop; with fewer than
            // three values the whole text is empty.
            if (values.Length < 3) return string.Empty;
            var name   = values[0]?.ToString() ?? "";
            var who    = values[1]?.ToString() ?? "";
            var start  = ToLocal(values[2]);
            // A fourth value that is absent or not a DateTime is shown as an ellipsis, giving text
            // like "Backup  ·  svc  ·  <start> → …".
            var stop   = ToLocal(values.Length > 3 ? values[3] : null);
            var startStr = start?.ToString("dd-MM-yy HH:mm:ss") ?? "";
            // Stop shows only the time of day, so a run that ends on a later day does not show its
            // end date.
            var stopStr  = stop?.ToString("HH:mm:ss")           ?? "…";
            return $"{name}  ·  {who}  ·  {startStr} → {stopStr}";
        }
        /// <summary>
        /// Same UTC relabelling rule as UtcToLocalDateConverter, but only DateTime is accepted
        /// here, so a DateTimeOffset is treated like null.
        /// </summary>
        private static DateTime? ToLocal(object? v) => v is DateTime d
            ? (d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : DateTime.SpecifyKind(d, DateTimeKind.Utc).ToLocalTime())
            : null;
        public object[] ConvertBack(object value, Type[] t, object p, CultureInfo c)
            => throw new NotSupportedException();
    }

    public class RunStatusToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            // Any value that is not a RunStatus, and any status not listed below, is painted
            // White.
            if (value is PSMan.Core.Enums.RunStatus status)
                return status switch
                {
                    PSMan.Core.Enums.RunStatus.Succeeded => System.Windows.Media.Brushes.LightGreen,
                    PSMan.Core.Enums.RunStatus.Running   => System.Windows.Media.Brushes.SkyBlue,
                    PSMan.Core.Enums.RunStatus.Failed    => System.Windows.Media.Brushes.Salmon,
                    PSMan.Core.Enums.RunStatus.TimedOut  => System.Windows.Media.Brushes.Orange,
                    PSMan.Core.Enums.RunStatus.Pending   => System.Windows.Media.Brushes.LightGray,
                    PSMan.Core.Enums.RunStatus.Cancelled => System.Windows.Media.Brushes.MediumPurple,
                    _                        => System.Windows.Media.Brushes.White
                };
            return System.Windows.Media.Brushes.White;
        }
        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Colour applied to log lines based on level tokens.
    /// ERR/CRT → red, WRN → amber, indented lines → dim, else default foreground.
    /// </summary>
    public class LogLineForegroundConverter : IValueConverter
    {
        /// <summary>
        /// Static, so every converter instance and every log line it colours share these brush
        /// objects.
        /// </summary>
        private static readonly System.Windows.Media.SolidColorBrush _normal =
            new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xCD, 0xD6, 0xF4));
        private static readonly System.Windows.Media.SolidColorBrush _dim =
            new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xA6, 0xAD, 0xC8));
        private static readonly System.Windows.Media.SolidColorBrush _warning =
            new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xF9, 0xE2, 0xAF));
        private static readonly System.Windows.Media.SolidColorBrush _error =
            new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xF3, 0x8B, 0xA8));

        public object Convert(object value, Type t, object? p, CultureInfo c)
        {
            if (value is string s)
            {
                // Errors are tested first, so a line holding both an error and a warning token
                // gets the error brush; tokens must directly follow "] " and matching is
                // case-sensitive.
                if (s.Contains("] [ERR]") || s.Contains("] [CRT]")) return _error;
                if (s.Contains("] [WRN]"))                          return _warning;
                // Indentation only counts when no level token matched, so an indented error line
                // still takes the error brush.
                if (s.StartsWith("   ") || s.StartsWith("\t"))      return _dim;
            }
            return _normal;
        }
        public object ConvertBack(object value, Type t, object? p, CultureInfo c)
            => throw new NotSupportedException();
    }
}
