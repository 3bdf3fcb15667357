namespace GarveDor.Models
{
    public class NameValuePair
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
