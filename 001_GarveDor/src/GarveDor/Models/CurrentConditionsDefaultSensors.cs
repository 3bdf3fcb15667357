using System.Collections.Generic;
using GarveDor.Helpers;
using Xamarin.Forms;

namespace GarveDor.Models
{
    // A favorite sensor with its latest values.
    public class CurrentConditionsDefaultSensors
    {
        public string DeviceTitle { get; set; }
        public string SerialNumber { get; set; }
        public string SensorName { get; set; }
        public string PortNum { get; set; }
        public int SensorTypeId { get; set; }
        public string SensorImage { get; set; }
        public List<SensorReading> Values { get; set; }
        public int? UploadInterval { get; set; }
        public long? LastUploadTime { get; set; }

        public FormattedString AllValues => CurrentConditionsData.FormatValues(Values);
        public string UploadStatusImage => Utility.UploadStatusImage(UploadInterval, LastUploadTime);
    }
}
