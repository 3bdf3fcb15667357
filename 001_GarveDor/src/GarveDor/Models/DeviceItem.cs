using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using GarveDor.Helpers;
using Xamarin.Forms;

namespace GarveDor.Models
{
    // One device of the customer's equipment list.
    public class DeviceItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        // A battery at or below this level (%) is low.
        private const int LowBatteryLevel = 20;

        private int? _batteryLevel1;
        private string _batteryLevel1Display;
        private string _batteryImage1;
        private bool _ignoreBatteryLevels;
        private string _status;
        private long? _lastUploadTime;
        private string _lastUploadTimeDisplay;
        private string _uploadStatusImage;
        private Color? _uploadStatusColor;
        private string _configStatusDisplay;
        private string _configStatusType;

        public int Id { get; set; }
        public string DeviceName { get; set; }
        public string SerialNumber { get; set; }
        public string DeviceType { get; set; }
        public string FamilyType { get; set; }
        public string ModelNum { get; set; }
        public string ParentSerialNumber { get; set; }
        public int? BatteryLevel2 { get; set; }
        public int? SignalStrength { get; set; }
        public int? UploadInterval { get; set; }
        public bool IsProvisioned { get; set; }
        public bool? ConfigReq { get; set; }
        public bool HasCurrentConditions { get; set; }
        public bool IsValnetraDevice { get; set; }
        public bool CanConfigure { get; set; }
        public bool HasCurrentConditionsConfigurable { get; set; }

        public int? BatteryLevel1
        {
            get => _batteryLevel1;
            // Listeners on IsBatteryLow are notified as well, because it is derived from this
            // value.
            set => Set(ref _batteryLevel1, value, nameof(BatteryLevel1), nameof(IsBatteryLow));
        }

        public bool IgnoreBatteryLevels
        {
            get => _ignoreBatteryLevels;
            set => Set(ref _ignoreBatteryLevels, value, nameof(IgnoreBatteryLevels), nameof(IsBatteryLow));
        }

        // Setup mode: R running, W entering setup, S in setup, X leaving setup.
        public string Status
        {
            get => _status;
            set => Set(ref _status, value, nameof(Status), nameof(IsInSetupMode), nameof(SetupImage));
        }

        public long? LastUploadTime
        {
            get => _lastUploadTime;
            // The display text, setup image and upload status image and color all depend on the
            // upload time, so all of them are refreshed.
            set => Set(ref _lastUploadTime, value, nameof(LastUploadTime), nameof(LastUploadTimeDisplay), nameof(SetupImage), nameof(UploadStatusImage), nameof(UploadStatusColor));
        }

        public string BatteryLevel1Display
        {
            // A value that has been set overrides the derived text. Setting it back to null
            // restores the derived text.
            get => _batteryLevel1Display ?? (BatteryLevel1.HasValue ? BatteryLevel1 + "%" : "Unknown");
            set => Set(ref _batteryLevel1Display, value);
        }

        public string BatteryImage1
        {
            get => _batteryImage1 ?? BatteryImage(BatteryLevel1);
            // BatteryImage1X mirrors BatteryImage1, so it is notified alongside it.
            set => Set(ref _batteryImage1, value, nameof(BatteryImage1), nameof(BatteryImage1X));
        }

        public string BatteryImage1X => BatteryImage1;
        /// <summary>
        /// Null when there is no second battery, so no second icon is shown.
        /// </summary>
        public string BatteryImage2X => BatteryLevel2.HasValue ? BatteryImage(BatteryLevel2) : null;
        /// <summary>
        /// Buckets of 25: null or 0 maps to signal0, 1–25 to signal1, 26–50 to signal2, and 76 and
        /// above to signal4 because of the cap.
        /// </summary>
        public string SignalImage => "signal" + Math.Min(4, ((SignalStrength ?? 0) + 24) / 25) + ".png";
        public bool IsInSetupMode => Status == "W" || Status == "S";
        /// <summary>
        /// A null battery level never counts as low, because the lifted comparison is false. A
        /// level of exactly 20 counts as low.
        /// </summary>
        public bool IsBatteryLow => !IgnoreBatteryLevels && BatteryLevel1 <= LowBatteryLevel;

        public string SetupImage
        {
            get
            {
                // Setup states take precedence over upload status. "R" and any other value fall
                // through to the upload image.
                switch (Status)
                {
                    case "W":
                        return "ic_wrench_wait";
                    case "S":
                        return "ic_wrench";
                    case "X":
                        return "ic_wrench_off";
                    default:
                        return Utility.UploadStatusImage(this, out Color statusColor);
                }
            }
        }

        public string UploadStatusImage
        {
            get => _uploadStatusImage ?? SetupImage;
            set => Set(ref _uploadStatusImage, value);
        }

        public Color UploadStatusColor
        {
            get
            {
                // A color that has been set overrides the color derived by the same rule as the
                // upload image.
                if (_uploadStatusColor.HasValue)
                {
                    return _uploadStatusColor.Value;
                }
                Utility.UploadStatusImage(this, out Color statusColor);
                return statusColor;
            }
            set => Set(ref _uploadStatusColor, value);
        }

        public string LastUploadTimeDisplay
        {
            // The stored seconds are Unix UTC. ToLocalTime treats the unspecified Kind as UTC, and
            // "g" formats in the current culture.
            get => _lastUploadTimeDisplay ?? (LastUploadTime.HasValue
                ? "Last Upload: " + new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(LastUploadTime.Value).ToLocalTime().ToString("g")
                : "Last Upload: Never");
            set => Set(ref _lastUploadTimeDisplay, value);
        }

        public string ConfigStatusDisplay
        {
            get => _configStatusDisplay;
            set => Set(ref _configStatusDisplay, value);
        }

        public string ConfigStatusType
        {
            get => _configStatusType;
            set => Set(ref _configStatusType, value);
        }

        // Devices under a Retriever are indented in the nested order.
        public Thickness Margin => new Thickness(ParentSerialNumber != null && Settings.EquipmentOrder == "nested" ? 20 : 0, 4, 0, 4);

        /// <summary>
        /// A device that has never uploaded gets the offline background.
        /// </summary>
        public Color CellColor => (Color)Application.Current.Resources.MergedDictionaries.First()[LastUploadTime.HasValue ? "ListCellBackgroundColor" : "OfflineListCellBackgroundColor"];

        /// <summary>
        /// Buckets of 20 capped at 5: null or 0 maps to battery0, 1–20 to battery1, and 81–100 to
        /// battery5.
        /// </summary>
        private static string BatteryImage(int? level) => "battery" + Math.Min(5, ((level ?? 0) + 19) / 20) + ".png";

        /// <summary>
        /// Always raises change events, even when the value is unchanged. To pass extra names, the
        /// caller must give propertyName explicitly, because CallerMemberName fills it in only when
        /// it is omitted.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null, params string[] alsoChanged)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            foreach (var name in alsoChanged)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
