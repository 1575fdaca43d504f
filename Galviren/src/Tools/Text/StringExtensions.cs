/*
 * Null-tolerant string helpers: an emptiness check, invariant lower-casing and removal of
 * diacritics through Unicode decomposition.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace Tools.Text
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Lower case, "" for null.
        /// </summary>
        public static string ToLowerOrEmpty(this string value)
        {
            // The invariant culture keeps the result the same under every user locale.
            return value?.ToLowerInvariant() ?? "";
        }

        /// <summary>
        /// The text without diacritics (č → c, ľ → l).
        /// </summary>
        public static string ConvertNationalToBasic(this string value)
        {
            if (value == null)
                return null;
            // FormD splits č into c plus a combining caron, which is a NonSpacingMark and is
            // filtered out; the next line recomposes what remains.
            var chars = value.Normalize(NormalizationForm.FormD).Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark);
            return new string(chars.ToArray()).Normalize(NormalizationForm.FormC);
        }
    }
}
