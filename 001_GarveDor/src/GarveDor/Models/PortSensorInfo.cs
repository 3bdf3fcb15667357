namespace GarveDor.Models
{
    public class PortSensorInfo
    {
        public string DisplayName { get; set; }
        public string PortSensorKey { get; set; }
        public string SensorDefaultUnitId { get; set; }
        public string NickName { get; set; }
    }
}
