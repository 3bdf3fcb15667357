/*
 * Fetches the current data series for one sensor of a device and exposes the first series' points,
 * name and unit symbol for a chart. The constructor stores the serial number and the sensor item,
 * and LoadData passes the item's port number, sensor type id and sensor info to the service.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using GarveDor.Models;
using GarveDor.Services;

namespace GarveDor.ViewModels
{
    public class SensorChartViewModel : BaseViewModel
    {
        private CurrentConditionsData.SensorDataItem _sensorDataItem;
        private string _serialNumber;

        private ObservableCollection<TimeDataPoint> _SeriesData;
        public ObservableCollection<TimeDataPoint> SeriesData // Current Sensor Data
        {
            get => _SeriesData;
            set => SetPropertyValue(ref _SeriesData, value);
        }

        private string _SeriesUnitSymbol;
        public string SeriesUnitSymbol // Current Sensor Data 
        {
            get => _SeriesUnitSymbol;
            // The unit "degrees" is stored as the symbol "°", and any other value is stored
            // unchanged.
            set => SetPropertyValue(ref _SeriesUnitSymbol, value == "degrees" ? "°" : value);
        }

        private string _SeriesName;
        public string SeriesName  // Current Sensor Data
        {
            get => _SeriesName;
            set => SetPropertyValue(ref _SeriesName, value);
        }

        readonly ApiServices _apiServices = new ApiServices();
        public SensorChartViewModel(string serialNumber, ref CurrentConditionsData.SensorDataItem sensorDataItem)
        {
            _serialNumber = serialNumber;
            _sensorDataItem = sensorDataItem;
        }

        public async Task<bool>  LoadData()
        {
            SensorSeriesData  sensorSeriesData = await _apiServices.GetCurrentSensorDataAsync(_serialNumber, _sensorDataItem.PortNum, _sensorDataItem.SensorTypeId.ToString(), _sensorDataItem.SensorInfo);
            // A null result, or one without any series, yields false after a change notice. When
            // several series arrive, only the first one is used.
            if (sensorSeriesData == null || sensorSeriesData.Series.Count == 0)
            {
                OnViewModelChanged();
                return false;
            }

            SeriesData = new ObservableCollection<TimeDataPoint>(sensorSeriesData.Series[0].DataPoints);
            SeriesName = sensorSeriesData.Series[0].name;
            SeriesUnitSymbol = sensorSeriesData.SeriesUnitSymbol;
            OnViewModelChanged();
            return true;

        }
    }
}
