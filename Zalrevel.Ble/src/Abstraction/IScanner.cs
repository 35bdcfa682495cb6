/*
 * Contract for a scanner that starts and stops scanning and tracks the devices it has seen. It
 * reports appearance, disappearance, advertisements, connection changes and Bluetooth errors
 * through events. Lookups take an id or a predicate, and async waits let a caller await a device's
 * appearance. Advertisements can be narrowed by a predicate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Helpers.Logging;

namespace Zalrevel.Ble.Abstraction
{
    public interface IScanner : ILoggableObject, INotifyPropertyChanged
    {
        #region scanner functions

        event EventHandler Started;
        event EventHandler Stopped;

        event EventHandler<Device> DeviceConnected;
        event EventHandler<Device> DeviceDisconnected;
        event EventHandler<Device> UnexpectedDisconnection;
        /// <summary>
        /// Unlike the device events above, this one carries only the new ConnectionState and not
        /// which Device changed.
        /// </summary>
        event EventHandler<ConnectionState> DeviceConnectionStateChanged;

        // ReSharper disable once StaticMemberInGenericType
        event EventHandler<BluetoothStatus> BluetoothError;

        // ReSharper disable once StaticMemberInGenericType
        event EventHandler<Device> DeviceAppeared;

        // ReSharper disable once StaticMemberInGenericType
        event EventHandler<Device> DeviceDisappeared;

        // ReSharper disable once StaticMemberInGenericType
        event EventHandler<AdvertisementInfo> AdvertisementInfoReceived;

        bool IsRunning { get; }

        Task StartScanningForDevicesAsync();

        Task StopScanningForDevicesAsync();

        /// <summary>
        /// Clean has Device and string-id overloads, matching the two identifying forms of
        /// GetDeviceOrDefault.
        /// </summary>
        void Clean(Device device);

        void Clean(string deviceId);

        Device GetClosestDeviceOrDefault();

        Device GetDeviceOrDefault(Func<Device, bool> filter);

        Device GetDeviceOrDefault(string id);

        IEnumerable<Device> GetDevices(Func<Device, bool> filter = null);

        /// <summary>
        /// The default timeout of -1 equals Timeout.Infinite's value; the second overload waits on
        /// a predicate instead of an id.
        /// </summary>
        Task<Device> WaitForDeviceToAppearAsync(string id, int timeout = -1);

        Task<Device> WaitForDeviceToAppearAsync(Func<Device, bool> filter, int timeout = -1);

        #region advertisement filter functions

        /// <summary>
        /// Advertisement filter; the Zalrevel setters below replace whatever is set here.
        /// </summary>
        Func<AdvertisementInfo, bool> AdvertisementFilter { get; set; }

        /// <summary>
        /// This overload limits by ZalrevelDeviceType and requires showDfuTarg, which the overload
        /// below defaults to false.
        /// </summary>
        void SetZalrevelAdvertisementFilter(IEnumerable<ZalrevelDeviceType> allowedDeviceTypes, bool showDfuTarg);

        void SetZalrevelAdvertisementFilter(bool showDfuTarg = false);

        #endregion

        #endregion
    }
}
