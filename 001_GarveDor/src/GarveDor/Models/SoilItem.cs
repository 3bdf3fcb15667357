namespace GarveDor.Models
{
    public class SoilItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
