/*
 * Status record whose two timestamps are nullable longs, so either one may be absent.
 */
namespace GarveDor.Models
{
    public class ConfigStatus
    {
        public string Status { get; set; }
        public long? Timestamp { get; set; }
        public long? LastUploadTime { get; set; }
        public string StatusType { get; set; }
    }
}
