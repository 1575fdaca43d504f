/*
 * Looks up an application resource by key, first in the app's own resource dictionary, then in
 * each merged dictionary in order, and returns the first match cast to T.
 */
using Wrap.ViewModels;

namespace Wrap.Resources.Styles
{
    internal static class AppStyles
    {
        //Callerin neveri typ, tak je to univerzalni metoda pro zisk resource jakeholkoli typu
        public static T GetResource<T>(string resourceName)
        {

            if (Application.Current?.Resources.TryGetValue(resourceName, out var value) ?? false)
            {
                return (T)value!;
            }

            foreach (var resEntry in Application.Current?.Resources.MergedDictionaries ?? [])
            {
                if (resEntry.TryGetValue(resourceName, out var resEntryValue))
                {
                    return (T)resEntryValue!;
                }
            }
            // Reached when there is no current Application or when no dictionary holds the key.
            throw new KeyNotFoundException("Resource " + resourceName + " not found");

        }
    }
}
