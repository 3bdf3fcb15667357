/*
 * Pairs a BLE service with a display name and its id. IdString gives the id in Guid's default
 * hyphenated text form.
 */
using System;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Exceptions;

namespace GarveDor.Models
{
    public class BluetoothService
    {
        public string Name { get; set; }
        public Guid Id { get; set; }
        public string IdString => Id.ToString();
        public IService Service { get; set; }
    }
}
