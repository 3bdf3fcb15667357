namespace GarveDor.Models
{
    public class ImageDefinition
    {
        public string Image { get; set; }
        public string Description { get; set; }
    }
}
