/*
 * Wraps one BLE characteristic for display: its id, capabilities, name and raw value bytes.
 * Setting Value raises change events for Value, ValueString and IsValidValue together, because the
 * two derived properties are computed from the bytes on every read. ValueString formats the bytes
 * according to ValueType and then appends Units.
 */
using System;
using System.Text;
using System.ComponentModel;
using Plugin.BLE.Abstractions.Contracts;

namespace GarveDor.Models
{
    public class BluetoothCharacteristic : INotifyPropertyChanged
    {
        public Guid Id { get; set; }
        public bool CanSubscribe { get; set; }
        public bool CanWrite { get; set; }
        public string PropertyString { get; set; }
        public string IdString => Id.ToString();
        public ICharacteristic Characteristic { get; set; }
        public string Units;
        public string Image { get; set; }
        /// <summary>
        /// FormatBytes reads this on every ValueString access. Changing it on its own raises no
        /// change event.
        /// </summary>
        public BluetoothValueFormat.Type ValueType;

        private string _Name;
        private byte[] _Value;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name
        {
            get => _Name; internal set { _Name = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name))); }
        }

        public byte[] Value
        {
            get => _Value;
            internal set
            {
                _Value = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ValueString)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsValidValue)));
            }
        }

        public string ValueString => FormatBytes();

        public bool IsValidValue => _Value != null && _Value.Length > 0;

        private string FormatBytes()
        {
            // A null or empty value gives this fixed placeholder, and Units is not appended.
            if (_Value == null || _Value.Length == 0) return "(No Value)";

            StringBuilder sb = new StringBuilder();
            bool printable;

            switch (ValueType)
            {
                case BluetoothValueFormat.Type.AsciiString:
                    sb.Append(Encoding.UTF8.GetString(_Value, 0, _Value.Length));
                    break;
                case BluetoothValueFormat.Type.Integer:
                    // Only the first byte is shown, as an unsigned number from 0 to 255. Any later
                    // bytes are ignored.
                    sb.Append(_Value[0].ToString());
                    break;
                default:                                    // byte array
                    {
                        sb.Append("0x");
                        printable = true;

                        foreach (byte b in this._Value)
                        {
                            sb.AppendFormat("{0:X2}", b);
                            // The text part is added only if every byte is printable ASCII (32 to
                            // 126). For example, the bytes 0x48 0x69 give "0x4869: Hi".
                            printable &= (b >= 32 && b <= 126);
                        }

                        if (printable)
                        {
                            sb.AppendFormat(": {0}", Encoding.UTF8.GetString(_Value, 0, _Value.Length));
                        }
                    }
                    break;
            }

            // Units is appended directly, with no separator. A null Units adds nothing.
            sb.Append(Units ?? "");

            return sb.ToString();
        }
    }
}
