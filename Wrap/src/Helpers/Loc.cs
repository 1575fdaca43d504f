using System.ComponentModel;
using System.Globalization;
using Wrap.Properties;

namespace Wrap.Helpers;

/// <summary>
/// The app's texts in the current language, for bindings: <c>{str:Translate Key}</c> binds to
/// <c>Loc.Texts[Key]</c>, and <see cref="SetCulture"/> switches the language of every such binding.
/// </summary>
public static class Loc
{
    public static Texts Current { get; } = new();

    public static void SetCulture(string code)
    {
        var culture = new CultureInfo(code);
        AppResources.Culture = culture;
        Current.Raise();
    }

    /// <summary>Indexer source of the bindings: the text of a key, or the key when it has none.</summary>
    public sealed class Texts : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public string this[string key] => AppResources.ResourceManager.GetString(key, AppResources.Culture) ?? key;

        internal void Raise() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }
}

/// <summary>XAML <c>{str:Translate Key}</c>: a binding to the key's text that follows <see cref="Loc.SetCulture"/>.</summary>
[ContentProperty(nameof(Key))]
public class TranslateExtension : IMarkupExtension<BindingBase>
{
    public string Key { get; set; } = string.Empty;

    public BindingBase ProvideValue(IServiceProvider serviceProvider) =>
        new Binding($"[{Key}]", BindingMode.OneWay, source: Loc.Current);

    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
}
