using System.Globalization;

namespace Tools
{
    /// <summary>
    /// Numbers written in hexadecimal (USB vendor and product ids).
    /// </summary>
    public static class HexDump
    {
        /// <summary>
        /// The hexadecimal text (with or without "0x") as a number, or defaultValue when it is none.
        /// </summary>
        public static int ToIntFromHex(this string value, int defaultValue = 0)
        {
            var text = (value ?? "").Trim();
            if (text.StartsWith("0x", System.StringComparison.OrdinalIgnoreCase))
                text = text.Substring(2);
            return int.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var number) ? number : defaultValue;
        }
    }
}
