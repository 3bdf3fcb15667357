namespace GarveDor.Models
{
    public class TimeZoneInfo
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public bool SupportsDst { get; set; }
        public int? BaseUtcOffsetMins { get; set; }
        public string Handle { get; set; }
    }
}
