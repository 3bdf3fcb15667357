/*
 * Implements a settings screen where the user picks an equipment sort order, a customer account, a
 * unit per unit group and a light, dark or device-default theme. The constructor fills the fixed
 * sort-order list and creates the view model. OnAppearing starts the view model's LoadData through
 * CommandWithAuth, and the page rebuilds its customer, unit and display-mode controls when the
 * view model reports a "ViewModel" property change. Each unit picker carries a behavior that
 * writes the chosen id into its group's NewSelectedId. OnDisappearing collects the groups whose
 * choice changed and sends them through SavePrefs. A theme choice swaps the merged resource
 * dictionaries at once and sets ThemeChanged, so that leaving the page rebuilds the main page.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Syncfusion.XForms.ComboBox;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SelectionChangedEventArgs = Syncfusion.XForms.ComboBox.SelectionChangedEventArgs;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        /// <summary>
        /// Holds only the changed unit choices; OnDisappearing fills it just before SavePrefs reads
        /// it.
        /// </summary>
        List<Models.UnitGroup.Preference> _prefs;
        /// <summary>
        /// Set by Handle_DisplayModeChanged; OnDisappearing reads it and resets it.
        /// </summary>
        public bool ThemeChanged { get; set; }
        readonly ViewModels.SettingsViewModel _viewModel;
        /// <summary>
        /// OnAppearing runs every time the page is shown, so this flag makes the header grow by the
        /// top safe-area inset only once.
        /// </summary>
        bool _safeAreaApplied;
        public SettingsPage()
        {
            InitializeComponent();

            // Value is the string stored in Settings.EquipmentOrder and Name is the visible label;
            // the list order is the order the picker shows.
            List<Models.NameValuePair> equipmentOrderList = new List<Models.NameValuePair>
            {
                new Models.NameValuePair {Name = "Nested (by Retriever Serial Number)", Value = "nested"},
                new Models.NameValuePair {Name = "Battery Level, Ascending", Value = "battery,asc"},
                new Models.NameValuePair {Name = "Battery Level, Descending", Value = "battery,desc"},
                new Models.NameValuePair {Name = "Device Name, Ascending", Value = "description,asc"},
                new Models.NameValuePair {Name = "Device Name, Descending", Value = "description,desc"},
                new Models.NameValuePair {Name = "Expiration Date, Ascending", Value = "expiration,asc"},
                new Models.NameValuePair {Name = "Expiration Date, Descending", Value = "expiration,desc"},
                new Models.NameValuePair {Name = "Last Activity, Ascending", Value = "activity,asc"},
                new Models.NameValuePair {Name = "Last Activity, Descending", Value = "activity,desc"},
                new Models.NameValuePair {Name = "Model, Ascending", Value = "model,asc"},
                new Models.NameValuePair {Name = "Model, Descending", Value = "model,desc"},
                new Models.NameValuePair {Name = "Serial Number, Ascending", Value = "sn,asc"},
                new Models.NameValuePair {Name = "Serial Number, Descending", Value = "sn,desc"},
            };
            EquipmentOrder.DataSource = equipmentOrderList;

            EquipmentOrder.SelectedValuePath = "Value";
            EquipmentOrder.DisplayMemberPath = "Name";
            Customer.SelectedValuePath = "Id";
            Customer.DisplayMemberPath = "Name";

            // If the stored value matches no entry, Find returns null and nothing is selected.
            var equipmentOrder = Helpers.Settings.EquipmentOrder;
            this.EquipmentOrder.SelectedItem = equipmentOrderList.Find(o => o.Value == equipmentOrder);

            // The handler is attached after the view model is created, so only that instance's
            // notifications rebuild the page.
            BindingContext = _viewModel = new ViewModels.SettingsViewModel();
            _viewModel.PropertyChanged += Handle_ViewModelChanged;
        }
        async void Handle_ViewModelChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the "ViewModel" notification marks a finished load; other property changes are
            // ignored.
            if (e.PropertyName != "ViewModel") return;

            this.BusyIndicator.IsBusy = false;
            this.BusyIndicator.IsVisible = false;

            // The customer picker shows only when at least one account exists. Restoring the
            // stored id here gives Handle_CustomerChanged an id equal to the stored one, so that
            // handler makes no server call.
            if (_viewModel.AccountList != null && _viewModel.AccountList.Count > 0)
            {
                var custId = Helpers.Settings.CustomerId;
                this.Customer.SelectedItem = _viewModel.AccountList.Find(c => c.Id == custId);
                this.Customer.IsVisible = true;
                this.CustomerLabel.IsVisible = true;
            }
            else
            {
                this.Customer.IsVisible = false;
                this.CustomerLabel.IsVisible = false;
            }

            // A null UnitGroups is treated as a failed load: an alert is shown, and the unit
            // pickers and display-mode list are not built.
            if (_viewModel.UnitGroups == null)
            {
                await DisplayAlert("Network Error", "The server appears to be inaccessible.", "OK");
                return;
            }

            var labelTextColor = (Color)Application.Current.Resources.MergedDictionaries.First()["ListCellTextColor"];
            var label = new Label { Text = "Unit Preferences", FontAttributes = FontAttributes.Bold, TextColor = labelTextColor };

            // Clearing first keeps pickers from an earlier load from piling up, because each
            // appearance reloads.
            UnitPrefs.Children.Clear();
            UnitPrefs.Children.Add(label);

            foreach (var unitGroup in _viewModel.UnitGroups)
            {
                // An entry with Id 0, "Use Native Unit", is added first. For example, a group with
                // units 5 and 7 gets a picker list of 0, 5, 7.
                var units = new List<Models.UnitGroup.Unit>();
                units.Add(new Models.UnitGroup.Unit { Id = 0, Name = "Use Native Unit" });
                foreach (var unit in unitGroup.Units)
                {
                    unit.GroupId = unitGroup.Id;
                    units.Add(unit);
                }

                // Starting NewSelectedId equal to SelectedId means an untouched picker produces no
                // preference in OnDisappearing.
                unitGroup.NewSelectedId = unitGroup.SelectedId;

                label = new Label { Text = unitGroup.Name, TextColor = labelTextColor };
                UnitPrefs.Children.Add(label);

                // SelectedItem is looked up by SelectedId, so a stored 0 selects the native entry.
                // An id that matches no unit leaves the picker empty.
                var picker = new SfComboBox
                {
                    DataSource = units,
                    DisplayMemberPath = "Name",
                    SelectedValuePath = "Id",
                    SelectedItem = units.Find(u => u.Id == unitGroup.SelectedId),
                    TextColor = labelTextColor,
                    SuggestionBoxPlacement = SuggestionBoxPlacement.Bottom
                };

                // Each behavior is tied to one group, so a selection writes back to that group
                // only.
                var behavior = new UnitPrefComboBoxBehavior { UnitGroup = unitGroup };

                picker.Behaviors.Add(behavior);
                UnitPrefs.Children.Add(picker);
            }

            Helpers.PreferredUnitInfo.Set(_viewModel.UnitGroups);

            // Here Name holds the stored key and Value holds the label, the reverse of the
            // sort-order list. That is why SelectedValuePath is "Name" and DisplayMemberPath is
            // "Value".
            var displayModeList = new List<Models.NameValuePair>
            {
                new Models.NameValuePair { Name = "default", Value = "Use Device Default"}
            };

            // Light and dark are offered on every platform except iOS below version 13, where only
            // the device default appears.
            if (Device.RuntimePlatform != Device.iOS || Xamarin.Essentials.DeviceInfo.Version.Major >= 13)
            {
                displayModeList.Add(new Models.NameValuePair { Name = "light", Value = "Light/Day Mode" });
                displayModeList.Add(new Models.NameValuePair { Name = "dark", Value = "Dark/Night Mode" });
            }

            DisplayMode.DataSource = displayModeList;
            DisplayMode.TextColor = labelTextColor;
            var displayMode = Helpers.Settings.DisplayMode;
            DisplayMode.SelectedValuePath = "Name";
            DisplayMode.DisplayMemberPath = "Value";
            // Selecting the stored key can raise Handle_DisplayModeChanged, but the mode equals
            // the stored one there, so nothing changes.
            DisplayMode.SelectedItem = displayModeList.Find(m => m.Name == displayMode);
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Replacing MainPage with a new navigation root makes the pages built from then on use
            // the newly merged theme resources.
            if (ThemeChanged)
            {
                ThemeChanged = false;
                Application.Current.MainPage = new NavigationPage(new EquipmentPage());
            }

            if (_viewModel.UnitGroups == null) return;
            _prefs = new List<Models.UnitGroup.Preference>();
            foreach (var unitGroup in _viewModel.UnitGroups)
            {
                // For example, SelectedId 5 and NewSelectedId 0 add a Preference with UnitId 0 for
                // that group. Groups whose value did not change are skipped.
                if (unitGroup.SelectedId != unitGroup.NewSelectedId)
                {
                    _prefs.Add(new Models.UnitGroup.Preference { GroupId = unitGroup.Id, UnitId = unitGroup.NewSelectedId });
                }
            }

            if (_prefs.Count == 0) return;

            // The preferred-unit info is refreshed with the groups' new selections before the save
            // request starts.
            Helpers.PreferredUnitInfo.Set(_viewModel.UnitGroups);

            // ExecuteAsync is not awaited, so the page finishes disappearing while the save runs.
            var cwa = new Helpers.CommandWithAuth(this.Content, SavePrefs);
            cwa.ExecuteAsync();
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            var safeAreaInsets = Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SafeAreaInsets(On<Xamarin.Forms.PlatformConfiguration.iOS>());
            if (!_safeAreaApplied)
            {
                // The header is made taller by the top inset that the iOS platform configuration
                // reports.
                Header.HeightRequest += safeAreaInsets.Top;
                _safeAreaApplied = true;
            }
            CustomerName.Text = Helpers.Settings.CustomerName;
            this.BusyIndicator.IsBusy = true;
            this.BusyIndicator.IsVisible = true;

            // LoadData is not awaited. The busy indicator stays on until Handle_ViewModelChanged
            // hides it.
            var cwa = new Helpers.CommandWithAuth(this.Content, _viewModel.LoadData);
            cwa.ExecuteAsync();
        }
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Portrait stacks the title above the centered customer name. Landscape puts them on
            // one row and pushes the name to the right edge.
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
        /// <summary>
        /// Connects one unit picker to one UnitGroup by copying the picker's selection into
        /// NewSelectedId. It does not save anything itself.
        /// </summary>
        public class UnitPrefComboBoxBehavior : Behavior<SfComboBox>
        {
            SfComboBox _comboBox;
            public Models.UnitGroup UnitGroup { get; set; }
            protected override void OnAttachedTo(SfComboBox bindable)
            {
                base.OnAttachedTo(bindable);
                // The combo box is kept because the handler reads SelectedItem from it instead of
                // from the event arguments.
                _comboBox = bindable;
                bindable.SelectionChanged += Bindable_SelectionChanged;
            }

            void Bindable_SelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                // Every picker's items are Unit objects, including the native entry, so the cast
                // matches the data source built in Handle_ViewModelChanged.
                var unit = (Models.UnitGroup.Unit)_comboBox.SelectedItem;
                UnitGroup.NewSelectedId = unit.Id;
            }

            protected override void OnDetachingFrom(SfComboBox bindable)
            {
                base.OnDetachingFrom(bindable);
            }
        }
        void Handle_EquipmentOrderChanged(object sender, SelectionChangedEventArgs e)
        {
            // The sort order is saved at once on every selection, unlike the unit choices, which
            // wait for OnDisappearing.
            Helpers.Settings.EquipmentOrder = ((Models.NameValuePair)this.EquipmentOrder.SelectedItem).Value;
        }
        void Handle_DisplayModeChanged(object sender, SelectionChangedEventArgs e)
        {
            var mode = ((Models.NameValuePair)this.DisplayMode.SelectedItem).Name;
            // Only a real change sets ThemeChanged and swaps dictionaries, so restoring the
            // current selection has no effect.
            if (mode != Helpers.Settings.DisplayMode)
            {
                ThemeChanged = true;
                Helpers.Settings.DisplayMode = mode;

                var resources = Application.Current.Resources.MergedDictionaries;
                var lightThemes = resources.OfType<ThemeResources.LightTheme>();

                // Dark applies when chosen outright, or when "default" is chosen and App.AppTheme
                // reports dark.
                if  (Helpers.Settings.DisplayMode == "dark" || (Helpers.Settings.DisplayMode =="default" && App.AppTheme == OSAppTheme.Dark))
                {
                    // The app property records the resolved theme, "dark" or "light", never
                    // "default".
                    Application.Current.Properties["displayMode"] = "dark";
                    var lightTheme = lightThemes.FirstOrDefault();
                    if (lightTheme != null)
                    {
                        resources.Remove(lightTheme);
                    }
                    // The dark dictionary is added only if absent, so repeated switches never
                    // stack duplicates.
                    if (!resources.OfType<ThemeResources.DarkTheme>().Any())
                        resources.Add(new ThemeResources.DarkTheme());
                    Application.Current.UserAppTheme = OSAppTheme.Dark;
                }
                else
                {
                    Application.Current.Properties["displayMode"] = "light";
                    var darkTheme = resources.OfType<ThemeResources.DarkTheme>().FirstOrDefault();
                    if (darkTheme != null)
                    {
                        resources.Remove(darkTheme);
                    }
                    // lightThemes is a deferred OfType query, so it is checked against the
                    // collection as it stands after the dark dictionary was removed.
                    if (!lightThemes.Any())
                        resources.Add(new ThemeResources.LightTheme());
                    Application.Current.UserAppTheme = OSAppTheme.Light;
                }
            }
        }
        async void Handle_CustomerChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early when the picker has no selection, such as while the account list is
            // being replaced.
            if (Customer.SelectedValue == null || Customer.SelectedItem == null) return;

            var account = (Models.UserInfo.AccountInfo)Customer.SelectedItem;
            // The stored id and name change only when ChangeCustomer returns true. On failure the
            // picker keeps the new account while the settings keep the old one.
            if (account.Id != Helpers.Settings.CustomerId)
            {
                var cwa = new Helpers.CommandWithAuth(this.Content, ChangeCustomer);
                if (await cwa.ExecuteAsync())
                {
                    Helpers.Settings.CustomerId = account.Id;
                    Helpers.Settings.CustomerName = account.Name;
                }
            }
        }
        /// <summary>
        /// Sends the _prefs list that OnDisappearing filled just before CommandWithAuth calls this
        /// method.
        /// </summary>
        async System.Threading.Tasks.Task<bool> SavePrefs()
        {
            var apiServices = new Services.ApiServices();
            return await apiServices.SaveUnitPrefs(_prefs);
        }
        async System.Threading.Tasks.Task<bool> ChangeCustomer()
        {
            var apiServices = new Services.ApiServices();
            // Reads the picker's current SelectedItem at call time rather than the account
            // captured in Handle_CustomerChanged.
            return await apiServices.ChangeCustomer(((Models.UserInfo.AccountInfo)Customer.SelectedItem).Id);
        }

        private void Handle_CustomerFocused(object sender, FocusEventArgs e)
        {

        }
    }
}
