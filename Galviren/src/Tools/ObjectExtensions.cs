using System;
using System.Globalization;

namespace Tools
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// The value's text, or "" for null.
        /// </summary>
        public static string ToStringOrDefault(this object value)
        {
            return value?.ToString() ?? "";
        }

        /// <summary>
        /// The trimmed text, or "" for null.
        /// </summary>
        public static string TrimOrDefault(this string value)
        {
            return value?.Trim() ?? "";
        }

        /// <summary>
        /// The value as a whole number (text read invariantly), or defaultValue when it is none.
        /// </summary>
        public static int? ToInt(this object value, int? defaultValue = null)
        {
            var number = value.ToDecimal();
            return number == null || number != Math.Truncate(number.Value) || number < int.MinValue || number > int.MaxValue ? defaultValue : (int)number.Value;
        }

        /// <summary>
        /// The value as a number (text read with '.' or ','), or defaultValue when it is none.
        /// </summary>
        public static decimal? ToDecimal(this object value, decimal? defaultValue = null)
        {
            switch (value)
            {
                case null:
                    return defaultValue;
                case string text:
                    return decimal.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;
                case IConvertible convertible:
                    try
                    {
                        return convertible.ToDecimal(CultureInfo.InvariantCulture);
                    }
                    catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
                    {
                        return defaultValue;
                    }
                default:
                    return defaultValue;
            }
        }

        /// <summary>
        /// The text as a date in the format, or defaultValue when it is none.
        /// </summary>
        public static DateTime? ToDateTime(this string value, string format, DateTime? defaultValue = null)
        {
            return DateTime.TryParseExact(value?.Trim(), format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result) ? result : defaultValue;
        }
    }
}
