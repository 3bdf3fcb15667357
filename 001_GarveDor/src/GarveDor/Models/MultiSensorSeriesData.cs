using System.Collections.Generic;

namespace GarveDor.Models
{
    public class MultiSensorSeriesData
    {
        public class SeriesDetail
        {
            public string name { get; set; }
            public int yAxis { get; set; }
            public List<object[]> data { get; set; }
            public List<TimeDataPoint> DataPoints { get; set; }
        }

        public class YAxisAttributes
        {
            public string Title { get; set; }
            public string Format { get; set; }
        }

        public List<SeriesDetail> SeriesList { get; set; }
        public List<YAxisAttributes> YAxisAttributesList { get; set; }
    }
}
