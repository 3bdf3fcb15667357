using System.Collections.Generic;
using System.Threading.Tasks;
using GarveDor.Models;
using GarveDor.Services;

namespace GarveDor.ViewModels
{
    public class FavoriteSensorsViewModel : BaseViewModel
    {
        private readonly ApiServices _apiServices = new ApiServices();
        private List<CurrentConditionsDefaultSensors> _Sensors;

        public List<CurrentConditionsDefaultSensors> Sensors { get => _Sensors; set => SetPropertyValue(ref _Sensors, value); }
        public bool IsInitialized { get; set; }

        public async Task<bool> LoadData()
        {
            var sensors = await _apiServices.GetFavoriteSensorDataAsync();
            if (sensors != null)
            {
                Sensors = sensors;
                IsInitialized = true;
            }
            OnViewModelChanged();
            return sensors != null;
        }
    }
}
