using System;
using System.Resources;
using System.Threading;
using System.Reflection;

namespace Galviren.Devices.Aegas
{
  /// <summary>
  /// Central lookup for all localized attributes; every lookup uses the thread's current UI
  /// culture.
  /// </summary>
  internal class LocalResourceManager
  {
    /// <summary>
    /// Returns the cached manager of the generated resource class, which is created on first use.
    /// </summary>
    private static ResourceManager localResource
    {
      get { return Properties.PegasResources.ResourceManager; }
    }


    /// <summary>
    /// Returns value of resource from the resourcemanager of the type provided as parameter.
    /// It takes current culture info from current thread.
    /// If the type provides no resource manager, it returns value "[[resourceName]]"
    /// If value is not found in resource, it returns null.
    /// </summary>
    /// <param name="resourceName"></param>
    /// <param name="resourceType"></param>
    /// <returns></returns>
    public static string GetStringOrNull(string resourceName, Type  resourceType)
    {
      // Finds the type's static ResourceManager property, public or not. If the type has no such
      // property, this throws rather than falling back to the "[[name]]" text.
      ResourceManager resourceManager = resourceType.GetProperty("ResourceManager", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null, null) as ResourceManager;
      return GetStringOrNull(resourceName, resourceManager);
    }

    /// <summary>
    /// Returns value of resource from the resourcemanager provided as parameter.
    /// It takes current culture info from current thread.
    /// If no resource manager is specified, it returns value "[[resourceName]]"
    /// If value is not found in resource, it returns null.
    /// </summary>
    /// <param name="resourceName"></param>
    /// <param name="resourceManager"></param>
    /// <returns></returns>
    public static string GetStringOrNull(string resourceName, ResourceManager resourceManager)
    {
      // A null manager gives a visible placeholder, for example "[[Aegas_OpenDrawer]]", so an
      // unlinked key shows up on screen.
      if (resourceManager == null)
        return string.Format("[[{0}]]", resourceName);
      // The UI culture is passed explicitly, so the generated class's Culture override is
      // bypassed.
      return resourceManager.GetString(resourceName, Thread.CurrentThread.CurrentUICulture);
    }

    /// <summary>
    /// Returns value of resource from the resourcemanager of the type provided as parameter.
    /// It takes current culture info from current thread.
    /// If value is not found in resource, it returns empty string.
    /// </summary>
    /// <param name="resourceName"></param>
    /// <param name="resourceType"></param>
    /// <returns></returns>
    public static string GetStringOrEmpty(string resourceName, Type resourceType)
    {
      return GetStringOrNull(resourceName, resourceType) ?? string.Empty;
    }

    /// <summary>
    /// Returns prefixed value of resource from the resourcemanager of the type provided as parameter.
    /// It takes current culture info from current thread.
    /// If value is not found in resource, it returns the resource name.
    /// </summary>
    /// <param name="resourceName"></param>
    /// <param name="prefix"></param>
    /// <param name="resourceType"></param>
    /// <returns></returns>
    public static string GetStringOrEmpty(string resourceName, string prefix, Type resourceType)
    {
      var rn = GetStringOrNull(resourceName, resourceType);
      // Found text gets the prefix. A missing key returns the bare name: with prefix "1. " and a
      // missing key "X", the result is "X", not "1. X".
      return rn == null ? (resourceName) : prefix+rn;
    }

    /// <summary>
    /// Returns value of resource from the resourcemanager provided as parameter.
    /// It takes current culture info from current thread.
    /// If no resource manager is specified, it uses Sarah.Devices.Aegas.Properties.PegasResources.ResourceManager
    /// If value is not found in resource, it returns empty string.
    /// </summary>
    /// <param name="resourceName"></param>
    /// <param name="resourceManager"></param>
    /// <returns></returns>
    public static string GetStringOrEmpty(string resourceName, ResourceManager resourceManager = null)
    {
      // Null falls back to this plug-in's resources, so the placeholder branch is never reached
      // from here.
      return GetStringOrNull(resourceName, resourceManager ?? localResource) ?? string.Empty;
    }

    /// <summary>
    /// Returns prefixed value of resource from the resourcemanager provided as parameter.
    /// It takes current culture info from current thread.
    /// If no resource manager is specified, it uses Sarah.Devices.Aegas.Properties.PegasResources.ResourceManager
    /// If value is not found in resource, it returns the resource name.
    /// </summary>
    /// <param name="resourceName"></param>
    /// <param name="prefix"></param>
    /// <param name="resourceManager"></param>
    /// <returns></returns>
    public static string GetStringOrEmpty(string resourceName, string prefix, ResourceManager resourceManager = null)
    {
      // Same rule as the type-based overload: the prefix is applied only to found text.
      var rn = GetStringOrNull(resourceName, resourceManager ?? localResource);
      return rn == null ? (resourceName) : prefix + rn;
    }
  }
}
