/*
 * Resource dictionary for the dark theme, filled from its XAML when constructed.
 */
using GarveDor.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GarveDor.ThemeResources
{
    public partial class DarkTheme : ResourceDictionary
    {
        public DarkTheme() => InitializeComponent();
    }
}
