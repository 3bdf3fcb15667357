using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms;
using GarveDor.Services;
using GarveDor.Helpers;
using GarveDor.Models;

namespace GarveDor.ViewModels
{
    /// <summary>
    /// AlertsViewModel.
    /// </summary>
    public class AlertsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// AlertTabId.
        /// </summary>
        private enum TabId
        {
            ActiveOnly = 0,
            All = 1,
            None = 2
        }

        /// <summary>
        /// The default value is ActiveOnly (0), so the first load shows only active alerts.
        /// </summary>
        private TabId _ActiveTabId;

        private readonly ApiServices _apiServices = new ApiServices();

        private List<AlertStatus> _allAlerts;

        /// <summary>
        /// Backing data structure.
        /// </summary>
        private ObservableCollection<AlertStatus> _alerts;

        /// <summary>
        /// AlertsViewModel.
        /// </summary>
        public AlertsViewModel()
        {
            CustomerName = Settings.CustomerName;
        }

        /// <summary>
        /// The alerts shown in the list.
        /// </summary>
        /// <value>The alerts.</value>
        public ObservableCollection<AlertStatus> Alerts
        {
            get => _alerts ?? (_alerts = new ObservableCollection<AlertStatus>());
        }

        public string CustomerName { get; set; }
        public bool IsInitialized { get; set; }

        public void ViewActiveOnly()
        {
            // Returns without rebuilding when this tab is already shown. LoadData sets the tab to
            // None first, so that fresh data still gets rebuilt.
            if (_ActiveTabId == TabId.ActiveOnly) return;
            _ActiveTabId = TabId.ActiveOnly;

            Alerts.Clear();

            // Before the first successful load _allAlerts is null, so the list is cleared and
            // stays empty.
            foreach (AlertStatus device in _allAlerts ?? new List<AlertStatus>())
            {
                FormattedString formattedString = new FormattedString();

                if (device.AlertStates != null && device.AlertStates.Count > 0)
                {
                    // Holds the separator for the next line and also records whether any state was
                    // shown. For two active states this gives "A 5 !\nB 7 !" with no leading
                    // newline.
                    string nl = "";

                    foreach (AlertStatus.AlertState state in device.AlertStates)
                    {
                        // Only states that are both active and enabled appear on this tab.
                        if (state.IsActive == false || state.IsEnabled == false) continue;

                        string txt = state.SensorName + " " + state.AlertThreshold + " !";

                        formattedString.Spans.Add(new Span()
                        {
                            Text = nl + txt,
                            FontAttributes = FontAttributes.Bold,
                            ForegroundColor = Color.Red,
                            TextDecorations = TextDecorations.None
                        });

                        nl = "\n";
                    }

                    // A device with no active, enabled state is left out of the list, and its
                    // AllAlerts keeps whatever text it had before.
                    if (nl == "") continue; // Not a single active alert.

                    formattedString.Spans.Add(new Span()
                    {
                        Text = "\n" // Add extra newline for spacing.
                    });

                    // The same AlertStatus objects are used by both tabs, so each tab switch
                    // overwrites AllAlerts.
                    device.AllAlerts = formattedString;

                    Alerts.Add(device);
                }
            }
        }

        public void ViewAll()
        {
            if (_ActiveTabId == TabId.All) return;
            _ActiveTabId = TabId.All;

            Alerts.Clear();

            foreach (AlertStatus device in _allAlerts ?? new List<AlertStatus>())
            {
                FormattedString formattedString = new FormattedString();

                if (device.AlertStates != null && device.AlertStates.Count > 0)
                {
                    string nl = "";

                    foreach (AlertStatus.AlertState state in device.AlertStates)
                    {
                        // Inactive states lose the "!" and use the theme colour. Disabled states
                        // are struck through but still listed.
                        string exclam = state.IsActive == true ? " !" : "";
                        string txt = state.SensorName + " " + state.AlertThreshold + exclam;

                        // The inactive colour comes from the first merged resource dictionary.
                        // First() throws if the application has no merged dictionaries.
                        formattedString.Spans.Add(new Span()
                        {
                            Text = nl + txt,
                            FontAttributes = FontAttributes.Bold,
                            ForegroundColor = state.IsActive == true ? Color.Red : (Color)Application.Current.Resources.MergedDictionaries.First()["ListCellTextColor"],
                            TextDecorations = state.IsEnabled == true ? TextDecorations.None : TextDecorations.Strikethrough
                        });

                        nl = "\n";
                    }

                    formattedString.Spans.Add(new Span()
                    {
                        Text = "\n" // Add extra newline for spacing.
                    });
                }
                else
                {
                    // Devices with no alert states are still listed on this tab, with an italic
                    // placeholder.
                    formattedString.Spans.Add(new Span()
                    {
                        Text = "No alerts set",
                        FontAttributes = FontAttributes.Italic,
                        TextDecorations = TextDecorations.None
                    });
                }

                device.AllAlerts = formattedString;
                Alerts.Add(device);
            }
        }

        /// <summary>
        /// LoadData.
        /// </summary>
        /// <returns>Task.</returns>
        public async Task<bool> LoadData()
        {
            CustomerName = Settings.CustomerName;

            // A null result means the request failed. The previous _allAlerts and the shown list
            // are kept as they were.
            List<AlertStatus> alerts = await _apiServices.GetAlertsStatusAsync();
            if (alerts == null)
            {
                // The event is raised on failure too, so the view can react. IsInitialized is left
                // unchanged.
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(AlertsViewModel)));
                return false;
            }

            _allAlerts = alerts;

            // Saves the current tab and sets it to None so that the View method's guard does not
            // skip the rebuild.
            TabId tabId = _ActiveTabId;
            _ActiveTabId = TabId.None;

            if (tabId == TabId.All)
            {
                ViewAll();
            }
            else
            {
                // Both None and ActiveOnly lead to the active-only view.
                ViewActiveOnly();
            }

            // This is set only after a successful load and is never reset to false.
            IsInitialized = true;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(AlertsViewModel)));

            return true;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}
