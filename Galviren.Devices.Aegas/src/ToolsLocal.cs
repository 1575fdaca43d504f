using System;
using System.Collections.Generic;
using System.Linq;

namespace Galviren.Devices.Aegas
{
    /// <summary>
    /// Small text helpers of the Pegas driver.
    /// </summary>
    internal static class ToolsLocal
    {
        /// <summary>
        /// The text as a whole number, or null when it is none.
        /// </summary>
        public static int? ToInt(string value)
        {
            return int.TryParse(value?.Trim(), out var result) ? result : (int?)null;
        }

        /// <summary>
        /// Joins the lines with the separator; skipEmpty leaves empty lines out.
        /// </summary>
        public static string Join(List<string> lines, bool skipEmpty, string separator)
        {
            return string.Join(separator, (lines ?? new List<string>()).Where(e => !skipEmpty || !string.IsNullOrEmpty(e)));
        }

        /// <summary>
        /// Pads the text on the left to the length with the fill text repeated.
        /// </summary>
        public static string PadLeft(string text, int length, string fill)
        {
            text ??= "";
            if (string.IsNullOrEmpty(fill) || text.Length >= length)
                return text;
            var pad = string.Concat(Enumerable.Repeat(fill, (length - text.Length) / fill.Length + 1));
            return pad.Substring(0, length - text.Length) + text;
        }
    }
}
