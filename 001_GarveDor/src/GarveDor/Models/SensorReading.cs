namespace GarveDor.Models
{
    // One value of a sensor as the server sends it (current, minimum, maximum…).
    public class SensorReading
    {
        public string Label { get; set; }
        public string Value { get; set; }
        public string Units { get; set; }
    }
}
