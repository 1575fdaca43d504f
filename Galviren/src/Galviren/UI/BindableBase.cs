using System.ComponentModel;

namespace Galviren.UI
{
    /// <summary>
    /// Base of objects bound to the settings UI.
    /// </summary>
    public class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
