using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using GarveDor.Models;
using GarveDor.Services;

namespace GarveDor.ViewModels
{
    /// <summary>
    /// Holds the device list and summary flags shown on the equipment screen, and maps report
    /// display names to ReportType.
    /// </summary>
    public class EquipmentViewModel : BaseViewModel
    {
        public enum ReportType
        {
            None,
            DLI,
            Multi,
        }

        private const string DLIReport = "DLI Report";
        private const string MultiReport = "Multi-Sensor Report";
        private readonly ApiServices _apiServices = new ApiServices();
        private bool _IsAdmin;
        private bool _IsBatteryLow;
        private bool _AlertsActive;

        public ObservableCollection<DeviceItem> Equipment { get; } = new ObservableCollection<DeviceItem>();
        public List<string> ReportNames { get; } = new List<string> { DLIReport, MultiReport };
        public bool IsInitialized { get; set; }
        public bool IsAdmin { get => _IsAdmin; set => SetPropertyValue(ref _IsAdmin, value); }
        public bool IsBatteryLow { get => _IsBatteryLow; set => SetPropertyValue(ref _IsBatteryLow, value); }
        public bool AlertsActive { get => _AlertsActive; set => SetPropertyValue(ref _AlertsActive, value); }

        /// <summary>
        /// Returns false when the equipment fetch yields null. The current list and flags are then
        /// left as they were, and OnViewModelChanged is raised either way.
        /// </summary>
        public async Task<bool> LoadData()
        {
            var equipment = await _apiServices.GetEquipmentAsync();
            if (equipment != null)
            {
                // Cleared only after a non-null result, so a failed refresh keeps the previous
                // devices.
                Equipment.Clear();
                foreach (var device in equipment)
                {
                    Equipment.Add(device);
                }
                IsBatteryLow = equipment.Any(d => d.IsBatteryLow);
                AlertsActive = await _apiServices.CheckAlertsAsync();
                IsInitialized = true;
            }
            OnViewModelChanged();
            return equipment != null;
        }

        public void ClearData()
        {
            Equipment.Clear();
            IsBatteryLow = false;
            AlertsActive = false;
            IsInitialized = false;
        }

        /// <summary>
        /// Maps a name from ReportNames back to its enum. Any other string, null included, gives
        /// None.
        /// </summary>
        public ReportType GetReportType(string reportName)
        {
            switch (reportName)
            {
                case DLIReport:
                    return ReportType.DLI;
                case MultiReport:
                    return ReportType.Multi;
                default:
                    return ReportType.None;
            }
        }
    }
}
