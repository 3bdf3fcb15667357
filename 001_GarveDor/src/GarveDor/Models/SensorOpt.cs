namespace GarveDor.Models
{
    public class SensorOpt
    {
        public string Value { get; set; }
        public string Text { get; set; }
    }
}
