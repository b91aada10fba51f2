using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace AirconsoleSDK
{

    /// <summary>
    /// This class acts as a thread-safe wrapper for AirConsole to transmit
    /// from a single thread to an AirConsole BTLE device.  Threading is handled here.
    /// </summary>
    internal class AirconsoleBTLEConnection
    {
        private const int MAX_PORT_COUNT = 12;
        private const int CONNECT_TIMEOUT = 30;

        private static Guid AIRCONSOLE_SERVICE = new Guid("0f1e4b13-16d2-4396-bf25-000000000000");
        private static Guid AIRCONSOLE_PORTCOUNT_UUID = new Guid("0f1e4b13-16d2-4396-bf25-000000000010");
        private static Guid AIRCONSOLE_OVERFLOW_UUID = new Guid("0f1e4b13-16d2-4396-bf25-00000000000A");
        private static Guid[] dataUUIDs = new Guid[]
        {
            new Guid("0f1e4b13-16d2-4396-bf25-000000000001"),
            new Guid("0f1e4b13-16d2-4396-bf25-000000000012"),
            new Guid("0f1e4b13-16d2-4396-bf25-000000000013"),
            new Guid("0f1e4b13-16d2-4396-bf25-000000000014"),
            new Guid("0f1e4b13-16d2-4396-bf25-000000000015"),
            new Guid("0f1e4b13-16d2-4396-bf25-000000000016"),
            new Guid("0f1e4b13-16d2-4396-bf25-000000000017"),
            new Guid("0f1e4b13-16d2-4396-bf25-000000000018"),
            new Guid("0f1e4b13-16d2-4396-bf25-000000000019"),
            new Guid("0f1e4b13-16d2-4396-bf25-00000000001A"),
            new Guid("0f1e4b13-16d2-4396-bf25-00000000001B"),
            new Guid("0f1e4b13-16d2-4396-bf25-00000000001C")
        };

        private static Guid CLIENT_CHARACTERISTIC_CONFIG_UUID = new Guid("00002902-0000-1000-8000-00805f9b34fb");

        private static Guid BATTERY_SERVICE_UUID = new Guid("0000180F-0000-1000-8000-00805f9b34fb");
        private static Guid BATTERY_CHAR_UUID = new Guid("00002A19-0000-1000-8000-00805f9b34fb");

        private GattCharacteristic portCountChar = null;
        private GattCharacteristic overflowChar = null;
        private GattCharacteristic batteryChar = null;
        private GattCharacteristic[] dataChars = new GattCharacteristic[MAX_PORT_COUNT];
        private bool[] dataCharNotify = new bool[MAX_PORT_COUNT];

        BluetoothLEDevice dev = null;
        bool overflowNotificationEnabled = false;
        bool portCountRead = false;
        private List<GattDeviceService> svcs = new List<GattDeviceService>();
        private BlockingCollection<AirconsoleGattCommand> commandQueue = new BlockingCollection<AirconsoleGattCommand>();
        private bool stopCommandQueue = false;

        private int portCount = 1;
        private int batteryLevel = -1;
        private AirconsoleBTLEListener[] listeners = new AirconsoleBTLEListener[MAX_PORT_COUNT];

        private const int STATUS_DISCONNECTED = 0;
        private const int STATUS_CONNECTING = 1;
        private const int STATUS_CONNECTED = 2;
        private int status = STATUS_DISCONNECTED;
        private int connectionCount = 0;
        private AirconsoleBTLEDevice device;

        // Static dictionary of connections for multiple AirConsole devices
        private static Dictionary<AirconsoleBTLEDevice, AirconsoleBTLEConnection> connections
            = new Dictionary<AirconsoleBTLEDevice, AirconsoleBTLEConnection>();

        /// <summary>
        /// Created from static factory method
        /// </summary>
        /// <param name="device">The AirConsoleBTLEDevice to connect to</param>
        private AirconsoleBTLEConnection(AirconsoleBTLEDevice device)
        {
            this.device = device;
        }

        /// <summary>
        /// Gets the AirconsoleBTLEConnection singleton factory for the
        /// BluetoothLE device specified.
        /// </summary>
        /// <param name="device">The AirconsoleBTLEDevice to create/return a connection for</param>
        /// <returns>An AirconsoleBTLEConnection singleton for this device</returns>
        public static AirconsoleBTLEConnection getConnectionForDevice(AirconsoleBTLEDevice device)
        {
            // The dictionary is a plain Dictionary with no lock, so calls that create or remove
            // connections must come from one thread at a time. A repeat call with the same device
            // returns the existing instance rather than a new one.
            AirconsoleBTLEConnection conn = null;
            if (!connections.TryGetValue(device, out conn))
            {
                conn = new AirconsoleBTLEConnection(device);
                connections.Add(device, conn);
            }

            return conn;
        }

        /// <summary>
        /// Removes this singleton.  Should be done after the connection is disconnected.
        /// </summary>
        /// <param name="device">The AirconsoleBTLEDevice to remove the connection for</param>
        private static void removeConnectionForDevice(AirconsoleBTLEDevice device)
        {
            // Removing a device that is not present does nothing, so calling disconnect more than
            // once is harmless for the dictionary.
            if (connections.ContainsKey(device))
            {
                connections.Remove(device);
            }
        }

        /// <summary>
        /// Connects to the specific port.  If the connection isn't already connected
        /// it will connect these first.  Returns true if the connection is made.
        /// </summary>
        /// <param name="portIndex">The port (1-12) to connect to</param>
        /// <param name="listener">An AirconsoleBTLEListener to receive call back events</param>
        /// <returns>True if connection to the port succeeds, false otherwise</returns>
        public bool connectToPort(int portIndex, AirconsoleBTLEListener listener)
        {
            // portIndex is 1-based and used as portIndex - 1 with no range check. A value outside
            // 1 to 12 throws IndexOutOfRangeException.
            bool connectedToPort = false;
            if (listeners[portIndex - 1] == null)
            {
                // The listener is stored before connect() so that the slot counts as taken during
                // the attempt and receives callbacks sent while notifications are being enabled.
                // It is cleared again below if the port is not connected.
                listeners[portIndex - 1] = listener;

                if (connect())
                {
                    // Connect to the specified charactaristic for data communication
                    GattCharacteristic dataChar = dataChars[portIndex - 1];
                    // A port needs both a discovered data characteristic and an index within the
                    // count the device reported. For example, with portCount 4, port 5 is refused
                    // even if its characteristic was found.
                    if (dataChar != null && portIndex <= portCount)
                    {
                        // Indicate is preferred when the characteristic supports it. Either choice
                        // ends with the command queue calling notifyEnabled for this port.
                        GattCharacteristicProperties properties = dataChar.CharacteristicProperties;
                        if (properties.HasFlag(GattCharacteristicProperties.Indicate))
                        {
                            // Can enable indications
                            enableIndications(dataChar);
                        }
                        else
                        {
                            // Should be able to enable notifications
                            enableNotifications(dataChar);
                        }

                        // Verify everything sorts okay
                        for (int waitCount = 0, sleepTime = 50, maxWait = 5000; !dataCharNotify[portIndex - 1] && waitCount < (maxWait / sleepTime); waitCount++)
                        {
                            Thread.Sleep(sleepTime);
                        }
                        if (dataCharNotify[portIndex - 1])
                        {
                            connectedToPort = true;
                            // connectionCount counts only ports that finished connecting.
                            // disconnectFromPort decrements it, and the device is released when it
                            // reaches zero.
                            connectionCount++;

                            // Notify enabled, connection successful
                            listeners[portIndex - 1] = listener;
                        }
                        else
                        {
                            listener.connectError("Error enabling data notifications");
                        }
                    }
                    else
                    {
                        listener.connectError("Cannot connect to port " + portIndex + " as exceeds max port index of " + portCount);
                    }
                }
                else
                {
                    listener.connectError("Cannot connect to device");
                }

                if (!connectedToPort)
                {
                    listeners[portIndex - 1] = null;
                }
            }
            else
            {
                listener.connectError("Cannot connect to port " + portIndex + " as there is already an existing connection");
            }

            // If no port is in use, for example because the first port attempt failed after the
            // device connected, the device link is dropped rather than left open.
            if (status == STATUS_CONNECTED && connectionCount == 0)
            {
                disconnect();
            }

            return connectedToPort;
        }

        /// <summary>
        /// Disconnect a listener from a specific port.
        /// </summary>
        /// <param name="portIndex">The port to disconnect from (1-12)</param>
        /// <param name="listener">The listener to use to receive notification events</param>
        public void disconnectFromPort(int portIndex, AirconsoleBTLEListener listener)
        {
            // Only the listener that owns the port can release it. Any other listener is ignored,
            // and connectionCount stays the same.
            if (listeners[portIndex - 1] == listener)
            {
                // Stop data notification events
                GattCharacteristic dataChar = dataChars[portIndex - 1];
                bool dataNotifyEnabled = dataCharNotify[portIndex - 1];
                // The disable write goes on the queue behind any pending data writes, so earlier
                // writes to this port are still sent first.
                if (dataChar != null && dataNotifyEnabled)
                {
                    disableNotifications(dataChar);
                }

                listeners[portIndex - 1] = null;
                // This decrement assumes the port was counted when it connected. connectToPort
                // increments the count only on success, and only the successful path leaves the
                // listener in place.
                connectionCount--;
                if (status == STATUS_CONNECTED && connectionCount == 0)
                {
                    disconnect();
                }
            }
        }

        /// <summary>
        /// Connect to the AirCOnsole device
        /// </summary>
        /// <returns>True if the connection succeeded, false otherwise</returns>
        async private Task<bool> connectAsync()
        {
            bool connected = false;

            try
            {
                dev = await BluetoothLEDevice.FromBluetoothAddressAsync(device.Address);

                if (dev != null)
                {
                    // subscribe to device connection status
                    dev.ConnectionStatusChanged += OnConnectionStatusChanged;

                    GattDeviceServicesResult result = await dev.GetGattServicesAsync();
                    if (result.Status == GattCommunicationStatus.Success)
                    {
                        // Every service is kept in svcs, even ones that are not used, so that
                        // disconnect() can dispose of all of them.
                        foreach (GattDeviceService svc in result.Services)
                        {
                            svcs.Add(svc);

                            if (svc.Uuid.Equals(AIRCONSOLE_SERVICE))
                            {
                                // Set up the airconsole service characteristics
                                GattCharacteristicsResult chars = await svc.GetCharacteristicsAsync();
                                if (chars.Status == GattCommunicationStatus.Success)
                                {
                                    foreach (GattCharacteristic c in chars.Characteristics)
                                    {
                                        if (c.Uuid.Equals(AIRCONSOLE_OVERFLOW_UUID))
                                        {
                                            overflowChar = c;
                                            // This only queues the descriptor write. The queue
                                            // thread has not started yet, so the write runs after
                                            // discovery when startTaskQueue is called, and
                                            // overflowNotificationEnabled is set at that time.
                                            enableNotifications(overflowChar);
                                            overflowChar.ValueChanged += OverflowChar_ValueChanged;
                                        }
                                        else if (c.Uuid.Equals(AIRCONSOLE_PORTCOUNT_UUID))
                                        {
                                            portCountChar = c;
                                            // This is also only queued. portCountRead stays false
                                            // until the queue thread runs the read, and connecting
                                            // waits for that below.
                                            readCharacteristic(portCountChar);
                                        }
                                        else
                                        {
                                            // Data characteristics are matched by UUID to their
                                            // array slot. Slot i corresponds to port i + 1, and
                                            // any characteristic with an unknown UUID is ignored.
                                            for (int i = 0; i < MAX_PORT_COUNT; i++)
                                            {
                                                if (c.Uuid.Equals(dataUUIDs[i]))
                                                {
                                                    dataChars[i] = c;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else if (svc.Uuid.Equals(BATTERY_SERVICE_UUID))
                            {
                                // Set up battery service characteristics
                                GattCharacteristicsResult chars = await svc.GetCharacteristicsAsync();
                                if (chars.Status == GattCommunicationStatus.Success)
                                {
                                    foreach (GattCharacteristic c in chars.Characteristics)
                                    {
                                        if (c.Uuid.Equals(BATTERY_CHAR_UUID))
                                        {
                                            batteryChar = c;
                                            // The notification is enabled and an initial read is
                                            // queued, so the battery level is reported once even
                                            // if it never changes afterwards.
                                            enableNotifications(batteryChar);
                                            readCharacteristic(batteryChar);
                                            batteryChar.ValueChanged += BatteryChar_ValueChanged;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Connection timed out, or the device could not be reached (the radio off, say):
                // the attempt fails and connect() releases the device
            }

            // The overflow characteristic is required to count as connected. Battery and data
            // characteristics are optional at this stage.
            if (dev != null && overflowChar != null)
            {
                connected = true;

                // Start the task queue
                startTaskQueue();

                // The loop waits until the queued overflow enable and port-count read have both
                // completed. It polls every 50 ms for at most 100 rounds, about five seconds. If
                // either one is still missing, the connection is reported as failed.
                for (int waitCount = 0, sleepTime = 50, maxWait = 5000; (!overflowNotificationEnabled || !portCountRead) && waitCount < (maxWait / sleepTime); waitCount++)
                {
                    Thread.Sleep(sleepTime);
                }
                connected = (overflowNotificationEnabled && portCountRead);
            }

            return connected;
        }

        /// <summary>
        /// Called when the connection status changes to the device
        /// </summary>
        /// <param name="device">The BluetoothLEDevice having its connection status changed</param>
        private void OnConnectionStatusChanged(BluetoothLEDevice device, object args)
        {
            // This handler ignores events from a BluetoothLEDevice other than the current dev,
            // including one that was already replaced or disposed.
            if (device == dev)
            {
                if (device.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                {
                    // A drop is acted on only when the connection is fully connected. During
                    // connecting, the outcome of connect() decides what happens instead.
                    if (status == STATUS_CONNECTED)
                    {
                        // Unexpected device disconnect, disconnect
                        disconnect();
                    }
                }
            }
        }

        /// <summary>
        /// Event handler for when the battery level changes
        /// </summary>
        /// <param name="sender">The GattCharacteristic that is notifying us</param>
        /// <param name="args">The event args containing the battery value</param>
        private void BatteryChar_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            DataReader reader = DataReader.FromBuffer(args.CharacteristicValue);
            // The whole notification payload is read, but only its first byte is used as the
            // level. An empty payload is ignored.
            byte[] input = new byte[reader.UnconsumedBufferLength];
            reader.ReadBytes(input);
            
            if (input.Length > 0)
            {
                batteryLevelReceived(input[0]);
            }
        }

        /// <summary>
        /// Event handler when a some data is received from a port
        /// </summary>
        /// <param name="sender">The GattCharacteristic that received the data</param>
        /// <param name="args">The event contains the data as a byte array</param>
        private void DataChar_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            DataReader reader = DataReader.FromBuffer(args.CharacteristicValue);
            byte[] input = new byte[reader.UnconsumedBufferLength];
            reader.ReadBytes(input);

            if (input.Length > 0)
            {
                // The sending characteristic is mapped back to its port by reference. Data from a
                // port with no listener is dropped.
                for (int i = 0; i < MAX_PORT_COUNT; i++)
                {
                    if (dataChars[i] == sender)
                    {
                        if (listeners[i] != null)
                        {
                            listeners[i].dataReceived(input);
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Event handler for when the overflow port notifies us that some data is overflowing
        /// </summary>
        /// <param name="sender">The GattCharacteristic that is notifying us</param>
        /// <param name="args">The event args containing the overflowing port index</param>
        private void OverflowChar_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            DataReader reader = DataReader.FromBuffer(args.CharacteristicValue);
            byte[] input = new byte[reader.UnconsumedBufferLength];
            reader.ReadBytes(input);

            // The first byte is the 1-based port number. If the payload is empty or the value is
            // outside 1 to 12, the warning goes to port 1 instead.
            int port = 1;
            if (input.Length > 0)
            {
                port = input[0];
            }
            if (port < 1 || port > MAX_PORT_COUNT)
            {
                port = 1;
            }

            if (listeners[port - 1] != null)
            {
                listeners[port - 1].overflowReceived();
            }
        }

        /// <summary>
        /// Connect to the BTLE device.  Do nothing if the device is currently
        /// connecting or is already connected.  Returns false if the device
        /// is currently connecting or fails.
        /// </summary>
        /// <returns>True if the connect attempt succeeds, false otherwise</returns>
        public bool connect()
        {
            // Only a disconnected instance starts a new attempt. If the status is connecting, the
            // code falls through to disconnect() below, which tears down the attempt already in
            // progress.
            if (status == STATUS_DISCONNECTED)
            {
                status = STATUS_CONNECTING;
                var task = connectAsync();
                // The wait allows one second more than CONNECT_TIMEOUT, which is 31 s. If the wait
                // times out, the attempt counts as failed and task.Result is not read.
                if (task.Wait(CONNECT_TIMEOUT * 1000 + 1000) && task.Result)
                {
                    status = STATUS_CONNECTED;
                }
            }

            // Any non-connected outcome fully tears down, which releases the device, services and
            // dictionary entry.
            if (status != STATUS_CONNECTED)
            {
                disconnect();
            }

            return (status == STATUS_CONNECTED);
        }

        /// <summary>
        /// Disconnect from the BTLE device, even while the device is connecting
        /// </summary>
        public void disconnect()
        {
            // The dictionary entry is removed first, so the next getConnectionForDevice call
            // builds a fresh instance. The status is reset at once, so ports released while the
            // listeners are told below start no second disconnect.
            removeConnectionForDevice(device);
            status = STATUS_DISCONNECTED;
            // The stop flag is checked only between commands. The wait command queued next wakes a
            // thread blocked in Take so that it can see the flag.
            stopCommandQueue = true;

            // Queue a wait
            queueCommand(new AirconsoleGattCommand(this, AirconsoleGattCommand.CMD_WAIT, 50));

            int commandWaitCount = 0;
            // This gives queued commands up to 20 * 50 ms = 1 s to drain before the device is
            // disposed. Anything still queued after that runs against disposed objects or is left
            // behind.
            while (commandQueue.Count > 0 && commandWaitCount < 20)
            {
                commandWaitCount++;
                Thread.Sleep(50);
            }
            if (dev != null)
            {
                dev.Dispose();
                dev = null;
            }
            foreach (GattDeviceService svc in svcs)
            {
                svc.Dispose();
            }
            svcs.Clear();

            // Tell listeners we are disconnected, once each; no port stays counted
            for (int i = 0; i < MAX_PORT_COUNT; i++)
            {
                if (listeners[i] != null)
                {
                    listeners[i].disconnected();
                    listeners[i] = null;
                }
            }
            connectionCount = 0;
        }

        /// <summary>
        /// Fires the battery level received event
        /// </summary>
        private void fireBatteryLevelReceived()
        {
            foreach (AirconsoleBTLEListener listener in listeners)
            {
                if (listener != null)
                {
                    listener.batteryLevelReceived(batteryLevel);
                }
            }
        }

        /// <summary>
        /// Sets that the overflow notifications have been enabled
        /// </summary>
        private void overflowEnabled()
        {
            overflowNotificationEnabled = true;
        }

        /// <summary>
        /// Records a port's data notification state and hands its data to DataChar_ValueChanged
        /// </summary>
        /// <param name="index">The port's slot (port - 1)</param>
        /// <param name="enabled">True once notifications are on, false once they are off</param>
        private void notifyEnabled(int index, bool enabled)
        {
            dataCharNotify[index] = enabled;
            dataChars[index].ValueChanged -= DataChar_ValueChanged;
            if (enabled)
            {
                dataChars[index].ValueChanged += DataChar_ValueChanged;
            }
        }

        /// <summary>
        /// Sets the current battery level
        /// </summary>
        /// <param name="level">The received battery level</param>
        private void batteryLevelReceived(int level)
        {
            batteryLevel = level;
            fireBatteryLevelReceived();
        }

        /// <summary>
        /// Sets the number of AirConsole ports available
        /// </summary>
        /// <param name="count">The port count available</param>
        private void portCountReceived(int count)
        {
            // The first byte of the read value is taken as the port count, so a value of 0 would
            // make every port refuse to connect.
            portCountRead = true;
            portCount = count;
        }

        /// <summary>
        /// Transmits some data across the specified port number.  Port
        /// numbers are 1-based, so to transmit across the first port, 1
        /// must be passed as the port number.
        /// </summary>
        /// <param name="portIndex">The port to transmit across (1-12)</param>
        /// <param name="buff">The data to be transmitted</param>
        /// <param name="length">The amount of data to be transmitted from the buffer</param>
        public void writeBytesToPort(int portIndex, byte[] buff, int length)
        {
            GattCharacteristic portChar = dataChars[portIndex - 1];
            if (portChar != null)
            {
                int pos = 0;
                int remaining = length;
                // Data is sent in chunks of at most 20 bytes, one queued write per chunk. For
                // example, length 45 gives writes of 20, 20 and 5 bytes. A length of 0 or less
                // queues nothing, and a length greater than buff.Length throws from Array.Copy.
                while (remaining > 0)
                {
                    // 20 bytes is the usual BLE payload with the default ATT MTU of 23 minus a
                    // 3-byte header.
                    int xferBytes = 20;
                    if (remaining < xferBytes)
                    {
                        xferBytes = remaining;
                    }

                    byte[] data = new byte[xferBytes];
                    Array.Copy(buff, pos, data, 0, xferBytes);
                    AirconsoleGattCommand cmd = new AirconsoleGattCommand(this, AirconsoleGattCommand.CMD_WRITE_CHARACTERISTIC, portChar, data);
                    queueCommand(cmd);

                    pos += xferBytes;
                    remaining -= xferBytes;
                }
            }
        }

        /// <summary>
        /// Reads the portCount and batteryLevel characteristics
        /// </summary>
        /// <param name="characteristic">The charactaristic to start reading</param>
        private void readCharacteristic(GattCharacteristic characteristic)
        {
            AirconsoleGattCommand cmd = new AirconsoleGattCommand(this, AirconsoleGattCommand.CMD_READ_CHARACTERISTIC, characteristic, null);
            queueCommand(cmd);
        }

        /// <summary>
        /// Enable notifications
        /// </summary>
        /// <param name="characteristic">The characteristic to enable notifications on</param>
        private void enableNotifications(GattCharacteristic characteristic)
        {
            AirconsoleGattCommand cmd = new AirconsoleGattCommand(this, AirconsoleGattCommand.CMD_WRITE_DESCRIPTOR, characteristic, GattClientCharacteristicConfigurationDescriptorValue.Notify);
            queueCommand(cmd);
        }

        /// <summary>
        /// Enable notifications with response
        /// </summary>
        /// <param name="characteristic">The characteristic to enable notifications on</param>
        private void enableIndications(GattCharacteristic characteristic)
        {
            AirconsoleGattCommand cmd = new AirconsoleGattCommand(this, AirconsoleGattCommand.CMD_WRITE_DESCRIPTOR, characteristic, GattClientCharacteristicConfigurationDescriptorValue.Indicate);
            queueCommand(cmd);
        }

        /// <summary>
        /// Disables notification/indication events
        /// </summary>
        /// <param name="characteristic">The characteristic to disable notifications on</param>
        private void disableNotifications(GattCharacteristic characteristic)
        {
            AirconsoleGattCommand cmd = new AirconsoleGattCommand(this, AirconsoleGattCommand.CMD_WRITE_DESCRIPTOR, characteristic, GattClientCharacteristicConfigurationDescriptorValue.None);
            queueCommand(cmd);
        }

        /// <summary>
        /// Queue up a command
        /// </summary>
        /// <param name="cmd">The command to queue</param>
        private void queueCommand(AirconsoleGattCommand cmd)
        {
            commandQueue.Add(cmd);
        }

        /// <summary>
        /// Loop to run commands in the queue.  Run this inside a thread.
        /// </summary>
        private void taskQueueThread()
        {
            // All GATT operations run one at a time on this single thread, so the next operation
            // starts only after the previous one has finished.
            while (!stopCommandQueue)
            {
                // Take blocks while the queue is empty, so the loop ends only after some command
                // arrives once the stop flag is set.
                AirconsoleGattCommand cmd = commandQueue.Take();
                if (cmd != null)
                {
                    var task = cmd.RunCommand();
                    task.Wait();
                    // Any failed command tears down the whole connection, including a failed data
                    // write on one port.
                    if (!task.Result)
                    {
                        disconnect();
                    }
                }
            }
        }

        /// <summary>
        /// Starts the queue thread
        /// </summary>
        private void startTaskQueue()
        {
            // This is a foreground thread. If it is left blocked in Take, it keeps the process
            // alive.
            Thread thread = new Thread(taskQueueThread);
            thread.Start();
        }

        // Class to track commands sent to the Gatt device
        private class AirconsoleGattCommand
        {
            public const int CMD_WAIT = 0;
            public const int CMD_WRITE_DESCRIPTOR = 1;
            public const int CMD_WRITE_CHARACTERISTIC = 2;
            public const int CMD_READ_CHARACTERISTIC = 3;

            private AirconsoleBTLEConnection conn;
            private int type = CMD_WAIT;
            private GattCharacteristic characteristic;
            private byte[] data;
            private GattClientCharacteristicConfigurationDescriptorValue value;
            private int waitMillis;

            /// <summary>
            /// Hidden private constructor used by the public constructors
            /// </summary>
            /// <param name="conn">The connection that has sent this command</param>
            /// <param name="type">The command type</param>
            /// <param name="characteristic">The characteristic being written to or null</param>
            private AirconsoleGattCommand(AirconsoleBTLEConnection conn, int type, GattCharacteristic characteristic)
            {
                this.conn = conn;
                this.type = type;
                this.characteristic = characteristic;
            }

            /// <summary>
            /// Creates an enabling/disabling notifications status update
            /// </summary>
            /// <param name="conn">The connection that has sent this command</param>
            /// <param name="type">The command type</param>
            /// <param name="characteristic">The characteristic being enabled/disabled</param>
            /// <param name="value">The new configuration.  Notify or Indicate to enable.  None to disable.</param>
            public AirconsoleGattCommand(AirconsoleBTLEConnection conn, int type, GattCharacteristic characteristic, GattClientCharacteristicConfigurationDescriptorValue value) : this(conn, type, characteristic)
            {
                this.value = value;
            }

            /// <summary>
            /// Creates a characteristic update command
            /// </summary>
            /// <param name="conn">The connection that has sent this command</param>
            /// <param name="type">The command type</param>
            /// <param name="characteristic">The characteristic being written to</param>
            /// <param name="data">The data to write</param>
            public AirconsoleGattCommand(AirconsoleBTLEConnection conn, int type, GattCharacteristic characteristic, byte[] data) : this(conn, type, characteristic)
            {
                this.data = data;
            }

            /// <summary>
            /// Creates a wait command
            /// </summary>
            /// <param name="conn">The connection that has sent this command</param>
            /// <param name="type">The command type</param>
            /// <param name="millis">The number of milliseconds to wiat</param>
            public AirconsoleGattCommand(AirconsoleBTLEConnection conn, int type, int millis)
            {
                this.conn = conn;
                this.type = type;
                this.waitMillis = millis;
            }

            /// Convert a byte array to a hex string, does not include any separator
            /// characters between bytes.
            public static string ByteArrayToString(byte[] ba)
            {
                StringBuilder hex = new StringBuilder(ba.Length * 2);
                foreach (byte b in ba)
                    hex.AppendFormat("{0:x2}", b);
                return hex.ToString();
            }

            /// <summary>
            /// Returns a string representation of this command
            /// </summary>
            public string Description()
            {
                string desc = "";
                switch (type)
                {
                    case CMD_WAIT:
                        desc = "AirconsoleGattCommand: Wait";
                        break;
                    case CMD_WRITE_DESCRIPTOR:
                        desc = "AirconsoleGattCommand: WriteDescriptor" +
                                ", char=" + this.characteristic.UserDescription;
                        break;
                    case CMD_WRITE_CHARACTERISTIC:
                        desc = "AirconsoleGattCommand: WriteCharacteristic" +
                                ", char=" + this.characteristic.UserDescription + " " + ByteArrayToString(data);
                        break;
                    case CMD_READ_CHARACTERISTIC:
                        desc = "AirconsoleGattCommand: ReadCharacteristic" +
                                ", char=" + this.characteristic.UserDescription;
                        break;
                    default:
                        desc = "AirconsoleGattCommand: Unknwon command";
                        break;
                }
                return desc;
            }

            /// <summary>
            /// Executes this command
            /// </summary>
            async public Task<bool> RunCommand()
            {
                bool success = false;
                try
                {
                    switch (type)
                    {
                        case CMD_WAIT:
                            success = true;
                            // Thread.Sleep blocks the queue thread for the given time, which
                            // delays every command queued after it.
                            Thread.Sleep(waitMillis);
                            break;
                        case CMD_WRITE_DESCRIPTOR:
                            GattCommunicationStatus status = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(value);

                            if (status == GattCommunicationStatus.Success)
                            {
                                success = true;
                                // A successful write to the overflow descriptor marks overflow as
                                // enabled even when the value written is None.
                                if (characteristic.Uuid.Equals(AIRCONSOLE_OVERFLOW_UUID))
                                {
                                    conn.overflowEnabled();
                                }
                                else
                                {
                                    for (int i = 0; i < MAX_PORT_COUNT; i++)
                                    {
                                        if (characteristic.Uuid.Equals(dataUUIDs[i]))
                                        {
                                            // Notify and Indicate both count as enabled, and None
                                            // counts as disabled. connectToPort waits on this
                                            // flag.
                                            if (value == GattClientCharacteristicConfigurationDescriptorValue.Notify || value == GattClientCharacteristicConfigurationDescriptorValue.Indicate)
                                            {
                                                conn.notifyEnabled(i, true);                                                
                                            }
                                            else
                                            {
                                                conn.notifyEnabled(i, false);
                                            }
                                            break;
                                        }
                                    }
                                }
                            }
                            break;
                        case CMD_WRITE_CHARACTERISTIC:
                            var writer = new DataWriter();
                            writer.WriteBytes(this.data);

                            status = await characteristic.WriteValueAsync(writer.DetachBuffer());
                            if (status == GattCommunicationStatus.Success)
                            {
                                success = true;
                            }
                            break;
                        case CMD_READ_CHARACTERISTIC:
                            GattReadResult result = await characteristic.ReadValueAsync();
                            if (result.Status == GattCommunicationStatus.Success)
                            {
                                DataReader reader = DataReader.FromBuffer(result.Value);
                                byte[] input = new byte[reader.UnconsumedBufferLength];
                                reader.ReadBytes(input);

                                // A successful read with an empty value still counts as success,
                                // but it leaves portCountRead false.
                                if (input.Length > 0)
                                {
                                    if (characteristic.Uuid.Equals(AIRCONSOLE_PORTCOUNT_UUID))
                                    {
                                        conn.portCountReceived(input[0]);
                                    }
                                    else if (characteristic.Uuid.Equals(BATTERY_CHAR_UUID))
                                    {
                                        conn.batteryLevelReceived(input[0]);
                                    }
                                }

                                success = true;
                            }
                            break;
                        default:
                            break;
                    }
                }
                catch (Exception e)
                {
                    // Any exception, including a failure on a disposed object, is logged and
                    // turned into false. The queue loop then treats that as a reason to
                    // disconnect.
                    Console.Error.WriteLine("Received exception: " + e.StackTrace);
                }

                return success;
            }        
        }
    }
}
