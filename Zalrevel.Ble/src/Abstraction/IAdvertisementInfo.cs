/*
 * Read-only, change-notifying view of received advertisement data: device type and manufacturer
 * each as an enum and a raw number, raw manufacturer bytes, name, signal and transmit power in
 * dBm, connectability and address.
 */
using System.ComponentModel;
using Zalrevel.Ble.Constants;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Helpers.Logging;

namespace Zalrevel.Ble.Abstraction
{
    public interface IAdvertisementInfo : ILoggableObject, INotifyPropertyChanged
    {
        ZalrevelDeviceType DeviceType { get; }
        
        byte DeviceTypeId { get; }

        ManufacturerIdConstants Manufacturer { get; }

        int ManufacturerId { get; }

        byte[] ManufacturerData { get; }

        string DeviceName { get; }

        int RawSignalStrengthInDBm { get; }

        int TransmitPowerLevelInDBm { get; }
        
        bool IsConnectable { get; }
        
        string BluetoothAddress { get; }
    }
}
