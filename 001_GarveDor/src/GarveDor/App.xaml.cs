using GarveDor.Helpers;
using GarveDor.ThemeResources;
using GarveDor.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GarveDor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        // The phone's own theme, followed when the display mode is "default".
        public static OSAppTheme AppTheme { get; private set; }

        public App()
        {
            InitializeComponent();
            AppTheme = RequestedTheme;

            // The theme is the only merged dictionary: pages read their colours from MergedDictionaries.First().
            var dark = Settings.DisplayMode == "dark" || (Settings.DisplayMode == "default" && AppTheme == OSAppTheme.Dark);
            Resources.MergedDictionaries.Add(dark ? (ResourceDictionary)new DarkTheme() : new LightTheme());
            Properties["displayMode"] = dark ? "dark" : "light";

            MainPage = new NavigationPage(new EquipmentPage());
        }
    }
}
