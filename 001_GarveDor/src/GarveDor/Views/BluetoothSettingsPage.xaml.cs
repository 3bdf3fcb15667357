/*
 * Shows one combo box per unit group so the user can pick a preferred unit, and sends any changes
 * to the server when the page is left. OnAppearing shows the busy indicator and starts the view
 * model's load. When the view model raises "ViewModel", Handle_ViewModelChanged rebuilds the
 * controls. Each combo box carries a behavior that writes the pick into its group's NewSelectedId.
 * OnDisappearing compares NewSelectedId with SelectedId for each group and saves only the groups
 * that differ.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using GarveDor.Models;
using static GarveDor.Models.UnitGroup;
using GarveDor.ViewModels;
using GarveDor.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using iOSSpecific = Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Syncfusion.XForms.ComboBox;
using System.ComponentModel;
using GarveDor.Services;
using System.Threading.Tasks;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BluetoothSettingsPage : ContentPage

    {

        /// <summary>
        /// Copies the combo box selection into UnitGroup.NewSelectedId, so UnitGroup must be
        /// assigned before the first selection change.
        /// </summary>
        public class UnitPrefComboBoxBehavior : Behavior<SfComboBox>
        {
            public UnitGroup UnitGroup { get; set; }
            SfComboBox _comboBox;
            protected override void OnAttachedTo(SfComboBox bindable)
            {
                base.OnAttachedTo(bindable);
                _comboBox = bindable;
                bindable.SelectionChanged += Bindable_SelectionChanged;
            }

            private void Bindable_SelectionChanged(object sender, Syncfusion.XForms.ComboBox.SelectionChangedEventArgs e)
            {
                // A cleared selection leaves NewSelectedId at its last value instead of resetting
                // it.
                if (_comboBox.SelectedItem == null) return;
                Unit selectedItem = (Unit)_comboBox.SelectedItem;
                UnitGroup.NewSelectedId = selectedItem.Id;

            }

            protected override void OnDetachingFrom(SfComboBox bindable)
            {
                base.OnDetachingFrom(bindable);
            }
        }

        List<Preference> _prefs;
        readonly BluetoothSettingsViewModel _viewModel;
        /// <summary>
        /// OnAppearing runs on every return to the page, so this flag makes the header grow by the
        /// top safe-area inset only once.
        /// </summary>
        bool _safeAreaApplied;

        public BluetoothSettingsPage()
        {
            InitializeComponent();
            BindingContext = _viewModel = new BluetoothSettingsViewModel();
            _viewModel.PropertyChanged += Handle_ViewModelChanged;
        }

        async void Handle_ViewModelChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the "ViewModel" notification marks a finished load, and other property changes
            // are ignored.
            if (e.PropertyName == "ViewModel")
            {
                BusyIndicator.IsBusy = false;
                BusyIndicator.IsVisible = false;
                // A null group list marks a failed load, so the page alerts the user and pops
                // itself without building any controls.
                if (_viewModel.UnitGroups is null) // no connection
                {
                    await DisplayAlert("Network Error", "This operation requires the network to be accessible.", "OK");
                    _ = Navigation.PopAsync();
                    return;
                }
                Color color = (Color)Application.Current.Resources.MergedDictionaries.First()["ListCellTextColor"];
                Label label = new Label { Text = "Unit Preferences", FontAttributes = FontAttributes.Bold,
                    TextColor = color
                };
                // Clearing first stops a reload on a later appearance from adding a second set of
                // controls.
                UnitPrefs.Children.Clear();
                UnitPrefs.Children.Add(label);
                foreach (var unitGroup in _viewModel.UnitGroups)
                {
                    List<Unit> unitGroupAndNativeOption = new List<Unit>();
                    // Id 0 stands for the native unit, so choosing this entry sets NewSelectedId
                    // to 0.
                    unitGroupAndNativeOption.Add(new Unit { Id = 0, Name = "Use Native Unit" });
                    foreach (Unit u in unitGroup.Units)
                    {
                        u.GroupId = unitGroup.Id;
                        unitGroupAndNativeOption.Add(u);
                    }
                    // Resetting to the loaded value means an untouched group matches again and
                    // yields no Preference in OnDisappearing.
                    unitGroup.NewSelectedId = unitGroup.SelectedId;
                    label = new Label { Text = unitGroup.Name, TextColor = color };
                    UnitPrefs.Children.Add(label);
                    SfComboBox sfComboBox = new SfComboBox
                    {
                        DataSource = unitGroupAndNativeOption,
                        DisplayMemberPath = "Name",
                        SelectedValuePath = "Id",
                        SelectedItem = unitGroupAndNativeOption.Find(u => u.Id == unitGroup.SelectedId),
                        SuggestionBoxPlacement = SuggestionBoxPlacement.Top,
                        TextColor = color,
                    };
                    UnitPrefComboBoxBehavior prefComboBoxBehavior = new UnitPrefComboBoxBehavior { UnitGroup = unitGroup };
                    sfComboBox.Behaviors.Add(prefComboBoxBehavior);
                    UnitPrefs.Children.Add(sfComboBox);
                }
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            if (_viewModel.UnitGroups is null)
            {
                return;
            }
            // Groups go to PreferredUnitInfo.Set before the token check, so this happens even when
            // the user has no token.
            PreferredUnitInfo.Set(_viewModel.UnitGroups);
            if (Settings.Token is null)
            {
                return;
            }
            _prefs = new List<Preference>();
            foreach (UnitGroup unitGroup in _viewModel.UnitGroups)
            {
                // For example, with SelectedId 3 and "Use Native Unit" picked, NewSelectedId is 0
                // and a Preference with UnitId 0 is added.
                if (unitGroup.SelectedId != unitGroup.NewSelectedId)
                {
                    _prefs.Add(new Preference { GroupId = unitGroup.Id, UnitId = unitGroup.NewSelectedId });
                }
            }
            if (_prefs.Count == 0)
            {
                return;
            }
            // The task is not awaited, and SavePrefs reads the _prefs field built just above.
            new CommandWithAuth(Content, SavePrefs, false).ExecuteAsync();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            Thickness safeArea = iOSSpecific.Page.SafeAreaInsets(On<iOS>());
            if (!_safeAreaApplied)
            {
                Header.HeightRequest += safeArea.Top;
                _safeAreaApplied = true;
            }
            BusyIndicator.IsBusy = true;
            BusyIndicator.IsVisible = true;
            // The result arrives later through PropertyChanged, which hides the busy indicator and
            // builds the controls.
            new CommandWithAuth(Content, _viewModel.LoadData, false).ExecuteNoAuthAsync();
        }

        async Task<bool> SavePrefs()
        {
            // Sends only the changed groups gathered in OnDisappearing, and the call's bool result
            // is returned to the command.
            ApiServices apiServices = new ApiServices();
            return await apiServices.SaveUnitPrefs(_prefs);
        }
    }
}
