/*
 * Shows app details: the constructor fills an AppInfo binding context from the platform IAppInfo
 * service, and the first time the page appears, the header is heightened by the iOS top safe-area
 * inset.
 */
using GarveDor.Models;
using GarveDor.Services;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : ContentPage
    {
        AppInfo _viewModel;
        /// <summary>
        /// OnAppearing runs on every visit, so without this flag the inset would be added again
        /// each time the page shows.
        /// </summary>
        bool _safeAreaApplied;

        public AboutPage()
        {
            InitializeComponent();

            BindingContext = _viewModel = new AppInfo();
            _viewModel.AppName = DependencyService.Get<IAppInfo>().GetAppName();
            _viewModel.CopyRight = DependencyService.Get<IAppInfo>().GetCopyRight();
            _viewModel.VersionNumber = DependencyService.Get<IAppInfo>().GetVersionNumber();
            _viewModel.BuildNumber = DependencyService.Get<IAppInfo>().GetBuildNumber();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            var insets = this.On<Xamarin.Forms.PlatformConfiguration.iOS>().SafeAreaInsets();
            if (!_safeAreaApplied)
            {
                // A HeightRequest of 60 with a top inset of 47 becomes 107.
                Header.HeightRequest += insets.Top;
                _safeAreaApplied = true;
            }
        }
    }
}
