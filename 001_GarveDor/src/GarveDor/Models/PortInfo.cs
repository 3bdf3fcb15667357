using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace GarveDor.Models
{
    // One port of a device configuration, as the port lists show and edit it.
    public class PortInfo : INotifyPropertyChanged
    {
        public class SensorInfo
        {
            public int Number { get; set; }
            public int SensorTypeId { get; set; }
            public string Name { get; set; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private string _sensorName;
        private string _nickname;
        private string _soilTypeName;
        private bool _showSoilType;

        public PortInfo()
        {
            Sensors.CollectionChanged += (s, e) => OnPropertyChanged(nameof(FormattedSensorList));
        }

        public string Name { get; set; }
        public string NameEx { get; set; }
        public int Index { get; set; }
        public int? SensorTypeId { get; set; }
        public int? OrigSensorTypeId { get; set; }
        public int? MultiSensorTypeId { get; set; }
        public bool IsFixed { get; set; }
        public bool IsAlertable { get; set; }
        public bool DisableNickname { get; set; }
        public bool HasDirtyAlertSensor { get; set; }
        public int SoilTypeId { get; set; }
        public int? SmecIncrement { get; set; }
        public ObservableCollection<SensorInfo> Sensors { get; } = new ObservableCollection<SensorInfo>();

        public string SensorName
        {
            get => _sensorName;
            set => Set(ref _sensorName, value);
        }

        public string Nickname
        {
            get => _nickname;
            set => Set(ref _nickname, value);
        }

        public bool ShowSoilType
        {
            get => _showSoilType;
            set => Set(ref _showSoilType, value);
        }

        public string SoilTypeName
        {
            get => _soilTypeName;
            set => Set(ref _soilTypeName, value);
        }

        // The sensors of a multi-sensor port, one per line.
        public string FormattedSensorList => Sensors.Count < 2 ? "" : string.Join("\n", Sensors.Select(s => s.Number + ": " + s.Name));

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            OnPropertyChanged(propertyName);
        }

        private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
