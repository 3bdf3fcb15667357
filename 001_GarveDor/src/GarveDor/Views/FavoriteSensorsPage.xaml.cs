/*
 * Shows favorite sensors in a Syncfusion list grouped by device title, with pull-to-refresh and a
 * header that reflows between portrait and landscape. The page creates its view model. It loads
 * data on first appearance and on each pull through RefreshData, which turns the refresh spinner
 * on. The spinner turns off when the view model raises any property change.
 */
using GarveDor.Helpers;
using GarveDor.Models;
using GarveDor.ViewModels;
using Syncfusion.DataSource;
using Syncfusion.ListView.XForms;
using Syncfusion.SfPullToRefresh.XForms;
using System;
using System.ComponentModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FavoriteSensorsPage : ContentPage
    {
        readonly FavoriteSensorsViewModel _viewModel;

        public FavoriteSensorsPage()
        {
            InitializeComponent();

            BindingContext = _viewModel = new FavoriteSensorsViewModel();

            _viewModel.PropertyChanged += Handle_ViewModelChanged;

            SensorListView.DataSource.GroupDescriptors.Add(new GroupDescriptor() { PropertyName = "DeviceTitle" });
        }

        /// <summary>
        /// Any property change, not only a finished load, stops the spinner, so it stays on until
        /// the view model raises some change.
        /// </summary>
        void Handle_ViewModelChanged(object sender, PropertyChangedEventArgs e)
        {
            PullToRefresh.IsRefreshing = false;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Runs only while the view model is not yet initialized: the header grows by the iOS
            // top safe-area inset so it clears that area, and the first load starts.
            if (!_viewModel.IsInitialized)
            {
                var safeInsets = this.On<iOS>().SafeAreaInsets();
                Header.HeightRequest += safeInsets.Top;

                RefreshData();
            }

            // Set on every appearance, so a name changed in Settings elsewhere shows when the user
            // returns.
            CustomerName.Text = Settings.CustomerName;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Equal width and height count as landscape. For example, 400x800 gives a vertical,
            // centered header, while 800x400 puts the title at the start and pushes the name to
            // the end.
            if (width < height)
            {
                // We're in Portrait mode
                Header.Orientation = StackOrientation.Vertical;

                PageTitle.VerticalOptions = LayoutOptions.Start;
                PageTitle.HorizontalOptions = LayoutOptions.Center;
                PageTitle.HorizontalTextAlignment = TextAlignment.Center;

                CustomerName.HorizontalOptions = LayoutOptions.Center;
                CustomerName.HorizontalTextAlignment = TextAlignment.Center;
            }
            else
            {
                // We're in landscape mode
                Header.Orientation = StackOrientation.Horizontal;

                PageTitle.VerticalOptions = LayoutOptions.Center;
                PageTitle.HorizontalOptions = LayoutOptions.Start;
                PageTitle.HorizontalTextAlignment = TextAlignment.Start;

                CustomerName.HorizontalOptions = LayoutOptions.EndAndExpand;
                CustomerName.HorizontalTextAlignment = TextAlignment.End;
            }
        }

        void Handle_RefreshRequest(object sender, EventArgs e)
        {
            RefreshData();
        }

        /// <summary>
        /// Called without being awaited from both OnAppearing and pull requests; the spinner is
        /// switched on here and off only by Handle_ViewModelChanged.
        /// </summary>
        async void RefreshData()
        {
            PullToRefresh.IsRefreshing = true;

            var command = new CommandWithAuth(this.Content,
                                              _viewModel.LoadData,
                                              false);

            await command.ExecuteAsync();
        }
    }
}
