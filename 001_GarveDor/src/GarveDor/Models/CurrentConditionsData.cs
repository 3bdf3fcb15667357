using System.Collections.Generic;
using System.ComponentModel;
using Xamarin.Forms;

namespace GarveDor.Models
{
    public class CurrentConditionsData
    {
        public class SensorDataItem : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            private bool _isDefault;

            public string Name { get; set; }
            public string PortNum { get; set; }
            public int SensorTypeId { get; set; }
            public string SensorInfo { get; set; }
            public bool ExcludeReportLink { get; set; }
            public string Image { get; set; }
            public List<SensorReading> Values { get; set; }

            public bool IsDefault
            {
                get => _isDefault;
                set
                {
                    _isDefault = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDefault)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FavoriteIcon)));
                }
            }

            public string FavoriteIcon => IsDefault ? "favorite.png" : "notfavorite.png";

            public FormattedString AllValues => FormatValues(Values);
        }

        public string Name { get; set; }
        public string ModelDescription { get; set; }
        public string SerialNumber { get; set; }
        public string LastUploadTime { get; set; }
        public string DeviceImage { get; set; }
        public List<SensorDataItem> Sensors { get; set; }

        // One line per value: "Current: 21.4 °F".
        public static FormattedString FormatValues(List<SensorReading> values)
        {
            var formattedString = new FormattedString();
            string nl = "";
            foreach (var value in values ?? new List<SensorReading>())
            {
                formattedString.Spans.Add(new Span { Text = nl + value.Label + ": ", FontAttributes = FontAttributes.Bold });
                formattedString.Spans.Add(new Span { Text = value.Value + " " + value.Units });
                nl = "\n";
            }
            return formattedString;
        }
    }
}
