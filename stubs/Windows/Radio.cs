// Stand-in for the Bluetooth LE radio and the adapters in its range: this machine has neither. The
// adapter is a plain device with a loopback plug on its serial side, driven by tests.
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace BluetoothLEStandIn
{
    /// <summary>
    /// The radio. AIRCONSOLE_STANDIN_ADAPTERS, read on first use, lists the adapters in range as
    /// name:ports pairs separated by commas; without it there is no radio.
    /// </summary>
    public static class Radio
    {
        private static readonly object sync = new object();
        private static readonly List<Adapter> adapters = new List<Adapter>();
        private static readonly List<BluetoothLEAdvertisementWatcher> watchers = new List<BluetoothLEAdvertisementWatcher>();

        public static bool Present { get; set; }

        static Radio()
        {
            string setting = Environment.GetEnvironmentVariable("AIRCONSOLE_STANDIN_ADAPTERS");
            Present = setting != null;
            foreach (string entry in (setting ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split(':');
                adapters.Add(new Adapter(parts[0].Trim(), parts.Length > 1 ? int.Parse(parts[1]) : 1));
            }
        }

        /// <summary>
        /// An adapter comes into range; every running watcher hears its advertisement.
        /// </summary>
        public static void Add(Adapter adapter)
        {
            lock (sync)
            {
                adapters.Add(adapter);
                foreach (BluetoothLEAdvertisementWatcher watcher in watchers)
                {
                    watcher.Hear(adapter);
                }
            }
        }

        /// <summary>
        /// An adapter goes out of range, dropping its links.
        /// </summary>
        public static void Remove(Adapter adapter)
        {
            lock (sync)
            {
                adapters.Remove(adapter);
            }
            adapter.DropLink();
        }

        internal static Adapter Find(ulong address)
        {
            lock (sync)
            {
                return Present ? adapters.FirstOrDefault(a => a.Address == address) : null;
            }
        }

        internal static bool Watch(BluetoothLEAdvertisementWatcher watcher)
        {
            lock (sync)
            {
                if (!Present)
                {
                    return false;
                }
                watchers.Add(watcher);
                foreach (Adapter adapter in adapters)
                {
                    watcher.Hear(adapter);
                }
                return true;
            }
        }

        internal static void Unwatch(BluetoothLEAdvertisementWatcher watcher)
        {
            lock (sync)
            {
                watchers.Remove(watcher);
            }
        }
    }

    /// <summary>
    /// An adapter: it advertises its name, versions and port count, serves the adapter and battery
    /// services, keeps what is written to each port and, with Loopback on, echoes it back.
    /// </summary>
    public class Adapter
    {
        private static long lastAddress = 0xAC0000000000;

        private readonly object sync = new object();
        private readonly List<BluetoothLEDevice> links = new List<BluetoothLEDevice>();
        private readonly List<byte>[] written;
        private int batteryLevel = 100;

        public ulong Address { get; }
        public string Name { get; }
        public int PortCount { get; }
        public byte Hardware { get; }
        public int Firmware { get; }
        public bool Loopback { get; set; } = true;

        public Adapter(string name, int portCount, byte hardware = 0x15, int firmware = 0x213)
        {
            Address = (ulong)System.Threading.Interlocked.Increment(ref lastAddress);
            Name = name;
            PortCount = portCount;
            Hardware = hardware;
            Firmware = firmware;
            written = Enumerable.Range(0, portCount).Select(i => new List<byte>()).ToArray();
        }

        /// <summary>
        /// Complete local name (0x09) and service data 0x0A 0x18, hardware, firmware, then the
        /// firmware's last digit with the port count.
        /// </summary>
        internal BluetoothLEAdvertisement Advertisement()
        {
            BluetoothLEAdvertisement advertisement = new BluetoothLEAdvertisement();
            advertisement.ServiceUuids.Add(Gatt.Service);
            advertisement.DataSections.Add(new BluetoothLEAdvertisementDataSection(0x09, System.Text.Encoding.ASCII.GetBytes(Name)));
            advertisement.DataSections.Add(new BluetoothLEAdvertisementDataSection(0x16, new byte[] {
                0x0A, 0x18, Hardware, (byte)(Firmware >> 4), (byte)(((Firmware & 0x0F) << 4) | (PortCount & 0x0F)) }));
            return advertisement;
        }

        public int BatteryLevel
        {
            get { return batteryLevel; }
            set
            {
                batteryLevel = value;
                Notify(link => link.Battery, new byte[] { (byte)value });
            }
        }

        /// <summary>
        /// Bytes arriving on a port's serial side (ports count from 1).
        /// </summary>
        public void Push(int port, byte[] data)
        {
            Notify(link => link.Data[port - 1], data);
        }

        public void RaiseOverflow(int port)
        {
            Notify(link => link.Overflow, new byte[] { (byte)port });
        }

        /// <summary>
        /// Everything written to a port so far.
        /// </summary>
        public byte[] Written(int port)
        {
            lock (sync)
            {
                return written[port - 1].ToArray();
            }
        }

        public void DropLink()
        {
            foreach (BluetoothLEDevice link in Links())
            {
                link.Drop();
            }
        }

        internal void Received(int port, byte[] data)
        {
            lock (sync)
            {
                written[port - 1].AddRange(data);
            }
            if (Loopback)
            {
                Push(port, data);
            }
        }

        internal void Link(BluetoothLEDevice link, bool add)
        {
            lock (sync)
            {
                if (add)
                {
                    links.Add(link);
                }
                else
                {
                    links.Remove(link);
                }
            }
        }

        private BluetoothLEDevice[] Links()
        {
            lock (sync)
            {
                return links.ToArray();
            }
        }

        private void Notify(Func<BluetoothLEDevice, GattCharacteristic> characteristic, byte[] value)
        {
            foreach (BluetoothLEDevice link in Links())
            {
                characteristic(link).Notify(value);
            }
        }
    }
}
