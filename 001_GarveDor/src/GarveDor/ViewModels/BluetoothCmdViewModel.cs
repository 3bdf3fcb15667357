using System;
using GarveDor.Models;
using System.Text;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace GarveDor.ViewModels
{
    /// <summary>
    /// Sends text commands to the device and collects the debug output that comes back as
    /// notifications.
    /// </summary>
    public class BluetoothCmdViewModel : BaseBluetoothViewModel
    {
        private string _CmdOutput;
        private bool _Playing;
        private string _CmdOutputCached;
        private string _LastCommand;
        private ICharacteristic _DebugOutputCharacteristic;

        public string CmdOutput { get => _CmdOutput; set => SetPropertyValue(ref _CmdOutput, value); }

        public bool Playing { get => _Playing; set => SetPropertyValue(ref _Playing, value); }

        public BluetoothCmdViewModel(ref BluetoothDevice device) : base(ref device)
        {
            CmdOutput = _CmdOutputCached = "";
            Playing = false;
        }

        public async Task<BluetoothOpResult> StartDebug(string cmd)
        {
            // Repeating the current command toggles playback without sending it again. Output
            // keeps collecting while paused, and resuming shows all of it.
            if (_LastCommand == cmd)
            {
                if (Playing)
                {
                    Playing = false;
                }
                else
                {
                    Playing = true;
                    CmdOutput = _CmdOutputCached;

                }
                return BluetoothOpResult.OK;
            }

            // A new command discards the old output and stops the previous stream before
            // permission is requested.
            CmdOutput = _CmdOutputCached = "";

            await StopDebug();

            BluetoothOpResult result = await GetWritePermission();
            if (result != BluetoothOpResult.OK)
            {
                return result;
            }

            try
            {
                IService service = await GetServiceAsync(_device.Device, _uuids.DeviceCommands_Service_UUID);

                // The command is sent as ASCII, so any non-ASCII character becomes '?'.
                byte[] data = Encoding.ASCII.GetBytes(cmd);

                _DebugOutputCharacteristic = await service.GetCharacteristicAsync(_uuids.DebugOutput_Characteristic_UUID);

                if (_DebugOutputCharacteristic == null)
                {
                    return BluetoothOpResult.Disconnected;
                }

                // The handler is subscribed before the command is written, so output that arrives
                // right after the write is not lost.
                _DebugOutputCharacteristic.ValueUpdated += DebugOutput_ValueUpdated;

                await _DebugOutputCharacteristic.StartUpdatesAsync();

                bool success = await WriteToCharacteristicAsync(service, _uuids.DebugCommand_Characteristic_UUID, data);
                if (success == false)
                {
                    await StopDebug();
                    return BluetoothOpResult.Disconnected;
                }

                // The command is recorded only after a successful write. After a failure StopDebug
                // has cleared it, so retrying the same command sends it again.
                _LastCommand = cmd;
                Playing = true;
            }
            catch
            {
                await StopDebug();
                return BluetoothOpResult.Disconnected;
            }

            return BluetoothOpResult.OK;
        }

        public async Task StopDebug()
        {
            if (_DebugOutputCharacteristic != null)
            {
                try
                {
                    _DebugOutputCharacteristic.ValueUpdated -= DebugOutput_ValueUpdated;

                    await _DebugOutputCharacteristic.StopUpdatesAsync();
                    _DebugOutputCharacteristic = null;
                }
                catch
                {
                    // The reference is dropped even if stopping fails, so the next StopDebug does
                    // not try again.
                    _DebugOutputCharacteristic = null;
                }
            }
            _LastCommand = null;   // the command has to be sent again to get its output
            Pause();
        }

        public void Clear()
        {
            CmdOutput = _CmdOutputCached = "";
        }

        public void Pause()
        {
            Playing = false;
        }

        private void DebugOutput_ValueUpdated(object sender, CharacteristicUpdatedEventArgs e)
        {
            var bytes = e.Characteristic.Value;

            // Empty notifications are ignored.
            if (bytes == null || bytes.Length == 0)
            {
                return;
            }

            // Each notification is decoded on its own. A multi-byte UTF-8 character split across
            // two notifications decodes as replacement characters.
            string text = Encoding.UTF8.GetString(bytes, 0, bytes.Length);

            _CmdOutputCached += text;

            // While paused, text still collects in the cache but is not shown.
            if (!Playing)
            {
                return;
            }

            CmdOutput = _CmdOutputCached;
        }
    }
}
