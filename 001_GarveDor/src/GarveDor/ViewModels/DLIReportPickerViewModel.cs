using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GarveDor.Models;
using GarveDor.Services;

namespace GarveDor.ViewModels
{
    public class DLIReportPickerViewModel : BaseViewModel
    {
        private readonly ApiServices _apiServices = new ApiServices();
        private List<SensorOpt> _options = new List<SensorOpt>();
        private SensorOpt _selectedSensor;
        private List<string> _SensorOpts;

        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public DLISeriesData SeriesData { get; private set; }

        // The PAR light sensors the picker offers, by name.
        public List<string> SensorOpts { get => _SensorOpts; set => SetPropertyValue(ref _SensorOpts, value); }

        public DLIReportPickerViewModel()
        {
            EndDate = DateTime.Now;
            StartDate = EndDate.AddDays(-6);
        }

        public async Task<bool> LoadData()
        {
            var options = await _apiServices.GetSensorOptsAsync("PAR");
            if (options == null)
            {
                return false;
            }
            _options = options;
            SensorOpts = options.Select(o => o.Text).ToList();
            return true;
        }

        public void SelectSensor(string option)
        {
            _selectedSensor = _options.Find(o => o.Text == option);
        }

        public async Task<bool> LoadReportData()
        {
            if (_selectedSensor == null)
            {
                return false;
            }
            SeriesData = await _apiServices.GetDLIReportAsync(_selectedSensor.Value, StartDate, EndDate);
            return SeriesData != null;
        }
    }
}
