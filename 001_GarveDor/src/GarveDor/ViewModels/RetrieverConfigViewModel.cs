/*
 * Loads one device's configuration for the retriever view and normalises its coordinates. LoadData
 * fetches the configuration by serial number, and SyncConfiguration, which needs that result,
 * rewrites Latitude and Longitude in place, turning a decimal comma into a point.
 */
using System.Threading.Tasks;
using GarveDor.Models;
using GarveDor.Services;
using GarveDor.Helpers;

namespace GarveDor.ViewModels
{
    public class RetrieverConfigViewModel : BaseViewModel
    {
        private string _CustomerName;
        private string _SerialNumber;
        private DeviceConfiguration _Configuration;
        public bool IsDirty { get; set; }
        public string CustomerName
        {
            get => _CustomerName;
            set => SetPropertyValue(ref _CustomerName, value);
        }
        public string SerialNumber
        {
            get => _SerialNumber;
            set => SetPropertyValue(ref _SerialNumber, value);
        }
        public DeviceConfiguration Configuration
        {
            get => _Configuration;
            set => SetPropertyValue(ref _Configuration, value);
        } 
        /// <summary>
        /// Tests the characters at positions 0 and 2, so a non-null serial number needs at least
        /// three characters; for example, "103" gives true.
        /// </summary>
        public bool IsValnetraRetriever => (_SerialNumber != null && _SerialNumber[0] == '1' && _SerialNumber[2] == '3');

        readonly ApiServices _apiServices = new ApiServices();
        public RetrieverConfigViewModel(string serialNumber)
        {
            SerialNumber = serialNumber;
        }

        public async Task<bool> LoadData()
        {
            CustomerName = Settings.CustomerName;
            IsDirty = false;

            Configuration = await _apiServices.GetConfigurationAsync(SerialNumber);
            // The change notice is raised even when the fetch returns null, and the result tells
            // the caller whether a configuration arrived.
            OnViewModelChanged();
            return (Configuration != null);            
        }

        public void SyncConfiguration()
        {
            Configuration.Retriever.Latitude = Configuration.Retriever.Latitude?.Replace(',', '.');
            Configuration.Retriever.Longitude = Configuration.Retriever.Longitude?.Replace(',', '.');
        }
    }
}
