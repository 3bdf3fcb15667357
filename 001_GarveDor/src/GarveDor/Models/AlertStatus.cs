/*
 * Holds one device's alert summary: its name and serial number, a list of per-sensor alert states,
 * and a formatted string for display. The constructor starts the list empty, so callers can add
 * states without first checking for null.
 */
using System.Collections.Generic;
using Xamarin.Forms;
namespace GarveDor.Models
{
    public class AlertStatus
    {
        public class AlertState
        {
            public string SensorName { get; set; }
            public bool IsEnabled { get; set; }
            public bool IsActive { get; set; }
            public int AlertCfgId { get; set; }
            public string AlertThreshold { get; set; }
        }

        public AlertStatus()
        {
            this.AlertStates = new List<AlertState>();
        }

        public string DeviceName { get; set; }
        public string SerialNumber { get; set; }
        public List<AlertState> AlertStates { get; set; }
        public FormattedString AllAlerts { get; set; }
    }
}
