/*
 * Resource dictionary for the light theme, whose constructor loads the entries defined in its
 * XAML.
 */
using GarveDor.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GarveDor.ThemeResources
{
    public partial class LightTheme : ResourceDictionary
    {
        public LightTheme() => InitializeComponent();
    }
}
