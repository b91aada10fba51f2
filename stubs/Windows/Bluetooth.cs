// Stand-in for the members of Windows.Devices.Bluetooth, its Advertisement and
// GenericAttributeProfile namespaces that the SDK calls: WinRT is not available on this machine.
// They reach the adapters of BluetoothLEStandIn.Radio.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BluetoothLEStandIn;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode
    {
        Passive,
        Active
    }

    public enum BluetoothLEAdvertisementWatcherStatus
    {
        Created,
        Started,
        Stopping,
        Stopped,
        Aborted
    }

    public class BluetoothLEAdvertisementDataSection
    {
        public BluetoothLEAdvertisementDataSection(byte dataType, byte[] data)
        {
            DataType = dataType;
            Data = new ByteBuffer(data);
        }

        public byte DataType { get; }
        public IBuffer Data { get; }
    }

    public class BluetoothLEAdvertisement
    {
        public IList<Guid> ServiceUuids { get; } = new List<Guid>();
        public IList<BluetoothLEAdvertisementDataSection> DataSections { get; } = new List<BluetoothLEAdvertisementDataSection>();
    }

    public class BluetoothLEAdvertisementReceivedEventArgs
    {
        internal BluetoothLEAdvertisementReceivedEventArgs(ulong address, BluetoothLEAdvertisement advertisement)
        {
            BluetoothAddress = address;
            Advertisement = advertisement;
        }

        public ulong BluetoothAddress { get; }
        public BluetoothLEAdvertisement Advertisement { get; }
    }

    /// <summary>
    /// Reaches Started only while a radio is present; then hears each adapter in range, and each
    /// one that comes into range later.
    /// </summary>
    public class BluetoothLEAdvertisementWatcher
    {
        private readonly EventThread events = new EventThread();

        /// <summary>
        /// Stored but never used, so passive and active scans behave the same in this stub, whereas
        /// on Windows only an active scan asks for scan responses.
        /// </summary>
        public BluetoothLEScanningMode ScanningMode { get; set; }
        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; } = BluetoothLEAdvertisementWatcherStatus.Created;
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public void Start()
        {
            Status = BluetoothLEAdvertisementWatcherStatus.Started;
            if (!Radio.Watch(this))
            {
                Status = BluetoothLEAdvertisementWatcherStatus.Aborted;
            }
        }

        /// <summary>
        /// Status goes straight to Stopped here, with no Stopping state and no Stopped event
        /// raised, unlike Windows.
        /// </summary>
        public void Stop()
        {
            Radio.Unwatch(this);
            Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
        }

        internal void Hear(Adapter adapter)
        {
            BluetoothLEAdvertisementReceivedEventArgs args = new BluetoothLEAdvertisementReceivedEventArgs(adapter.Address, adapter.Advertisement());
            events.Raise(() =>
            {
                if (Status == BluetoothLEAdvertisementWatcherStatus.Started)
                {
                    Received?.Invoke(this, args);
                }
            });
        }
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Disconnected,
        Connected
    }

    /// <summary>
    /// A link to one adapter, with its own characteristics and its own event thread.
    /// </summary>
    public class BluetoothLEDevice : IDisposable
    {
        private readonly Adapter adapter;
        internal readonly EventThread Events = new EventThread();
        internal readonly GattCharacteristic Overflow;
        internal readonly GattCharacteristic Battery;
        internal readonly GattCharacteristic[] Data;
        private readonly GattDeviceService[] services;

        private BluetoothLEDevice(Adapter adapter)
        {
            this.adapter = adapter;
            Overflow = new GattCharacteristic(this, Gatt.Overflow, GattCharacteristicProperties.Notify);
            GattCharacteristic portCount = new GattCharacteristic(this, Gatt.PortCount, GattCharacteristicProperties.Read);
            Battery = new GattCharacteristic(this, Gatt.Battery, GattCharacteristicProperties.Read | GattCharacteristicProperties.Notify);
            Data = Enumerable.Range(1, adapter.PortCount).Select(port =>
                new GattCharacteristic(this, Gatt.Port(port), GattCharacteristicProperties.Write | GattCharacteristicProperties.Notify)).ToArray();
            services = new[] {
                new GattDeviceService(this, Gatt.Service, new[] { Overflow, portCount }.Concat(Data).ToArray()),
                new GattDeviceService(this, Gatt.BatteryService, new[] { Battery })
            };
            // Reported as Connected as soon as the object exists, whereas a Windows
            // BluetoothLEDevice starts out Disconnected until a GATT operation connects it.
            ConnectionStatus = BluetoothConnectionStatus.Connected;
            adapter.Link(this, true);
        }

        /// <summary>
        /// Null when no adapter with that address is in range; fails, as Windows does, while the
        /// radio is off.
        /// </summary>
        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            if (!Radio.Present)
            {
                return Task.FromException<BluetoothLEDevice>(new Exception("The device is not ready for use"));
            }
            Adapter adapter = Radio.Find(bluetoothAddress);
            return Task.FromResult(adapter == null ? null : new BluetoothLEDevice(adapter));
        }

        public BluetoothConnectionStatus ConnectionStatus { get; private set; }
        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        public Task<GattDeviceServicesResult> GetGattServicesAsync()
        {
            return Task.FromResult(new GattDeviceServicesResult(Status, Up ? services : new GattDeviceService[0]));
        }

        internal bool Up
        {
            get { return ConnectionStatus == BluetoothConnectionStatus.Connected; }
        }

        internal GattCommunicationStatus Status
        {
            get { return Up ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable; }
        }

        internal Adapter Adapter
        {
            get { return adapter; }
        }

        internal void Drop()
        {
            if (Up)
            {
                ConnectionStatus = BluetoothConnectionStatus.Disconnected;
                Events.Raise(() => ConnectionStatusChanged?.Invoke(this, null));
            }
        }

        public void Dispose()
        {
            ConnectionStatus = BluetoothConnectionStatus.Disconnected;
            adapter.Link(this, false);
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success,
        Unreachable,
        ProtocolError,
        AccessDenied
    }

    [Flags]
    public enum GattCharacteristicProperties : uint
    {
        None = 0,
        Broadcast = 1,
        Read = 2,
        WriteWithoutResponse = 4,
        Write = 8,
        Notify = 16,
        Indicate = 32
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None,
        Notify,
        Indicate
    }

    /// <summary>
    /// The UUIDs the adapter serves: its service, overflow, port count and per-port data
    /// characteristics (port 1 is ...01, port n from 2 on is ...1n), and the battery service.
    /// </summary>
    internal static class Gatt
    {
        private const string Base = "0f1e4b13-16d2-4396-bf25-0000000000";
        internal static readonly Guid Service = new Guid(Base + "00");
        internal static readonly Guid Overflow = new Guid(Base + "0A");
        internal static readonly Guid PortCount = new Guid(Base + "10");
        internal static readonly Guid BatteryService = new Guid("0000180F-0000-1000-8000-00805f9b34fb");
        internal static readonly Guid Battery = new Guid("00002A19-0000-1000-8000-00805f9b34fb");

        internal static Guid Port(int port)
        {
            return new Guid(Base + (port == 1 ? 1 : 0x10 + port).ToString("X2"));
        }
    }

    public class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }

        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Status = status;
            Characteristics = characteristics;
        }

        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public class GattReadResult
    {
        internal GattReadResult(GattCommunicationStatus status, byte[] value)
        {
            Status = status;
            Value = new ByteBuffer(value);
        }

        public GattCommunicationStatus Status { get; }
        public IBuffer Value { get; }
    }

    public class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(byte[] value)
        {
            CharacteristicValue = new ByteBuffer(value);
        }

        public IBuffer CharacteristicValue { get; }
    }

    public class GattDeviceService : IDisposable
    {
        private readonly BluetoothLEDevice device;
        private readonly GattCharacteristic[] characteristics;

        internal GattDeviceService(BluetoothLEDevice device, Guid uuid, GattCharacteristic[] characteristics)
        {
            this.device = device;
            this.characteristics = characteristics;
            Uuid = uuid;
        }

        public Guid Uuid { get; }

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync()
        {
            return Task.FromResult(new GattCharacteristicsResult(device.Status, device.Up ? characteristics : new GattCharacteristic[0]));
        }

        /// <summary>
        /// Does nothing in this stub, whereas Windows releases the service and its session.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class GattCharacteristic
    {
        private readonly BluetoothLEDevice device;
        private GattClientCharacteristicConfigurationDescriptorValue configuration = GattClientCharacteristicConfigurationDescriptorValue.None;

        internal GattCharacteristic(BluetoothLEDevice device, Guid uuid, GattCharacteristicProperties properties)
        {
            this.device = device;
            Uuid = uuid;
            CharacteristicProperties = properties;
        }

        public Guid Uuid { get; }
        public GattCharacteristicProperties CharacteristicProperties { get; }
        /// <summary>
        /// Always empty here, whereas Windows gives the value of the characteristic's User
        /// Description descriptor.
        /// </summary>
        public string UserDescription { get; } = "";
        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            if (device.Up)
            {
                configuration = clientCharacteristicConfigurationDescriptorValue;
            }
            return Task.FromResult(device.Status);
        }

        /// <summary>
        /// A write to a port's data characteristic reaches that port's serial side.
        /// </summary>
        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value)
        {
            // Only a ByteBuffer is accepted; any other IBuffer makes the cast throw, which Windows
            // does not do. A write to a characteristic that is not a port is ignored, yet still
            // reports Success while the link is up.
            int port = Array.IndexOf(device.Data, this) + 1;
            if (device.Up && port > 0)
            {
                device.Adapter.Received(port, ((ByteBuffer)value).Bytes);
            }
            return Task.FromResult(device.Status);
        }

        public Task<GattReadResult> ReadValueAsync()
        {
            // Any characteristic other than port count and battery reads as empty with Success,
            // even without the Read property, where Windows reads the device's value or reports an
            // error.
            byte[] value = new byte[0];
            if (Uuid == Gatt.PortCount)
            {
                value = new[] { (byte)device.Adapter.PortCount };
            }
            else if (Uuid == Gatt.Battery)
            {
                value = new[] { (byte)device.Adapter.BatteryLevel };
            }
            return Task.FromResult(new GattReadResult(device.Status, value));
        }

        /// <summary>
        /// Raised on the link's event thread while the client has notifications or indications on.
        /// </summary>
        internal void Notify(byte[] value)
        {
            if (device.Up && configuration != GattClientCharacteristicConfigurationDescriptorValue.None)
            {
                GattValueChangedEventArgs args = new GattValueChangedEventArgs(value);
                device.Events.Raise(() => ValueChanged?.Invoke(this, args));
            }
        }
    }
}
