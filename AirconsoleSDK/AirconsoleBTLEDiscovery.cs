/*
 * Scans Bluetooth LE advertisements and caches those that carry the Airconsole service UUID as
 * AirconsoleBTLEDevice objects, keyed by Bluetooth address. startDiscovery starts an active-mode
 * watcher. Its Received callback parses each advertisement's data sections for a name and a packed
 * device-info block, then updates the cached device. DeviceDiscovered fires only when something
 * changed and the device has a non-empty name that passes the optional prefix filter. A device
 * seen without a name is cached but not reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;

namespace AirconsoleSDK
{
    internal class AirconsoleBTLEDiscovery : AirconsoleDiscovery
    {
        private string nameFilter;
        /// <summary>
        /// Recreated on each startDiscovery and set to null on stop or on a failed start, so
        /// stopDiscovery can be called more than once.
        /// </summary>
        private BluetoothLEAdvertisementWatcher watcher;
        /// <summary>
        /// Entries are never removed here, so later advertisements from a known address update the
        /// same object.
        /// </summary>
        private Dictionary<UInt64, AirconsoleBTLEDevice> devices
            = new Dictionary<UInt64, AirconsoleBTLEDevice>();

        public event AirconsoleDiscoveryDelegate DeviceDiscovered;
        public event AirconsoleDiscoveryDelegate DeviceLost;

        public void setNameFilter(string filter)
        {
            nameFilter = filter;
        }

        public bool startDiscovery()
        {
            watcher = new BluetoothLEAdvertisementWatcher();
            // Active scanning also requests scan responses, which can carry further fields such as
            // the name.
            watcher.ScanningMode = BluetoothLEScanningMode.Active;
            watcher.Received += OnAdvertisementReceived;
            watcher.Start();

            // If the watcher did not reach Started, it is stopped and dropped so no half-started
            // watcher stays subscribed.
            if (watcher.Status == BluetoothLEAdvertisementWatcherStatus.Started)
                return true;

            watcher.Stop();
            watcher = null;

            return false;
        }

        public void stopDiscovery()
        {
            if (watcher != null)
            {
                watcher.Stop();
                watcher = null;
            }
        }

        private void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementReceivedEventArgs eventArgs)
        {
            UInt64 address = eventArgs.BluetoothAddress;
            BluetoothLEAdvertisement advertisement = eventArgs.Advertisement;

            bool updated = false;
            AirconsoleBTLEDevice device  = null;


            // Only an uncached address is checked for the service UUID; once cached, later
            // advertisements from it are parsed even without the UUID.
            if (devices.TryGetValue(address, out device) == false)
            {
                if (eventArgs.Advertisement.ServiceUuids.Contains(AIRCONSOLE_SERVICE_UUID))
                {
                    // store device in cache
                    device = new AirconsoleBTLEDevice(address);
                    devices.Add(address, device);

                    // A new device counts as updated, so it is reported as soon as it has a name.
                    updated = true;
                }
            }
            
            // device stays null for an uncached address without the service UUID, and that
            // advertisement is ignored.
            if (device != null)
            {
                string firmwareVersion = "";
                string hardwareVersion = "";
                int portCount = 1;
                string name ="";

                foreach (BluetoothLEAdvertisementDataSection section in advertisement.DataSections)
                {
                    // Each section's buffer is copied into a byte array before its type is
                    // checked.
                    byte[] buffer = new byte[section.Data.Length];
                    using (var reader = Windows.Storage.Streams.DataReader.FromBuffer(section.Data))
                    {
                        reader.ReadBytes(buffer);
                    }

                    if (section.DataType == 0x08 || section.DataType == 0x09)
                    {
                        // complete or shortened name
                        name= System.Text.Encoding.ASCII.GetString(buffer, 0, buffer.Length);
                        updated |= device.updateName(name);
                    }
                    else if (section.DataType == 0x16 && section.Data.Length==5
                        && buffer[0]==0x0a && buffer[1]==0x18)
                    {
                        // device info (3 bytes)
                        firmwareVersion = string.Format("{0:D}.{1:D}{2:D}",
                            (buffer[3] & 0xf0) >> 4,
                            (buffer[3] & 0x0f),
                            (buffer[4] & 0xf0) >> 4);
                        // With data bytes 3 and 4 as 0x12 0x34, the firmware above reads "1.23";
                        // byte 2 as 0xA5 gives hardware "A-05".
                        hardwareVersion = string.Format("{0:X}-{1:D2}",
                            (buffer[2] & 0xf0) >> 4,
                            (buffer[2] & 0x0f));
                        // The low nibble of byte 4 is the port count, so 0x34 gives 4 ports.
                        portCount = (buffer[4] & 0x0f);

                        // The update results are OR-ed, so any single true return triggers the
                        // Discovered event below.
                        updated |= device.updateFirmware(firmwareVersion);
                        updated |= device.updateHardware(hardwareVersion);
                        updated |= device.updatePortCount(portCount);
                    }
                }

                if (updated)
                {
                    if (device.Name!=null && device.Name.Length>0) {
                        // A null or empty filter reports every named device; otherwise the name
                        // must start with the filter, compared case-sensitively.
                        if (nameFilter != null && nameFilter.Length > 0)
                        {
                            if (device.Name.StartsWith(nameFilter))
                            {
                                // device: Discovered event
                                DeviceDiscovered?.Invoke(device);
                            }
                        }
                        else
                        {
                            // device: Discovered event
                            DeviceDiscovered?.Invoke(device);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// A device must advertise this service UUID to enter the cache.
        /// </summary>
        static Guid AIRCONSOLE_SERVICE_UUID = new Guid("0f1e4b13-16d2-4396-bf25-000000000000");
    }
}
