using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using GarveDor.Models;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.EventArgs;

namespace GarveDor.ViewModels
{
    /// <summary>
    /// Lists every characteristic of one service for display. It reads their values and subscribes
    /// to those that notify or indicate.
    /// </summary>
    public class BluetoothCharacteristicViewModel
    {
        public IService _service { get; set; }
        public ObservableCollection<BluetoothCharacteristic> Characteristics { get; set; }

        public BluetoothCharacteristicViewModel(IService service)
        {
            _service = service;
            Characteristics = new ObservableCollection<BluetoothCharacteristic>();
        }

        public async Task<bool> InitCharacteristics()
        {
            try
            {
                // The characteristics are fetched before the list is cleared, so a failure here
                // leaves the previous list intact.
                var btCharacteristics = await _service.GetCharacteristicsAsync();

                // Handlers must be detached while the old entries are still in the list; after
                // Clear they can no longer be reached.
                Unsubscribe();
                Characteristics.Clear();

                foreach (var charact in btCharacteristics)
                {
                    // The value is read only when the Read flag is set; otherwise the cached value
                    // is shown.
                    BluetoothCharacteristic c = new BluetoothCharacteristic()
                    {
                        Name = charact.Name,
                        Id = charact.Id,
                        CanSubscribe = (charact.Properties.HasFlag(CharacteristicPropertyType.Indicate) || charact.Properties.HasFlag(CharacteristicPropertyType.Notify)),
                        PropertyString = FormatPropertyString(charact.Properties),
                        Characteristic = charact,
                        Value = charact.Properties.HasFlag(CharacteristicPropertyType.Read) ? await charact.ReadAsync() : charact.Value,
                        CanWrite = charact.CanWrite
                    };
                    Characteristics.Add(c);   // first, so that Unsubscribe detaches its handler even if the updates fail
                    if (c.CanSubscribe)
                    {
                        charact.ValueUpdated += HandleValueUpdated;
                        await charact.StartUpdatesAsync();
                    }
                }
                return true;
            }
            catch (Exception)
            {
                // On failure, entries added before the error stay in the list and stay subscribed.
                return false;
            }
        }

        public void Unsubscribe()
        {
            foreach (BluetoothCharacteristic c in Characteristics)
            {
                if (c.CanSubscribe)
                {
                    c.Characteristic.StopUpdatesAsync();
                    c.Characteristic.ValueUpdated -= HandleValueUpdated;
                }
            }
        }

        private void HandleValueUpdated(object s, CharacteristicUpdatedEventArgs args)
        {
            foreach (BluetoothCharacteristic c in Characteristics)
            {
                // Entries are matched by UUID, and only the first match is updated.
                if (c.Characteristic.Uuid == args.Characteristic.Uuid)
                {
                    c.Value = args.Characteristic.Value;
                    break;
                }
            }
        }

        private string FormatPropertyString(CharacteristicPropertyType properties)
        {
            List<string> list = new List<string>();

            if (properties.HasFlag(CharacteristicPropertyType.Broadcast))
            {
                list.Add(CharacteristicPropertyType.Broadcast.ToString());
            }

            if (properties.HasFlag(CharacteristicPropertyType.Indicate))
            {
                list.Add(CharacteristicPropertyType.Indicate.ToString());
            }

            if (properties.HasFlag(CharacteristicPropertyType.Notify))
            {
                list.Add(CharacteristicPropertyType.Notify.ToString());
            }

            if (properties.HasFlag(CharacteristicPropertyType.Read))
            {
                list.Add(CharacteristicPropertyType.Read.ToString());
            }

            if (properties.HasFlag(CharacteristicPropertyType.Write))
            {
                list.Add(CharacteristicPropertyType.Write.ToString());
            }

            if (properties.HasFlag(CharacteristicPropertyType.WriteWithoutResponse))
            {
                list.Add(CharacteristicPropertyType.WriteWithoutResponse.ToString());
            }

            // The flag order is fixed. For example, Read plus Notify gives "Notify | Read". If
            // none of these flags is set, the result is an empty string.
            return String.Join(" | ", list);
        }
    }
}
