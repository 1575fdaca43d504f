using System;
using System.Collections.Generic;
using System.Linq;

namespace Tools
{
    /// <summary>
    /// Text read as the editors write it: flags as True/False (or 1/0), code lists as "a; b".
    /// </summary>
    public static class ConvertExtensions
    {
        /// <summary>
        /// The text as a flag ("true"/"false" in any case, or a number: non-zero is true), or defaultValue.
        /// </summary>
        public static bool ToBool(this string value, bool defaultValue = false)
        {
            if (bool.TryParse(value?.Trim(), out var flag))
                return flag;
            var number = value.ToInt();
            return number == null ? defaultValue : number != 0;
        }

        /// <summary>
        /// The items of a list written with ";" or "," between them, trimmed, empty ones left out.
        /// </summary>
        public static List<string> SplitToString(this string value)
        {
            return (value ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }
    }
}
