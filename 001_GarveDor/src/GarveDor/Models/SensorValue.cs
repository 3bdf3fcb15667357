namespace GarveDor.Models
{
    // One reading of a logger connected over Bluetooth.
    public class SensorValue
    {
        public int SensorTypeId { get; set; }
        public string Name { get; set; }
        public string Units { get; set; }
        public string Value { get; set; }
        public string Image { get; set; }
        public string ValueString => string.IsNullOrEmpty(Units) ? Value : Value + " " + Units;
    }
}
