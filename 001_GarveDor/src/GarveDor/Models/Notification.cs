namespace GarveDor.Models
{
    public class Notification
    {
        public string Title { get; set; }
        public string Message { get; set; }
    }
}
