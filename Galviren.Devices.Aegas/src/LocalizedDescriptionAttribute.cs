/*
 * Description attribute that looks up its text in resources on every read of Description, so the
 * text follows the thread's current UI culture. Without a resource type it uses this assembly's
 * PegasResources manager; with one, it uses that type's static ResourceManager property. A missing
 * key gives an empty string rather than the key.
 */
using System;

namespace Galviren.Devices.Aegas
{
  /// <summary>
  /// System.ComponentModel.DescriptionAttribute. Supported
  /// lokalizaciu
  ///     [LocalizedDescription("HELLO_WORLD", typeof(LocalizationResources))]
  ///     public string Greeting
  ///     {
  ///         get { return _greeting; }
  ///     }
  /// http://www.codeproject.com/Articles/27393/Localizing-DisplayName-or-Description-attributes/
  /// </summary>
  internal class LocalizedDescriptionAttribute : System.ComponentModel.DescriptionAttribute
  {
    private readonly string _resourceName;
    private readonly Type _resourceType;

    public LocalizedDescriptionAttribute(string resourceName)
    {
      _resourceName = resourceName;
    }

    public LocalizedDescriptionAttribute(string resourceName, Type resourceType)
    {
      _resourceType = resourceType;
      _resourceName = resourceName;
   }

    public override string Description
    {
      get
      {
        if (_resourceType == null)
        {
          return LocalResourceManager.GetStringOrEmpty(_resourceName);
        }
        else
        {
          return LocalResourceManager.GetStringOrEmpty(_resourceName, _resourceType);
        }
      }
    }
  }
}
