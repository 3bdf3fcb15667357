namespace GarveDor.Models
{
    public class ResetPasswordResponse
    {
        public bool Status { get; set; }
        public string Message { get; set; }
    }
}
