using System.Collections.Generic;

namespace GarveDor.Models
{
    public class PortRule
    {
        public bool IsFixed { get; set; }
        public List<int> Sensors { get; set; } = new List<int>();
        public string SmecType { get; set; }
    }
}
