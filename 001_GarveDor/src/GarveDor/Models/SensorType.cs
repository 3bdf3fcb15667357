namespace GarveDor.Models
{
    public class SensorType
    {
        public int Id { get; set; }
        public string Description { get; set; }
        public string SensorCode { get; set; }
        public int? Technology { get; set; }
        public int MeasurementInterval { get; set; }
        public string ChannelMask { get; set; }
        public bool IsPupSensor { get; set; }
        public int? DefaultUnitId { get; set; }
        public string DefaultUnits { get; set; }
        public string Image { get; set; }
        // The combined instrument string: the sensor type ids a multi-sensor is made of, separated by ';'.
        public string SubSensorTypes { get; set; }
    }
}
