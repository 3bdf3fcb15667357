/*
 * Shows a Bluetooth device's live readings. LoadData reads the device name and configuration, then
 * reads and subscribes to the current-conditions and last-upload characteristics. Both
 * subscriptions feed HandleValueUpdated, which moves to the UI thread and routes each update by
 * UUID to UpdateCurrentConditions or UpdateTimeSinceLastUpload. UpdateCurrentConditions matches
 * measurements to the sensors in the configuration stored by LoadData, so LoadData must succeed
 * before updates can be decoded. Unsubscribe stops both notification streams, and ForceUpload
 * sends one command and checks the device's echo.
 */
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using GarveDor.Helpers;
using GarveDor.Models;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Runtime.CompilerServices;

namespace GarveDor.ViewModels
{
    public class BluetoothCurrentConditionsViewModel : BaseBluetoothViewModel
    {
        #region " Attributes "
        private string _Name;
        private string _Timestamp;
        private Color _TimestampColor;
        private string _TimeSinceLastUpload;
        private string _DeviceImage;
        private ObservableCollection<SensorValue> _Sensors;
        /// <summary>
        /// Set by LoadData from the configuration characteristic; its port and sensor order decides
        /// which measurement belongs to which sensor in UpdateCurrentConditions.
        /// </summary>
        private DeviceConfiguration _Configuration;
        private Dictionary<int, UnitGroup.Unit> _prefUnits;
        #endregion

        #region " Properties "
        public string Name
        {
            get { return _Name; }
            set { SetPropertyValue(ref _Name, value); }
        }

        public string Timestamp
        {
            get { return _Timestamp; }
            set { SetPropertyValue(ref _Timestamp, value); }
        }

        public Color TimestampColor
        {
            get { return _TimestampColor; }
            set { SetPropertyValue(ref _TimestampColor, value); }
        }

        public string TimeSinceLastUpload
        {
            get { return _TimeSinceLastUpload; }
            set { SetPropertyValue(ref _TimeSinceLastUpload, value); }
        }

        public string DeviceImage
        {
            get { return _DeviceImage; }
            set { SetPropertyValue(ref _DeviceImage, value); }
        }

        public bool IsPup
        {
            // True when the second character of the serial number is 1, 2 or A; the serial number
            // must hold at least two characters or the index throws.
            get { return "12A".Contains(SerialNumber[1]); }
        }

        public bool IsOffline
        {
            get { return (SerialNumber[1] == '9'); }
        }

        public ObservableCollection<SensorValue> Sensors
        {
            get { return _Sensors ?? (_Sensors = new ObservableCollection<SensorValue>()); }
        }

        public ICharacteristic _CurrentCondCharacteristic { get; set; }
        public ICharacteristic _LastUploadCharacteristic { get; set; }
        #endregion

        #region " Private Methods "
        /// <summary>
        /// The advertised device name doubles as the serial number, and the upload time shows "--"
        /// until the last-upload characteristic is read.
        /// </summary>
        public BluetoothCurrentConditionsViewModel(ref BluetoothDevice device) : base(ref device)
        {
            SerialNumber = device.Name;
            TimeSinceLastUpload = "--";
            DeviceImage = "Series3kDevice";
        }

        public async Task<BluetoothOpResult> LoadData()
        {
            IService service;

            // Name
            try
            {
                service = await _device.Device.GetServiceAsync(_uuids.DeviceSettings_Service_UUID);

                byte[] bytes = await ReadCharacteristicAsync(service, _uuids.Description_Characteristic_UUID);
                if (bytes == null) return BluetoothOpResult.Disconnected;

                Name = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
            }
            catch
            {
                return BluetoothOpResult.Disconnected;
            }

            // The ten-second token bounds only the two direct characteristic reads below, and it
            // is disposed in the finally block whatever the outcome.
            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try
            {
                // Configuration
                service = await GetServiceAsync(_device.Device, _uuids.DeviceSettings_Service_UUID);
                byte[] b = await ReadCharacteristicAsync(service, _uuids.Configuration_Characteristic_UUID);
                if (b == null) return BluetoothOpResult.Disconnected;

                // Process Configuration data so we now what sensors we're expecting
                string data = Encoding.UTF8.GetString(b, 0, b.Length);
                _Configuration = new DeviceConfiguration();
                // A configuration the model can't parse yields Error, with its message kept in
                // BluetoothErrorMessage; transport failures yield Disconnected instead.
                var opResult = await _Configuration.InitCfgFromHeader(data);
                if (opResult.Status != OperationResult.OperationStatusType.OK)
                {
                    BluetoothErrorMessage = opResult.Message;
                    return BluetoothOpResult.Error;
                }

                // Current Condition
                service = await _device.Device.GetServiceAsync(_uuids.CurrentConditions_Service_UUID);
                _CurrentCondCharacteristic = await service.GetCharacteristicAsync(_uuids.CurrentConditions_Characteristic_UUID);
                // Removing before adding keeps the handler attached only once even when LoadData
                // runs again on the same characteristic.
                _CurrentCondCharacteristic.ValueUpdated -= HandleValueUpdated;
                _CurrentCondCharacteristic.ValueUpdated += HandleValueUpdated;

                // The first value is read and decoded before notifications start, so the screen
                // fills without waiting for the device to push a change.
                b = await _CurrentCondCharacteristic.ReadAsync(cts.Token);
                await UpdateCurrentConditions(Encoding.UTF8.GetString(b, 0, b.Length));
                await _CurrentCondCharacteristic.StartUpdatesAsync();

                // Last Upload Time
                _LastUploadCharacteristic = await service.GetCharacteristicAsync(_uuids.LastUpload_Characteristic_UUID);
                _LastUploadCharacteristic.ValueUpdated -= HandleValueUpdated;
                _LastUploadCharacteristic.ValueUpdated += HandleValueUpdated;

                b = await _LastUploadCharacteristic.ReadAsync(cts.Token);
                // Only the first byte is used, and an empty value clears the display; for example,
                // a value of {0x05} shows "5".
                UpdateTimeSinceLastUpload(b?.Length == 0 ? (int?)null : (int?)b[0]);
                await _LastUploadCharacteristic.StartUpdatesAsync();
            }
            catch
            {
                return BluetoothOpResult.Disconnected;
            }
            finally
            {
                cts.Dispose();
            }

            OnViewModelChanged();
            return BluetoothOpResult.OK;
        }

        public void Unsubscribe()
        {
            // Both characteristics share HandleValueUpdated, so each is stopped and detached
            // separately; a characteristic that LoadData never obtained is skipped.
            if (_CurrentCondCharacteristic != null)
            {
                _CurrentCondCharacteristic.StopUpdatesAsync();
                _CurrentCondCharacteristic.ValueUpdated -= HandleValueUpdated;
            }

            if (_LastUploadCharacteristic != null)
            {
                _LastUploadCharacteristic.StopUpdatesAsync();
                _LastUploadCharacteristic.ValueUpdated -= HandleValueUpdated;
            }
        }

        public async Task<BluetoothOpResult> ForceUpload()
        {
            BluetoothOpResult result = await GetWritePermission();
            if (result != BluetoothOpResult.OK)
                return result;

            try
            {
                IService service = await GetServiceAsync(_device.Device, _uuids.DeviceCommands_Service_UUID);

                // The command is the ForceUpload code followed by NAK; the device is expected to
                // answer on the same characteristic by replacing NAK with ACK.
                byte[] writeBytes = { BluetoothDeviceCommands.ForceUpload, BluetoothDeviceCommands.NAK };
                if (!await WriteToCharacteristicAsync(service, _uuids.Command_Characteristic_UUID, writeBytes))
                    return BluetoothOpResult.Disconnected;

                writeBytes = await ReadCharacteristicAsync(service, _uuids.Command_Characteristic_UUID);
                // Any reply other than exactly those two bytes is reported as Disconnected, the
                // same as a failed write or an exception.
                if (writeBytes.Length != 2 || writeBytes[0] != BluetoothDeviceCommands.ForceUpload || writeBytes[1] != BluetoothDeviceCommands.ACK)
                    return BluetoothOpResult.Disconnected;
            }
            catch
            {
                return BluetoothOpResult.Disconnected;
            }

            return BluetoothOpResult.OK;
        }

        /// <summary>
        /// Shared by both subscriptions. The byte array is captured before the UI-thread hop, and
        /// the UUID comparison picks which update to apply; a UUID matching neither characteristic
        /// is ignored.
        /// </summary>
        private void HandleValueUpdated(object s, CharacteristicUpdatedEventArgs args)
        {
            byte[] value = args.Characteristic.Value;
            if (value == null) return;

            Device.BeginInvokeOnMainThread(async () =>
            {
                if (_CurrentCondCharacteristic != null && _CurrentCondCharacteristic.Uuid == args.Characteristic.Uuid)
                {
                    await UpdateCurrentConditions(Encoding.UTF8.GetString(value, 0, value.Length));
                }
                else if (_LastUploadCharacteristic != null && _LastUploadCharacteristic.Uuid == args.Characteristic.Uuid)
                {
                    UpdateTimeSinceLastUpload(value != null && value.Length > 0 ? (int?)value[0] : (int?)null);
                }
            });
        }

        private void UpdateTimeSinceLastUpload(int? value)
        {
            TimeSinceLastUpload = value.HasValue ? value.Value.ToString() : null;
        }

        /// <summary>
        /// Holds the last raw record seen, including one whose timestamp failed to parse, so
        /// repeats of it are skipped too.
        /// </summary>
        private string _LastCurrentConditions;
        private async Task UpdateCurrentConditions(string valueString)
        {
            if (valueString != _LastCurrentConditions)
            {
                _LastCurrentConditions = valueString;

                // Field 1 is the timestamp, 2 the signal strength, 3 the battery level, and 5
                // onward the measurements; fields 0 and 4 are not read.
                string[] values = valueString.Split(';');
                if (values.Length >= 6)
                {
                    DateTime ts;
                    // AssumeUniversal returns the parsed UTC time in local time, so it is
                    // converted back with ToUniversalTime for display. An unparsable timestamp
                    // leaves Sensors unchanged.
                    if (DateTime.TryParseExact(values[1], "yyyyMMddHHmm", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out ts))
                    {
                        ResourceDictionary appColors = Application.Current.Resources.MergedDictionaries.First();

                        // Timestamps more than 365 days from now, in either direction, take the
                        // highlight color from the first merged resource dictionary.
                        TimestampColor = (Color)appColors[Math.Abs((ts - DateTime.UtcNow).Days) > 365 ? "BodyHiLiteTextColor" : "ListCellTextColor"];
                        Timestamp = ts.ToUniversalTime().ToString("dddd, dd MMMM yyyy HH:mm");
                    }
                    else
                    {
                        return;
                    }

                    Sensors.Clear();
                    Sensors.Add(new SensorValue() { SensorTypeId = (int)SensorTypes.Id.SignalStrength, Name = "Modem Signal Strength", Units = "", Value = values[2] });
                    Sensors.Add(new SensorValue() { SensorTypeId = (int)SensorTypes.Id.ModemBatteryLevel, Name = "Battery Level", Units = "%", Value = values[3] });

                    // Skips the first five fields and drops the last two. For example, 10 fields
                    // give measurements from fields 5, 6 and 7; with exactly 6 fields the count is
                    // negative and the list is empty.
                    List<string> measurements = values.Skip(5).Take(values.Length - 7).ToList();
                    int measNdx = 0;

                    var sensorMap = (await SensorInfo.Instance).Map;
                    _prefUnits = (await PreferredUnitInfo.Instance).Map;

                    // Sensors are paired with measurements by position, in configuration order of
                    // ports and their sensors; once measurements run out each inner loop breaks at
                    // once, so the remaining sensors get no entry.
                    foreach (var port in _Configuration.Pup.CfgPupPorts)
                    {
                        foreach (var sensor in port.CfgPupPortsSensors)
                        {
                            if (measNdx >= measurements.Count)
                                break;

                            int sensorTypeId = sensor.SensorType_ID ?? 0;
                            // The index still advances for an unrecognized sensor so that later
                            // sensors stay aligned with their measurements.
                            if (!sensorMap.ContainsKey(sensorTypeId))
                            {
                                // Ignore sensors we don't recognize
                                measNdx++;
                                continue;
                            }

                            string value;
                            string units;
                            int defUnitId = sensorMap[sensorTypeId].DefaultUnitId ?? 0;
                            // A converted value is shown only when a preferred unit exists for the
                            // default unit, differs from it, and the conversion succeeds;
                            // otherwise the raw value is shown with the default units.
                            if (_prefUnits.ContainsKey(defUnitId) && _prefUnits[defUnitId].Id != defUnitId && UnitConversion.Convert(measurements[measNdx], defUnitId, _prefUnits[defUnitId].Id, out value))
                            {
                                units = _prefUnits[defUnitId].Name;
                            }
                            else
                            {
                                value = measurements[measNdx];
                                units = sensorMap[sensorTypeId].DefaultUnits;
                            }

                            Sensors.Add(new SensorValue()
                            {
                                SensorTypeId = sensorTypeId,
                                Name = sensorMap[sensorTypeId].Description,
                                Units = units,
                                Image = sensorMap[sensorTypeId].Image.Replace("unit/", ""),
                                Value = value
                            });

                            measNdx++;
                        }
                    }
                }
            }
        }
        #endregion
    }
}
