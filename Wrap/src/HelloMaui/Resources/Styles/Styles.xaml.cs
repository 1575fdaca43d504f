/*
 * A resource dictionary whose entries come from its paired XAML markup.
 */
using Microsoft.Maui.Controls;

namespace HelloMaui.Resources.Styles
{
    public partial class Styles: ResourceDictionary
    {
        public Styles()
        {
            // Generated from the XAML, this call fills the dictionary's entries.
            InitializeComponent();
        }
    }
}
