using System.ComponentModel;

namespace GarveDor.Models
{
    // A device chosen for the multi-sensor report.
    public class SelectedDeviceData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private int _numberOfSensors;

        public string DeviceName { get; set; }
        public string SerialNumber { get; set; }
        public int DeviceId { get; set; }
        public bool CanConfigure { get; set; } = true;

        public int NumberOfSensors
        {
            get => _numberOfSensors;
            set
            {
                _numberOfSensors = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NumberOfSensors)));
            }
        }
    }
}
