/*
 * Keeps a first-run flag in the injected preferences store under the key "IsFirstRun", which reads
 * true until false is stored.
 */
using Microsoft.Maui.Storage;

namespace Wrap.Services
{
    /// <summary>First-run flag persisted in Preferences (default shared container).</summary>
    internal class WelcomePreferences
    {
        public WelcomePreferences(IPreferences preferences) => _preferences = preferences;

        public bool IsFirstRun
        {
            // A null sharedName uses the default container.
            get => _preferences.Get(nameof(IsFirstRun), true, null);
            set => _preferences.Set(nameof(IsFirstRun), value, null);
        }

        private IPreferences _preferences;
    }
}
