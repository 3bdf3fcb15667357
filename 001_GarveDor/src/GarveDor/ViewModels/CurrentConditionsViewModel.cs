using System.Collections.Generic;
using System.Threading.Tasks;
using GarveDor.Models;
using GarveDor.Services;

namespace GarveDor.ViewModels
{
    public class CurrentConditionsViewModel : BaseViewModel
    {
        private readonly ApiServices _apiServices = new ApiServices();
        private string _Name;
        private string _ModelDescription;
        private string _SerialNumber;
        private string _LastUploadTime;
        private string _DeviceImage;
        private List<CurrentConditionsData.SensorDataItem> _Sensors;

        public string Name { get => _Name; set => SetPropertyValue(ref _Name, value); }
        public string ModelDescription { get => _ModelDescription; set => SetPropertyValue(ref _ModelDescription, value); }
        public string SerialNumber { get => _SerialNumber; set => SetPropertyValue(ref _SerialNumber, value); }
        public string LastUploadTime { get => _LastUploadTime; set => SetPropertyValue(ref _LastUploadTime, value); }
        public string DeviceImage { get => _DeviceImage; set => SetPropertyValue(ref _DeviceImage, value); }
        public List<CurrentConditionsData.SensorDataItem> Sensors { get => _Sensors; set => SetPropertyValue(ref _Sensors, value); }

        public CurrentConditionsViewModel(string serialNumber)
        {
            SerialNumber = serialNumber;
        }

        public async Task<bool> LoadData()
        {
            var data = await _apiServices.GetCurrentConditionsDataAsync(SerialNumber);
            if (data == null)
            {
                return false;
            }
            Name = data.Name;
            ModelDescription = data.ModelDescription;
            LastUploadTime = data.LastUploadTime;
            DeviceImage = data.DeviceImage;
            Sensors = data.Sensors;
            OnViewModelChanged();
            return true;
        }
    }
}
