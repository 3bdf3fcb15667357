namespace GarveDor.Models
{
    public class OperationResult
    {
        public enum OperationStatusType
        {
            OK,
            Error,
        }

        public OperationStatusType Status { get; set; }
        public string Message { get; set; }
    }
}
