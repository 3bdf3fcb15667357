/*
 * Shows the customer's equipment list and sends taps, swipes and side-menu choices on to other
 * pages. RefreshData saves a copy of the current Settings, shows the pull-to-refresh spinner and
 * runs the view model's LoadData through CommandWithAuth. Any PropertyChanged event from the view
 * model is taken as the end of loading: it hides the spinners and recolours the list for the
 * current host. OnAppearing starts a reload only when the view model is not initialized or the
 * saved settings differ from the current ones. _swipedItem records the row whose swipe actions are
 * open; the Details, CurrentConditions and Configuration handlers read it and then clear it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.ListView.XForms;
using Syncfusion.SfPicker.XForms;
using GarveDor.Models;
using GarveDor.Helpers;
using GarveDor.ViewModels;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EquipmentPage : ContentPage
    {
        #region Variables
        /// <summary>
        /// Also the page's BindingContext; its PropertyChanged event marks the end of each load.
        /// </summary>
        EquipmentViewModel _viewModel;
        /// <summary>
        /// Row whose swipe actions were last opened, by a tap or a swipe gesture; null when none is
        /// open.
        /// </summary>
        DeviceItem _swipedItem;
        /// <summary>
        /// Copies of Settings values saved by RefreshData; OnAppearing compares them with the
        /// current Settings to decide whether to reload.
        /// </summary>
        string _equipmentOrder;
        string _customerId;
        /// <summary>
        /// True from RefreshData until the view model raises PropertyChanged, so OnAppearing cannot
        /// start a second load while one is running.
        /// </summary>
        bool _isRefreshing = false;
        /// <summary>
        /// The header is grown by the safe-area inset only once, because OnAppearing runs every
        /// time the page is shown.
        /// </summary>
        bool _safeAreaApplied = false;
        NotificationPopup _notificationPopup;
        #endregion

        public EquipmentPage()
        {
            InitializeComponent();
            SideMenu.IsOpen = false;
            BindingContext = _viewModel = new EquipmentViewModel();
            // Subscribed before any load starts, so the first completion already clears the busy
            // indicators.
            _viewModel.PropertyChanged += Handle_ViewModelChanged;
            _notificationPopup = new NotificationPopup(this);

            if (Device.RuntimePlatform == Device.iOS)
            {
                Xamarin.Forms.MessagingCenter.Subscribe<LoginPage>(this, "iOSOnAppearingKludge", (sender) =>
                {
                    // Calls OnAppearing again only while the view model is still uninitialized, so
                    // a list that is already loaded is not fetched a second time.
                    if (!_viewModel.IsInitialized)
                    {
                        OnAppearing();
                    }
                });
            }
        }

        public void Reset()
        {
            // The next OnAppearing sees IsInitialized false and calls RefreshData.
            _viewModel.IsInitialized = false;
        }

        void Handle_ListLoaded(object sender, ListViewLoadedEventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Refreshes the list items on the main thread after a 100 ms pause, not inside the
                // Loaded event itself.
                await Task.Delay(100);
                EquipmentListView.RefreshListViewItem(-1, -1, false);
            });
        }

        void Handle_ViewModelChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Every property change, whatever its name, ends the refresh state, so a view model
            // that raises no PropertyChanged leaves the spinner running.
            PullToRefresh.IsRefreshing = false;
            BusyIndicator.IsBusy = false;
            BusyIndicator.IsVisible = false;
            _isRefreshing = false;
            // The host is lowercased before matching, so "DEV" and "dev" both give blue and "int"
            // gives yellow; any other host uses the app's list colour.
            switch (Settings.Host.ToLower())
            {
                case "dev":
                    EquipmentListView.BackgroundColor = Color.Blue;
                    BusyIndicator.BackgroundColor = Color.Blue;
                    break;
                case "int":
                    EquipmentListView.BackgroundColor = Color.Yellow;
                    BusyIndicator.BackgroundColor = Color.Yellow;
                    break;
                default:
                    // Reads ListBackgroundColor from the first merged resource dictionary only.
                    Color color = (Color)Application.Current.Resources.MergedDictionaries.First()["ListBackgroundColor"];
                    EquipmentListView.BackgroundColor = color;
                    BusyIndicator.BackgroundColor = color;
                    break;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // While a load is running, OnAppearing does nothing else, not even reset the menu, the
            // swipe or the header.
            if (_isRefreshing)
            {
                return;
            }
            // For example, after the customer is changed on another page, Settings.CustomerId no
            // longer matches _customerId, so returning to this page reloads the list.
            if (!_viewModel.IsInitialized ||
                _equipmentOrder != Settings.EquipmentOrder ||
                _customerId != Settings.CustomerId ||
                _viewModel.IsAdmin != Settings.IsAdmin)
            {
                BusyIndicator.IsBusy = true;
                BusyIndicator.IsVisible = true;
                RefreshData();
            }
            SideMenu.IsOpen = false;
            // Each time the page appears, an open drawer or swiped row is closed and the customer
            // name is shown again.
            EquipmentListView.ResetSwipe(false);
            _swipedItem = null;
            CustomerName.Text = Settings.CustomerName;
            if (_safeAreaApplied)
            {
                return;
            }

            // Adds the iOS top safe-area inset to the header height.
            var safeArea = Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SafeAreaInsets(On<Xamarin.Forms.PlatformConfiguration.iOS>());
            Header.HeightRequest += safeArea.Top;

            _safeAreaApplied = true;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Closes the report picker so it is not still open when the page is shown again.
            ReportPicker.IsOpen = false;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Keeps the picker as wide as the page whenever the page is resized.
            ReportPicker.PickerWidth = width;
        }

        void Handle_RefreshRequest(object sender, EventArgs e)
        {
            RefreshData();
        }

        void Handle_LowBatteryClicked(object sender, EventArgs e)
        {
            if (_viewModel.IsBatteryLow)
            {
                DisplayAlert("Low Battery", "Please replace low batteries to ensure proper operation of your device(s).", "OK");
            }
        }

        void Handle_ItemTapped(object sender, EventArgs e)
        {
            // The tap comes from a row's Grid, whose BindingContext is the DeviceItem for that
            // row.
            var grid = sender as Grid;
            var item = grid.BindingContext as DeviceItem;
            // Tapping the row that is already open closes it; tapping any other row swipes it open
            // by SwipeOffset to the left, the negative direction.
            if (item == _swipedItem)
            {
                EquipmentListView.ResetSwipe(false);
                _swipedItem = null;
            }
            else
            {
                EquipmentListView.SwipeItem(item, -EquipmentListView.SwipeOffset);
                _swipedItem = item;
            }
        }

        void EquipmentListView_SwipeReset(object sender, EventArgs e)
        {
        }

        void EquipmentListView_SwipeStarted(object sender, Syncfusion.ListView.XForms.SwipeStartedEventArgs e)
        {
            // Records the row a swipe gesture opened, so the action buttons know which device to
            // act on.
            _swipedItem = (DeviceItem)e.ItemData;
        }

        async void Handle_Details(object sender, EventArgs e)
        {
            EquipmentListView.ResetSwipe(true);
            // The field is passed by reference, so the details page can change _swipedItem; it is
            // cleared once the push has finished.
            await Navigation.PushAsync(new EquipmentDetailsPage(ref _swipedItem));
            _swipedItem = null;
        }

        async void Handle_Logout(object sender, EventArgs e)
        {
            var action = await DisplayAlert("Logout", "Are you sure you want to logout?", "Yes", "No");
            if (action)
            {
                // Clears the loaded data and the token before the login page is shown modally.
                _viewModel.ClearData();
                Settings.Token = null;
                SideMenu.ToggleDrawer();
                await Navigation.PushModalAsync(new LoginPage(true));
            }
        }

        async void Handle_Lookup(object sender, EventArgs e)
        {
            SideMenu.ToggleDrawer();
            await Navigation.PushAsync(new LookupDevicePage());
        }

        async void Handle_CurrentConditions(object sender, EventArgs e)
        {
            EquipmentListView.ResetSwipe(true);
            await Navigation.PushAsync(new CurrentConditionsPage(_swipedItem.SerialNumber));
            _swipedItem = null;
        }

        async void Handle_Configuration(object sender, EventArgs e)
        {
            EquipmentListView.ResetSwipe(true);
            var serialNumber = _swipedItem.SerialNumber;
            // The device type string selects the configuration page. Several types share the
            // WatchDog and Pup pages, which receive the type; any unknown type shows an alert
            // instead.
            switch (_swipedItem.DeviceType)
            {
                case "Retriever":
                    await Navigation.PushModalAsync(new RetrieverConfigPage(serialNumber));
                    break;
                case "WeatherStation":
                case "StationPup":
                case "SigFoxDevice":
                case "Profiler":
                    await Navigation.PushModalAsync(new WatchDogConfigPage(serialNumber, _swipedItem.DeviceType));
                    break;
                case "Pup":
                case "CatM1Device":
                case "Series3K":
                case "Pup3K":
                    await Navigation.PushModalAsync(new PupConfigPage(serialNumber, _swipedItem.DeviceType));
                    break;
                case "PupRepeater":
                    await Navigation.PushModalAsync(new RepeaterConfigPage(serialNumber));
                    break;
                default:
                    await DisplayAlert("Not Supported", "This device type is not yet supported", "OK");
                    break;
            }
            // Cleared after every branch, including the not-supported alert.
            _swipedItem = null;
        }

        void Handle_Menu(object sender, EventArgs e)
        {
            SideMenu.ToggleDrawer();
        }

        async void Handle_About(object sender, EventArgs e)
        {
            SideMenu.ToggleDrawer();
            await Navigation.PushAsync(new AboutPage());
        }

        async void Handle_Alerts(object sender, EventArgs e)
        {
            SideMenu.ToggleDrawer();
            await Navigation.PushAsync(new AlertsPage());
        }

        async void Handle_FavoriteSensors(object sender, EventArgs e)
        {
            SideMenu.ToggleDrawer();
            await Navigation.PushAsync(new FavoriteSensorsPage());
        }

        void Handle_Reports(object sender, EventArgs e)
        {
            SideMenu.ToggleDrawer();
            // The picker's OK button is handled by ReportPicker_OkButtonClicked.
            ReportPicker.IsOpen = true;
        }

        async void Handle_Settings(object sender, EventArgs e)
        {
            SideMenu.ToggleDrawer();
            await Navigation.PushAsync(new SettingsPage());
        }

        async void Handle_Help(object sender, EventArgs e)
        {
            SideMenu.ToggleDrawer();
            await Navigation.PushAsync(new HelpPage());
        }

        async void Handle_Bluetooth(object sender, EventArgs e)
        {
            SideMenu.ToggleDrawer();
            await Navigation.PushAsync(new BluetoothPickerPage());
        }

        async void RefreshData()
        {
            // These values are saved before loading starts, so OnAppearing compares against the
            // settings this load used.
            _equipmentOrder = Settings.EquipmentOrder;
            _customerId = Settings.CustomerId;
            _viewModel.IsAdmin = Settings.IsAdmin;
            PullToRefresh.IsRefreshing = true;
            // Cleared again by Handle_ViewModelChanged when the view model reports a change.
            _isRefreshing = true;
            var command = new CommandWithAuth(Content, _viewModel.LoadData, true);
            await command.ExecuteAsync();
        }

        async void ReportPicker_OkButtonClicked(object sender, Syncfusion.SfPicker.XForms.SelectionChangedEventArgs e)
        {
            var selectedReport = e.NewValue as string;
            Page page;
            // Only the DLI and Multi report types open a page; any other type returns without
            // navigating.
            switch (_viewModel.GetReportType(selectedReport))
            {
                case EquipmentViewModel.ReportType.DLI:
                    page = new DLIReportPickerPage();
                    break;
                case EquipmentViewModel.ReportType.Multi:
                    page = new MultiReportPickerPage();
                    break;
                default:
                    return;
            }
            await Navigation.PushAsync(page);
        }
    }
}
