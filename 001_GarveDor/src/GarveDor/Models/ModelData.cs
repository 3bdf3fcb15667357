namespace GarveDor.Models
{
    // The configuration models the server offers: the same record as a configuration's CfgModel.
    public class ModelData : DeviceConfiguration.CfgModel
    {
        public bool IsPup { get; set; }
    }
}
