namespace GarveDor.Models
{
    public class GeoLocation
    {
        public string Latitude { get; set; }
        public string Longitude { get; set; }
    }
}
