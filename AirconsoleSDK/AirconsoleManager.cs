/*
 * A public scanning front end that keeps one discovery object per transport and merges their
 * results into one device list. StartScanning first stops and clears any scan on that transport.
 * It then builds a fresh discovery with the given filter, subscribes to its events and starts it.
 * A discovered device replaces any equal entry and raises DeviceAdded. A lost device is removed
 * and raises DeviceRemoved, and so is every device of a transport whose scan stops.
 */
using System;
using System.Collections.Generic;

namespace AirconsoleSDK
{
    internal class AirconsoleManager : AirconsoleMgr
    {
        List<AirconsoleDevice> deviceList = new List<AirconsoleDevice>();
        Dictionary<AirconsoleTransport, AirconsoleDiscovery> discoveryMap = new Dictionary<AirconsoleTransport, AirconsoleDiscovery>();

        public bool StartScanning(AirconsoleTransport transport, string filter)
        {
            // stop scanning first
            StopScanning(transport);

            // find discovery impl
            AirconsoleDiscovery discovery = null;
            // StopScanning has just removed any entry for this transport, so this lookup comes
            // back empty and a new discovery is built with the current filter.
            discoveryMap.TryGetValue(transport, out discovery);

            // alloc new implementation
            if (discovery == null)
            {
                // Only BTLE has an implementation; IP and BT leave discovery null, so
                // StartScanning returns false for them.
                switch(transport)
                {
                    case AirconsoleTransport.TRANSPORT_BTLE:
                        discovery = new AirconsoleBTLEDiscovery();
                        break;
                    case AirconsoleTransport.TRANSPORT_IP:
                        break;
                    case AirconsoleTransport.TRANSPORT_BT:
                        break;
                }

                // store implementation, if allocated
                if (discovery!=null)
                {
                    // The filter is set before discovery starts, so the first advertisements are
                    // already filtered.
                    discovery.setNameFilter(filter);

                    discoveryMap.Add(transport, discovery);

                    discovery.DeviceDiscovered += OnDeviceDiscovered;
                    discovery.DeviceLost += OnDeviceLost;
                }
            }

            // start scanning
            bool result = false;
            if (discovery != null)
            {
                result = discovery.startDiscovery();
            }

            return result;
        }

        public void StopScanning(AirconsoleTransport transport)
        {
            // find discovery impl
            AirconsoleDiscovery discovery = null;
            // Does nothing for a transport that is not scanning.
            if (discoveryMap.TryGetValue(transport,out discovery))
            {
                // remove
                discoveryMap.Remove(transport);

                // stop discovery
                discovery.stopDiscovery();

                // Unsubscribing keeps a discarded discovery from adding devices to the list after
                // it stops.
                discovery.DeviceDiscovered -= OnDeviceDiscovered;
                discovery.DeviceLost -= OnDeviceLost;

                // clear device list
                ClearDeviceList(transport);
            }
        }

        private void ClearDeviceList(AirconsoleTransport transport)
        {
            // Matches are collected first because OnDeviceLost removes from deviceList, and
            // removing inside the foreach would throw.
            List<AirconsoleDevice> rmlist = new List<AirconsoleDevice>();

            foreach (AirconsoleDevice device in deviceList)
            {
                if (device.Transport.Equals(transport))
                {
                    rmlist.Add(device);
                }
            }

            foreach (AirconsoleDevice device in rmlist)
            {
                OnDeviceLost(device);
            }
        }

        public List<AirconsoleDevice> DeviceList
        {
            get
            {
                // A copy is returned so callers can enumerate it while events change the internal
                // list.
                return new List<AirconsoleDevice>(deviceList);
            }
        }

        public event AirconsoleMgrDelegate DeviceAdded;
        public event AirconsoleMgrDelegate DeviceRemoved;

        /// <summary>
        /// An equal device is replaced by the new object, so the list holds one entry per device
        /// with its latest properties; DeviceAdded fires for updates too.
        /// </summary>
        private void OnDeviceDiscovered(AirconsoleDevice device)
        {
            // find existing device
            // to update the properties
            AirconsoleDevice existingDevice = findExisting(device);
            if (existingDevice != null)
            {
                deviceList.Remove(existingDevice);
            }

            deviceList.Add(device);
            if (DeviceAdded!=null)
                DeviceAdded(device);
        }

        /// <summary>
        /// Devices not in the list are ignored, so DeviceRemoved fires only for listed ones.
        /// </summary>
        private void OnDeviceLost(AirconsoleDevice device)
        {
            if (findExisting(device) != null)
            {
                deviceList.Remove(device);

                if (DeviceRemoved != null)
                    DeviceRemoved(device);
            }

        }


        /// <summary>
        /// Linear search by EqualsDevice; returns the listed instance, or null if none matches.
        /// </summary>
        private AirconsoleDevice findExisting(AirconsoleDevice device)
        {
            foreach (AirconsoleDevice otherDevice in deviceList)
            {
                if (otherDevice.EqualsDevice(device))
                {
                    return otherDevice;
                }
            }

            return null;
        }
    }
}
