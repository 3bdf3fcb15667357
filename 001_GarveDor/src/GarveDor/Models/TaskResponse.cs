namespace GarveDor.Models
{
    public class TaskResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
