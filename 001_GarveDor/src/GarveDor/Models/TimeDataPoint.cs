using System;

namespace GarveDor.Models
{
    public class TimeDataPoint
    {
        public DateTime Timestamp { get; set; }
        public decimal Value { get; set; }
    }
}
