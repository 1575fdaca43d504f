/*
 * Category attribute whose text is looked up in resources, optionally with a prefix, instead of
 * being fixed. With no resource type, the lookup uses this assembly's PegasResources manager. With
 * a type, it reads that type's static ResourceManager property by reflection. A found value is
 * returned as prefix plus text, and a missing key returns the bare resource name without the
 * prefix.
 */
using System;
using System.ComponentModel;

namespace Galviren.Devices.Aegas
{
  /// <summary>
  /// System.ComponentModel.CategoryAttribute. Supported
  /// localizations.
  ///     [LocalizedCategory("GreetingCategory", typeof(LocalizationResources))]
  ///     public string Greeting
  ///     {
  ///         get { return _greeting; }
  ///     }
  /// </summary>
  internal class LocalizedCategoryAttribute : CategoryAttribute
  {
    private readonly string _resourceName;
    /// <summary>
    /// Starts empty, so the constructors that take no prefix add nothing to the found text.
    /// </summary>
    private readonly string _prefix = string.Empty;

    private readonly Type _resourceType;

    public LocalizedCategoryAttribute(string resourceName)
    {
      _resourceName = resourceName;
    }

    public LocalizedCategoryAttribute(string resourceName, Type resourceType)
    {
      _resourceType = resourceType;
      _resourceName = resourceName;
    }

    /// <summary>
    /// Two strings are read as prefix first, then resource name.
    /// </summary>
    public LocalizedCategoryAttribute(string prefix, string resourceName)
    {
      _resourceName = resourceName;
      _prefix = prefix;
    }

    public LocalizedCategoryAttribute(string prefix, string resourceName, Type resourceType)
    {
      _resourceType = resourceType;
      _resourceName = resourceName;
      _prefix = prefix;
    }

    /// <summary>
    /// Localized category text; the base class reads it through GetLocalizedString.
    /// </summary>
    public string Category
    {
      get
      {
        if (_resourceType == null)
        {
          // Example: prefix "* " and found text "Print" give "* Print"; a missing key returns just
          // the key.
          return LocalResourceManager.GetStringOrEmpty(_resourceName, _prefix);
        }
        else
        {
          return LocalResourceManager.GetStringOrEmpty(_resourceName, _prefix, _resourceType);
        }
      }
    }

    /// <summary>
    /// The base Category getter calls this, so readers going through CategoryAttribute also get the
    /// resource text and not the base's stored value.
    /// </summary>
    protected override string GetLocalizedString(string value)
    {
      return Category;
    }
  }
}
