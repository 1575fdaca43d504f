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
    }
}
