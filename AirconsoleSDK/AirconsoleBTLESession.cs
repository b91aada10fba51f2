using System.Linq;
using System.Threading;


namespace AirconsoleSDK
{
    /// <summary>
    /// Serial session over a shared BLE connection; incoming bytes are buffered by the callbacks
    /// and handed on by the receive thread.
    /// </summary>
    internal class AirconsoleBTLESession : AirconsoleAbstractSession, AirconsoleBTLEListener
    {
        // Connection to Airconsole device
        AirconsoleBTLEConnection conn;

        // Data Ready event
        private readonly ManualResetEvent _DataReady = new ManualResetEvent(false);
        private System.IO.MemoryStream rxBuffer = new System.IO.MemoryStream();

        /// <summary>
        /// AirconsoleBTLESession constructor
        /// </summary>
        /// <param name="device">AirconsoleDevice for session</param>
        /// <param name="portIndex">Port index on selected device (indexing starts with 1)</param>
        public AirconsoleBTLESession(AirconsoleDevice device, int portIndex)
            : base(device, portIndex)
        {
        }

        protected override bool connectImpl()
        {
            // The cast assumes the device came from BLE discovery; the factory creates this
            // session only for BTLE transport.
            conn = AirconsoleBTLEConnection.getConnectionForDevice((AirconsoleBTLEDevice)device);

            return conn.connectToPort(portIndex, this);
        }

        protected override void disconnectImpl()
        {
            conn.disconnectFromPort(portIndex, this);
            // The receive thread is woken so that it sees the session has ended and exits
            _DataReady.Set();
        }

        protected override void writeBytesToDeviceImpl(byte[] buff, int length)
        {
            conn.writeBytesToPort(portIndex, buff, length);
        }

        protected override void rxThreadImpl()
        {
            // Loops while the session is connected or connecting; it blocks in WaitOne until data
            // arrives or the session disconnects, so the exit check runs only after a wake-up.
            while (Connected || Connecting)
            {
                // wait for data available
                _DataReady.WaitOne();

                // try to get data from buffer
                byte[] data = null;
                int length = 0;
                // Draining, clearing and resetting the event under the same lock as dataReceived
                // means bytes written meanwhile are neither lost nor left waiting without a
                // signal.
                lock (rxBuffer)
                {
                    // read data
                    data = new byte[rxBuffer.Length];
                    rxBuffer.Position = 0;
                    length = rxBuffer.Read(data, 0, data.Length);

                    // clear buffer
                    rxBuffer.SetLength(0);

                    _DataReady.Reset();
                }

                // incoming data
                if (data!= null && length > 0)
                {
                    // Processing runs outside the lock so incoming callbacks are not held up by
                    // slow consumers.
                    processRxBytes(data,length);
                }
            }
        }

        public void overflowReceived()
        {
            handleOverflow();
        }

        public void dataReceived(byte[] data)
        {
            // Empty chunks are dropped so the receive thread is not woken for nothing.
            if (data.Length==0)
                return;

            lock (rxBuffer)
            {
                rxBuffer.Write(data, 0, data.Length);

                _DataReady.Set();
            }
        }

        public void disconnected()
        {
            Disconnect();
        }

        public void batteryLevelReceived(int batteryLevel)
        {
            setBatteryLevel(batteryLevel);
        }

        public void connectError(string error)
        {
            setConnectionError(error);
        }
    }
}
