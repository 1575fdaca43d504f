namespace Wrap.Helpers;

/// <summary>The desktop shortcut of the app, made once on the first start.</summary>
public static class DesktopShortcutHelper
{
    private const string CreatedKey = "desktopShortcutCreated";

    /// <summary>
    /// Puts a shortcut to the app on the user's desktop the first time it runs; once made it is not
    /// made again (the user may delete it). With no desktop folder it is tried at the next start.
    /// </summary>
    public static void EnsureCreatedOnce()
    {
        if (Preferences.Get(CreatedKey, false)) return;
        try
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrEmpty(desktop) || !Directory.Exists(desktop)) return;

            string target;
            try
            {
                // Packaged app: started through its AppsFolder entry (Application Id "App").
                target = $"shell:AppsFolder\\{(global::Windows.ApplicationModel.Package.Current.Id.FamilyName)}!App";
            }
            catch (Exception)
            {
                target = new Uri(Environment.ProcessPath ?? string.Empty).AbsoluteUri;
            }

            File.WriteAllText(Path.Combine(desktop, AppInfo.Name + ".url"),
                $"[InternetShortcut]\r\nURL={target}\r\nIconFile={Environment.ProcessPath}\r\nIconIndex=0\r\n");
            Preferences.Set(CreatedKey, true);
        }
        catch (Exception ex)
        {
            LogTools.AppendRawLog("DesktopShortcutHelper: zastupcu na ploche sa nepodarilo vytvorit: " + ex.Message);
        }
    }
}
