/*
 * Runs an alerts screen whose view model is created once and used as the binding context. On first
 * appearance the header is grown by the iOS top safe-area inset and a load starts. Pull-to-refresh
 * also starts a load: the spinner is switched on, the view model's LoadData runs through
 * CommandWithAuth, and the next view model property change switches the spinner off. Page size
 * picks a stacked or side-by-side header, and the two tab buttons swap styles and change the view
 * model's filter.
 */
using System;
using System.ComponentModel;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using GarveDor.ViewModels;
using GarveDor.Models;
using GarveDor.Helpers;
using Syncfusion.SfPullToRefresh.XForms;
using Syncfusion.XForms.Buttons;
using Syncfusion.ListView.XForms;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AlertsPage : ContentPage
    {
        AlertsViewModel _viewModel;

        public AlertsPage()
        {
            InitializeComponent();

            BindingContext = _viewModel = new AlertsViewModel();
            // Every property change clears the refresh spinner, not only the one that ends a load.
            _viewModel.PropertyChanged += Handle_ViewModelChanged;
        }

        void Handle_ViewModelChanged(object sender, PropertyChangedEventArgs e)
        {
            PullToRefresh.IsRefreshing = false;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // While IsInitialized stays false, each appearance adds the inset to the header height
            // again and starts another load.
            if(!_viewModel.IsInitialized)
            {
                var safeInsets = On<iOS>().SafeAreaInsets();
                Header.HeightRequest += safeInsets.Top;
                RefreshData();
            }
            // Read from Settings on every appearance, so a name changed elsewhere shows when the
            // page is revisited.
            CustomerName.Text = Settings.CustomerName;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // A 375 by 812 page stacks the header vertically with centred text. Equal width and
            // height take the side-by-side branch.
            if (width < height)
            {
                Header.Orientation = StackOrientation.Vertical;
                PageTitle.VerticalOptions = LayoutOptions.Start;
                PageTitle.HorizontalOptions = LayoutOptions.Center;
                PageTitle.HorizontalTextAlignment = TextAlignment.Center;
                CustomerName.HorizontalOptions = LayoutOptions.Center;
                CustomerName.HorizontalTextAlignment = TextAlignment.Center;
            }
            else
            {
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

        void Handle_ActiveOnlyClicked(object sender, System.EventArgs e)
        {
            // The selected tab gets the primary style and the other tab the reverse style.
            ActiveOnlyTab.Style = (Style)Application.Current.Resources["PrimaryButtonStyle"];
            AllTab.Style = (Style)Application.Current.Resources["ReversePrimaryButtonStyle"];

            _viewModel.ViewActiveOnly();
        }

        void Handle_AllClicked(object sender, System.EventArgs e)
        {
            AllTab.Style = (Style)Application.Current.Resources["PrimaryButtonStyle"];
            ActiveOnlyTab.Style = (Style)Application.Current.Resources["ReversePrimaryButtonStyle"];

            _viewModel.ViewAll();
        }

        /// <summary>
        /// Callers don't await this method, so a new refresh can start before an earlier load ends.
        /// </summary>
        async void RefreshData()
        {
            PullToRefresh.IsRefreshing = true;

            var commandWithAuth = new CommandWithAuth(Content, _viewModel.LoadData, false);
            await commandWithAuth.ExecuteAsync();
        }
    }
}
