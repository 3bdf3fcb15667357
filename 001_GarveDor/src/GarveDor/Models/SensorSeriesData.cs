using System.Collections.Generic;

namespace GarveDor.Models
{
    public class SensorSeriesData
    {
        public class SeriesDetail
        {
            public string name { get; set; }
            public List<object[]> data { get; set; }
            public List<TimeDataPoint> DataPoints { get; set; }
        }

        public string SeriesUnitSymbol { get; set; }
        public List<SeriesDetail> Series { get; set; }
    }
}
