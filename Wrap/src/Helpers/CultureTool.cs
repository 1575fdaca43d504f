/*
 * Applies one culture code to the current thread, to the defaults for new threads, and to the
 * resources and Loc. Languages lists the selectable codes.
 */
using Microsoft.Extensions.Logging;
using Wrap.Properties;
using System.Globalization;

namespace Wrap.Helpers;

public static class CultureTool
{
    public static readonly List<Language> Languages = new()
    {
        new Language { Name = "English", Code = "en" },
        new Language { Name = "Slovensky", Code = "sk" },
        new Language { Name = "Český", Code = "cs" },
    };

    public static bool SetCultureInfo(string code)
    {
        try
        {
            var culture = new CultureInfo(code);

            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;

            //C# resources
            AppResources.Culture = culture;
            //C# method
            Loc.SetCulture(code);
        }
        catch
        {
            // An unknown code makes the CultureInfo constructor throw, so nothing is changed and
            // false is returned. A failure after the assignments leaves them in place.
            App.Log?.LogWarning($"Can't set CultureInfo code:{code}");
            return false;
        }

        return true;
    }

    public class Language
    {
        public string Name;  //name on screen
        public string Code;

        /// <summary>
        /// Lists bound to these items display Name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
