/*
 * Code-behind of the Colors resource dictionary, which loads its XAML.
 */
using Microsoft.Maui.Controls;

namespace HelloMaui.Resources.Styles
{
    public partial class Colors : ResourceDictionary
    {
        public Colors()
        {
            InitializeComponent();
        }
    }
}
