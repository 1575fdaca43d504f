/*
 * Keeps one process-wide legislation country in static state; until SetCurrentCountry runs,
 * CurrentCountry holds the enum default, Slovakia, so IsSK reads true.
 */
namespace Sarah.Core
{
    /// <summary>
    /// Legislation country of the server (0 Slovakia: eKasa, 1 Czech Republic).
    /// </summary>
    public enum CountryCode
    {
        Slovakia = 0,
        Czech = 1,
    }

    public static class Country
    {
        public static CountryCode CurrentCountry { get; private set; }

        public static bool IsSK => CurrentCountry == CountryCode.Slovakia;
        public static bool IsCZ => CurrentCountry == CountryCode.Czech;

        /// <summary>
        /// Replaces the value with no check or event; later IsSK and IsCZ reads see the new
        /// country.
        /// </summary>
        public static void SetCurrentCountry(CountryCode countryCode)
        {
            CurrentCountry = countryCode;
        }
    }
}
