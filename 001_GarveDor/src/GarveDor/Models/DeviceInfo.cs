/*
 * Holds device and equipment details as plain settable properties with no logic, so any checking
 * or agreement between fields is left to the code that fills them.
 */
namespace GarveDor.Models
{
    public class DeviceInfo
    {
        public string SearchString { get; set; }
        /// <summary>
        /// Kept separately from EquipmentFound; nothing here stops both flags from being true, or
        /// both false.
        /// </summary>
        public bool NoEquipmentFound { get; set; }
        public bool EquipmentFound { get; set; }
        public string EquipmentName { get; set; }
        public string SerialNumber { get; set; }
        public string CustomerName { get; set; }
        public string ModelDescription { get; set; }
        public string Expires { get; set; }
        /// <summary>
        /// Not computed from Expires; the two fields can disagree.
        /// </summary>
        public int DaysUntilExpiration { get; set; }
        public string ConfigurationHref { get; set; }
        public bool Offline { get; set; }
        public string LastActivity { get; set; }
        public string ModemSerialNumber { get; set; }
        public string NetworkName { get; set; }
        public string ModemAddress { get; set; }
        public string ModemType { get; set; }
        public string DiagDateTime { get; set; }
        public string SigFoxId { get; set; }
        public int CustomerId { get; set; }
    }
}
