using System.Collections.Generic;

namespace GarveDor.Models
{
    public class DLISeriesData
    {
        public class DataPoint
        {
            public long X { get; set; }
            public decimal Y { get; set; }
        }

        public string UnitName { get; set; }
        public List<DataPoint> Data { get; set; }
        public List<TimeDataPoint> DataPoints { get; } = new List<TimeDataPoint>();
    }
}
