namespace GarveDor.Models
{
    public class SensorItem
    {
        public int SensorTypeId { get; set; }
        public string Description { get; set; }
    }
}
