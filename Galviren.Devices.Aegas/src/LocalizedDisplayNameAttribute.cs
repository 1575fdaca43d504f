/*
 * Display-name attribute that looks up its text in resources each time DisplayName is read.
 * Without a resource type it uses this assembly's PegasResources manager with an optional prefix:
 * a found value becomes prefix plus text, and a missing key returns the key itself. With a
 * resource type the prefix is not applied, and a missing key gives an empty string.
 */
using System;
using System.ComponentModel;

namespace Galviren.Devices.Aegas
{
  /// <summary>
  /// System.ComponentModel.DisplayNameAttribute. Supported
  /// localizations
  ///     [LocalizedDisplayName("HELLO_WORLD", typeof(LocalizationResources))]
  ///     public string Greeting
  ///     {
  ///         get { return _greeting; }
  ///     }
  /// Inspired By http://www.codeproject.com/KB/WPF/LocalizingAttributes.aspx
  /// </summary>
  internal class LocalizedDisplayNameAttribute : DisplayNameAttribute
  {
    private readonly string _resourceName;
    private readonly Type _resourceType;
    private readonly string _prefix = string.Empty;

    public LocalizedDisplayNameAttribute(string resourceName)
    {
      _resourceName = resourceName;
    }

    public LocalizedDisplayNameAttribute(string resourceName, Type resourceType)
    {
      _resourceType = resourceType;
      _resourceName = resourceName;
    }

    /// <summary>
    /// Two strings are read as prefix, then name; no constructor takes both a prefix and a Type.
    /// </summary>
    public LocalizedDisplayNameAttribute(string prefix, string resourceName)
    {
      _resourceName = resourceName;
      _prefix = prefix;
    }

    public override string DisplayName
    {
      get
      {
        if (_resourceType == null)
        {
          // Example: prefix "* " and found text "Print" give "* Print".
          return LocalResourceManager.GetStringOrEmpty(_resourceName, _prefix);
        }
        else
        {
          return LocalResourceManager.GetStringOrEmpty(_resourceName, _resourceType);
        }
      }
    }
  }
}
