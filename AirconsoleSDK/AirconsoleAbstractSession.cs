/*
 * Implements the Telnet side of a session with a serial-port device, including the COM-PORT option
 * for line settings and modem state. The transport is left to subclasses through connectImpl,
 * rxThreadImpl, writeBytesToDeviceImpl and disconnectImpl. Connect runs backgroundConnect on a
 * pool thread: it resets Telnet state, reopens the two byte queues, opens the link, writes the
 * opening negotiation, and then starts a TX thread and an RX thread. The application writes into
 * OutputStream; the TX thread drains it, escapes IAC and CR, and writes to the device. Received
 * bytes go to processRxBytes, whose state machine puts data into InputStream and applies option
 * replies and COM-PORT notifications to the session's fields, raising events. Both paths share
 * sessionLock, and Disconnect or a failed connect disposes the queues, which ends the TX thread
 * and wakes blocked readers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace AirconsoleSDK
{
    internal abstract class AirconsoleAbstractSession : AirconsoleSession
    {
        /// <summary>
        /// CR and NUL matter only outside binary mode, where a CR on the wire is followed by NUL:
        /// the TX thread appends the NUL and the RX parser drops it.
        /// </summary>
        private const byte TELNET_CR = 13;
        private const byte TELNET_NUL = 0;

        /// <summary>
        /// Standard Telnet command bytes. A 255 in the data stream must be doubled, and a received
        /// IAC IAC is one literal 255.
        /// </summary>
        private const byte TELNET_IAC = 255;
        private const byte TELNET_DONT = 254;
        private const byte TELNET_DO = 253;
        private const byte TELNET_WONT = 252;
        private const byte TELNET_WILL = 251;
        private const byte TELNET_SB = 250;
        private const byte TELNET_SE = 240;

        /// <summary>
        /// Option codes this session negotiates. Option 44 carries every line-setting, modem-state
        /// and signature subnegotiation handled in processSubNeg.
        /// </summary>
        private const byte TELOPT_BINARY = 0;
        private const byte TELOPT_AUTHENTICATION = 37;
        private const byte TELOPT_COM_PORT_OPTION = 44;

        /// <summary>
        /// Command, type and status bytes of authentication subnegotiations. processSubNeg uses
        /// them to answer a SEND and to read a REPLY.
        /// </summary>
        private const byte TELAUTH_CMD_IS = 0;
        private const byte TELAUTH_CMD_SEND = 1;
        private const byte TELAUTH_CMD_REPLY = 2;
        private const byte TELAUTH_CMD_NAME = 3;

        private const byte TELAUTH_TYPE_NULL = 0;
        private const byte TELAUTH_TYPE_PLAIN = 16;

        private const byte TELAUTH_CLIENT_TO_SERVER = 0;
        private const byte TELAUTH_HOW_ONE_WAY = 0;

        private const byte TELAUTH_AUTH = 0;
        private const byte TELAUTH_REJECT = 1;
        private const byte TELAUTH_ACCEPT = 2;

        /// <summary>
        /// States of the receive parser in processRxBytes. The state is kept in a field between
        /// calls, so a command split across two received chunks is still parsed.
        /// </summary>
        private enum TelnetState
        {
            TOP_LEVEL,
            SEENIAC,
            SEENWILL,
            SEENWONT,
            SEENDO,
            SEENDONT,
            SEENSB,
            SUBNEGOT,
            SUBNEG_IAC,
            SEENCR /* CR that may be followed by NUL (to handle CRLF pairs) */
        }

        /// <summary>
        /// Negotiation state of one option side. REQUESTED means we sent Send and wait for the
        /// answer, and INACTIVE means off but accepted if the peer asks. REALLY_INACTIVE means off
        /// and refused if asked, as processReceivedOption shows.
        /// </summary>
        private enum OptionState
        {
            REQUESTED,
            ACTIVE,
            INACTIVE,
            REALLY_INACTIVE
        }

        /// <summary>
        /// One side of one option's negotiation. Send and Nsend are the commands we send to enable
        /// or disable it, and Ack and Nack are the peer's commands that mean agreement or refusal.
        /// The same option code can appear in two entries, one per direction.
        /// </summary>
        private class TelnetOption
        {
            public byte Send { get; }
            public byte Nsend { get; }
            public byte Ack { get; }
            public byte Nack { get; }
            public byte Option { get; }
            public OptionState State { get; set; }
            public OptionState Initial { get; }

            public TelnetOption(byte option, byte send, byte nsend, byte ack, byte nack, OptionState initial)
            {
                Option = option;
                Send = send;
                Nsend = nsend;
                Ack = ack;
                Nack = nack;
                Initial = initial;
                // A new entry starts INACTIVE. Initial only takes effect when Reset runs, which
                // resetTelnet does before every connect attempt.
                State = OptionState.INACTIVE;
            }

            public void Reset()
            {
                State = Initial;
            }
        }

        /// <summary>
        /// Fixed-size byte queue shared between threads. Writers append at offset, and readers take
        /// from the front and shift the rest down. _DataReady stays set while bytes are queued, so
        /// Read can block until data arrives.
        /// </summary>
        public class SessionStream : Stream
        {
            private bool disposed = false;
            private byte[] buffer = null;
            /// <summary>
            /// Number of queued bytes, counted from the start of buffer; Length reports it.
            /// </summary>
            private long offset = 0;

            readonly object lockObj = new object();
            /// <summary>
            /// Set when bytes are queued or the stream is disposed, and reset when the queue
            /// empties. Read waits on it.
            /// </summary>
            readonly ManualResetEvent _DataReady = new ManualResetEvent(false);

            public SessionStream(int size)
            {
                this.buffer = new byte[size];
                this.offset = 0;
            }

            public bool DataAvailable
            {
                get { return this.offset > 0; }
            }

            public override long Length
            {
                get
                {
                    return this.offset;
                }
            }

            public override bool CanRead => true;
            public override bool CanWrite => true;
            public override bool CanSeek => false;

            /// <summary>
            /// The queue has no position, because reads always take from the front. The getter
            /// reports 0 and the setter ignores its value.
            /// </summary>
            public override long Position
            {
                get => 0;
                set
                {
                }
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Only shrinks the queue. A value from 0 to the queued count keeps that many bytes
            /// from the front; any other value leaves the queue as it is. Flush passes 0 to discard
            /// everything.
            /// </summary>
            public override void SetLength(long value)
            {
                lock (lockObj)
                {
                    if (value >= 0 && value <= offset)
                    {
                        offset = value;
                    }
                    if (offset == 0)
                    {
                        _DataReady.Reset();
                    }
                }
            }

            protected override void Dispose(bool disposing)
            {
                if (!this.disposed)
                {
                    lock (lockObj)
                    {
                        if (disposing)
                        {
                            buffer = null;
                        }
                        // What was not read is dropped with the buffer, so a Read that wakes
                        // after this copies nothing.
                        offset = 0;
                        this.disposed = true;
                    }
                    // Set outside the lock so a thread blocked in Read wakes, finds offset 0 and
                    // disposed set, and returns 0. The TX thread ends this way.
                    _DataReady.Set();
                    base.Dispose(disposing);
                }
            }

            /// <summary>
            /// Discards unread bytes rather than delivering them anywhere.
            /// </summary>
            public override void Flush()
            {
                SetLength(0);
            }

            /// <summary>
            /// A stream disposed by a disconnect or a failed attempt is opened again, empty, for
            /// the session's next connect.
            /// </summary>
            public void Reopen(int size)
            {
                lock (lockObj)
                {
                    // Only a disposed stream is reopened. On a live stream the call keeps the
                    // queued bytes and the existing buffer. offset is already 0 from Dispose.
                    if (this.disposed)
                    {
                        this.buffer = new byte[size];
                        this.disposed = false;
                        _DataReady.Reset();
                    }
                }
            }

            /// <summary>
            /// Appends under the lock and sets _DataReady, and a zero count does nothing. The queue
            /// must keep at least one byte free. With size 8192 and 8000 bytes queued, a 192-byte
            /// write reaches 8192, which is not below buffer.Length, so it throws IOException and
            /// copies nothing.
            /// </summary>
            public override void Write(byte[] in_buffer, int in_offset, int in_count)
            {
                lock (lockObj)
                {
                    if (in_count > 0)
                    {
                        if (offset + in_count < buffer.Length)
                        {
                            System.Array.Copy(in_buffer, in_offset, buffer, offset, in_count);
                            offset += in_count;
                        }
                        else
                        {
                            throw new IOException("Buffer overflow");
                        }
                        _DataReady.Set();
                    }
                }
            }

            /// <summary>
            /// Blocks until at least one byte is queued or the stream is disposed. It then copies
            /// up to count bytes from the front and moves the remainder down. Example: with 10
            /// queued and count 4, bytes 0–3 are returned, bytes 4–9 move to 0–5, and offset
            /// becomes 6. It returns 0 for a count of 0 or after disposal.
            /// </summary>
            public override int Read(byte[] out_buffer, int out_offset, int count)
            {
                int c;
                do
                {
                    _DataReady.WaitOne();
                    lock (lockObj)
                    {
                        c = Math.Min((int)offset, count);
                        if (c > 0)
                        {
                            System.Array.Copy(buffer, 0, out_buffer, out_offset, c);
                            // Move left over array to front
                            if (c == offset)
                            {
                                offset = 0;
                            }
                            else
                            {
                                long sz = offset - c;
                                System.Array.Copy(buffer, c, buffer, 0, sz);
                                offset = sz;
                            }
                        }
                    }
                } while (c == 0 && count > 0 && !this.disposed);
                // The event is reset only when the queue is empty. A partial read therefore leaves
                // it set, so the next Read does not block.
                lock (lockObj)
                {
                    if (offset == 0)
                    {
                        _DataReady.Reset();
                    }
                }
                return c;
            }
        }

        /// <summary>
        /// Queue from the application to the TX thread. The application writes through the Stream
        /// API, and txThreadImpl takes bytes out through ReadInternal because the public Read
        /// throws.
        /// </summary>
        public class SessionOutputStream : SessionStream
        {
            public SessionOutputStream(int size) : base(size)
            {
            }

            public override bool CanRead => false;
            public override bool CanWrite => true;

            public override int Read(byte[] out_buffer, int out_offset, int count)
            {
                throw new NotImplementedException("Write not permitted");
            }

            public int ReadInternal(byte[] out_buffer, int out_offset, int count)
            {
                return base.Read(out_buffer, out_offset, count);
            }
        }

        /// <summary>
        /// Queue from the RX parser to the application. processRxBytes adds bytes one at a time
        /// with WriteByteInternal, and the public Write throws.
        /// </summary>
        public class SessionInputStream : SessionStream
        {
            public SessionInputStream(int size) : base(size)
            {
            }

            public override bool CanRead => true;
            public override bool CanWrite => false;

            public void WriteByteInternal(byte value)
            {
                base.Write(new byte[] { value }, 0, 1);
            }
            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new NotImplementedException("Write not permitted");
            }
        }

        /// <summary>
        /// Connect runs backgroundConnect only when device is not null.
        /// </summary>
        protected AirconsoleDevice device;
        protected int portIndex;

        /// <summary>
        /// Each event runs on the thread that detects the change. Connect results run on the pool
        /// thread running backgroundConnect, and line, modem, signature and authentication changes
        /// run on the RX thread inside processRxBytes.
        /// </summary>
        public event AirconsoleSessionDelegate SessionWillConnect;
        public event AirconsoleSessionDelegate SessionDidConnect;
        public event AirconsoleSessionDelegate SessionFailedToConnect;
        public event AirconsoleSessionDelegate SessionDidDisconnect;
        public event AirconsoleSessionDelegate SessionDidOverflow;
        public event AirconsoleSessionDelegate SessionLinePropertiesChanged;
        public event AirconsoleSessionDelegate SessionModemStatusChanged;
        public event AirconsoleSessionDelegate SessionSignaturedChanged;
        public event AirconsoleSessionDelegate SessionDidAuthenticate;
        public event AirconsoleSessionDelegate SessionDidFailToAuthenticate;
        public event AirconsoleSessionDelegate SessionBatteryLevelChanged;

        /// <summary>
        /// Serialises writes to the device with receive parsing, option state and the keepalive
        /// timer. C# locks are re-entrant, so the nested locks taken from inside processRxBytes by
        /// cancelKATimer and writeBytesToDevice do not block.
        /// </summary>
        private readonly object sessionLock = new object();
        private bool weBin = false; /* set to true when we are using 8th bit */
        private bool theyBin = true;  /* the other side talks 8-bit */
        /// <summary>
        /// Order matters, because processReceivedOption acts on the first entry whose option code
        /// and Ack or Nack match the command.
        /// </summary>
        private readonly List<TelnetOption> options = new List<TelnetOption>();
        private int subOpt = 0; /* suboption code */
        private int subLen = 0; /* length of subnegotiation buffer */
        private byte[] subBuf = null; /* subnegotiation buffer */
        private int subSize = 0; /* size of subnegotiation buffer */
        private TelnetState state = TelnetState.TOP_LEVEL;
        private bool connected = false;
        private bool connecting = false;
        private bool authenticated = false;
        private int rxByteCount = 0; // stats
        private int txByteCount = 0; // stats
        /// <summary>
        /// Set by a subclass through setConnectionError or from the exception caught in
        /// backgroundConnect, and reported through SessionFailedToConnect.
        /// </summary>
        private string connectionError = null;
        /// <summary>
        /// Line settings requested while disconnected and sent by initTelnet. While connected they
        /// change only when the device reports a value in a COM-PORT reply.
        /// </summary>
        private int baudRate = 9600;
        private DataBits dataBits = DataBits.AC_DATABITS_8;
        private Parity parity = Parity.AC_PARITY_NONE;
        private StopBits stopBits = StopBits.AC_STOPBITS_1;
        private FlowControl flowControl = FlowControl.AC_FLOW_NONE;
        /// <summary>
        /// Last modem-state byte from the device and the one before the last change, so
        /// SessionModemStatusChanged handlers can compare them.
        /// </summary>
        private byte msr = 0;
        private byte prevMsr = 0;
        /// <summary>
        /// These follow the device's SET CONTROL replies, not what SetDTR and SetRTS asked for.
        /// </summary>
        private bool dtr = false;
        private bool rts = false;
        /// <summary>
        /// Sent only when the device asks with an authentication SEND. A null value skips its
        /// message.
        /// </summary>
        private string authUser = null;
        private byte[] authData = null;
        /// <summary>
        /// -1 until a subclass reports a level through setBatteryLevel.
        /// </summary>
        private int batteryLevel = -1;

        /// <summary>
        /// Filled from the device's reply to the signature request written in initTelnet.
        /// </summary>
        private string signature = "";
        private readonly SessionInputStream inputStream;
        private readonly SessionOutputStream outputStream;
        /// <summary>
        /// When outgoing data is sent more than keepaliveInterval ms after the last received bytes,
        /// the TX thread sends a probe and starts kaTimer. The timer disconnects unless bytes
        /// arrive within keepaliveTimeout ms.
        /// </summary>
        private bool keepaliveEnabled = true;
        private long keepaliveInterval = 5000; // ms
        private int keepaliveTimeout = 10000; // ms
        KATimer kaTimer = null;
        /// <summary>
        /// Tick count of the last received chunk, updated under sessionLock in processRxBytes.
        /// </summary>
        long lastRXTime = Environment.TickCount;

        public AirconsoleAbstractSession(AirconsoleDevice device, int portIndex)
        {
            this.device = device;
            this.portIndex = portIndex;
            this.connected = false;
            this.connecting = false;
            this.authenticated = false;
            this.rxByteCount = 0;
            this.txByteCount = 0;

            // The first BINARY entry covers our side: we send WILL and the peer agrees with DO.
            // The second covers the peer's side: we send DO and the peer agrees with WILL. Both
            // are requested when the session opens.
            options.Add(new TelnetOption(TELOPT_BINARY, TELNET_WILL, TELNET_WONT, TELNET_DO, TELNET_DONT, OptionState.REQUESTED));
            options.Add(new TelnetOption(TELOPT_BINARY, TELNET_DO, TELNET_DONT, TELNET_WILL, TELNET_WONT, OptionState.REQUESTED));
            // Authentication starts INACTIVE, so it is not offered. It becomes active only if the
            // device sends DO for it.
            options.Add(new TelnetOption(TELOPT_AUTHENTICATION, TELNET_WILL, TELNET_WONT, TELNET_DO, TELNET_DONT, OptionState.INACTIVE));

            this.subBuf = null;
            this.baudRate = 9600;
            this.dataBits = DataBits.AC_DATABITS_8;
            this.parity = Parity.AC_PARITY_NONE;
            this.stopBits = StopBits.AC_STOPBITS_1;
            this.flowControl = FlowControl.AC_FLOW_NONE;

            this.keepaliveEnabled = true;
            this.keepaliveInterval = 5000;
            this.keepaliveTimeout = 10000;
            this.kaTimer = null;
            this.lastRXTime = Environment.TickCount;

            // 8 KB queues. Because Write keeps one byte free, at most 8191 bytes can wait in each.
            this.inputStream = new SessionInputStream(1024 * 8);
            this.outputStream = new SessionOutputStream(1024 * 8);
        }

        public Stream InputStream
        {
            get { return inputStream; }
        }

        public Stream OutputStream
        {
            get { return outputStream; }
        }

        public int BaudRate 
        {
            get { return baudRate; }
        }

        public DataBits DataBits
        {
            get { return dataBits; }
        }

        public Parity Parity
        {
            get { return parity; }
        }

        public StopBits StopBits
        {
            get { return stopBits; }
        }

        public FlowControl FlowControl
        {
            get { return flowControl; }
        }

        public bool DTR
        {
            get { return dtr; }
        }

        public bool RTS
        {
            get { return rts; }
        }

        public int TXByteCount
        {
            get { return txByteCount; }
        }

        public int RXByteCount
        {
            get { return rxByteCount; }
        }

        public byte MSR
        {
            get { return msr; }
        }

        public byte PrevMSR
        {
            get { return prevMsr; }
        }

        public string Signature
        {
            get { return signature; }
        }

        public int BatteryLevel
        {
            get { return batteryLevel; }
        }

        public bool Connected
        {
            get { return connected; }
        }

        public bool Connecting
        {
            get { return connecting; }
        }

        public bool Authenticated
        {
            get { return authenticated; }
        }

        /// <summary>
        /// Raises SessionBatteryLevelChanged only when the level differs from the stored one, so
        /// reporting the same value again is silent.
        /// </summary>
        protected void setBatteryLevel(int batteryLevel)
        {
            if (batteryLevel != this.batteryLevel)
            {
                this.batteryLevel = batteryLevel;
                SessionBatteryLevelChanged?.Invoke(this, "Battery level changed");
            }
        }

        /// <summary>
        /// Nothing is sent here. The values are used the next time the device asks for
        /// authentication.
        /// </summary>
        public void SetCredentials(string user, byte[] data)
        {
            this.authUser = user;
            this.authData = data;
        }

        /// <summary>
        /// Starts an attempt on a pool thread and returns at once. true means connected or an
        /// attempt under way, not that the link is up; the outcome arrives as SessionDidConnect or
        /// SessionFailedToConnect. A call while connected or connecting starts nothing.
        /// </summary>
        public bool Connect()
        {
            if (!connected && !connecting)
            {
                connecting = true;
                if (device != null)
                {
                    try
                    {
                        Task.Run(() => backgroundConnect());
                    }
                    catch (IOException e)
                    {
                        SessionFailedToConnect?.Invoke(this, "IO Exception: " + e.Message);
                    }
                }
            }
            return connected || connecting;
        }

        /// <summary>
        /// Lets connectImpl give a reason when it returns false. backgroundConnect clears the
        /// reason before each attempt and reports "Unknown error" when none was set.
        /// </summary>
        protected void setConnectionError(string error)
        {
            this.connectionError = error;
        }

        /// <summary>
        /// Runs one connect attempt from start to finish. On success the opening negotiation is
        /// written before the TX and RX threads start, so it goes out first and the RX thread
        /// parses the replies. On failure sessionCleanup disposes the queues, which releases any
        /// reader blocked on them.
        /// </summary>
        private void backgroundConnect()
        {
            SessionWillConnect?.Invoke(this, "Starting session connect");

            setConnectionError(null);
            this.rxByteCount = 0;
            this.txByteCount = 0;
            // Telnet state is cleared and the streams opened again before connectImpl, so bytes
            // from a new link never meet state left over from an earlier session.
            resetTelnet();
            inputStream.Reopen(1024 * 8);
            outputStream.Reopen(1024 * 8);
            try
            {
                this.connected = connectImpl();
            }
            catch (Exception e)
            {
                // Any failure of the link is a failed attempt: the flags are cleared and the
                // reason is reported through SessionFailedToConnect below.
                this.connecting = false;
                this.connected = false;
                setConnectionError(e.Message);
            }
            // connected is already true here, so SetLineParameters and SetFlowControl inside
            // initTelnet send to the device instead of only storing values.
            if (this.connected)
            {
                initTelnet();
            }
            else
            {
                // If we failed, clear any cruft
                Flush();
            }
            this.connecting = false;
            if (this.connected)
            {
                SessionDidConnect?.Invoke(this, "Session connected");
            }
            else
            {
                if (this.connectionError == null)
                {
                    this.connectionError = "Unknown error";
                }
                SessionFailedToConnect?.Invoke(this, connectionError);
            }
            // SessionDidConnect is raised before the threads start. A handler that writes to
            // OutputStream only queues bytes, which go out once the TX thread runs.
            if (this.connected)
            {
                startTXThread();
                startRXThread();
            }
            else
            {
                sessionCleanup();
            }
        }

        /// <summary>
        /// Cancel wakes the timer's wait early so it skips Disconnect. Clearing kaTimer lets the TX
        /// thread start a new probe later.
        /// </summary>
        private void cancelKATimer()
        {
            lock (sessionLock)
            {
                if (kaTimer != null)
                {
                    kaTimer.Cancel();
                    kaTimer = null;
                }
            }
        }

        /// <summary>
        /// Disposing both queues wakes the TX thread's ReadInternal and any application Read, which
        /// then return 0. backgroundConnect reopens the queues on the next attempt.
        /// </summary>
        private void sessionCleanup()
        {
            this.connected = false;
            this.connecting = false;
            this.authenticated = false;
            this.rxByteCount = 0;
            this.txByteCount = 0;

            cancelKATimer();

            try
            {
                this.inputStream.Dispose();
            }
            catch (IOException)
            { }
            try
            {
                this.outputStream.Dispose();
            }
            catch (IOException)
            { }
        }

        /// <summary>
        /// The flags are tested and cleared under sessionLock. If the keepalive timer and the
        /// application call this at the same time, only one runs disconnectImpl and raises
        /// SessionDidDisconnect.
        /// </summary>
        public void Disconnect()
        {
            bool doDisconnect = false;
            lock (sessionLock)
            {
                if (this.connected || this.connecting)
                {
                    this.connected = false;
                    this.connecting = false;
                    doDisconnect = true;
                }
            }
            if (doDisconnect)
            {
                disconnectImpl();
                SessionDidDisconnect?.Invoke(this, "Session disconnected");
                sessionCleanup();
            }
        }

        /// <summary>
        /// For subclasses to report an overflow. It only raises SessionDidOverflow and changes no
        /// session state.
        /// </summary>
        protected void handleOverflow()
        {
            SessionDidOverflow?.Invoke(this, "Session overflow");
        }

        /// <summary>
        /// Background threads do not keep the process alive after the application's foreground
        /// threads end.
        /// </summary>
        private void startRXThread()
        {
            Thread r = new Thread(() => rxThreadImpl());
            r.IsBackground = true;
            r.Start();
        }

        private void startTXThread()
        {
            Thread t = new Thread(() => txThreadImpl());
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Copies data at offset and returns the buffer, which is a larger copy when the data would
        /// reach the end, so callers must keep the returned array. Example: length 3, offset 2 and
        /// two bytes give 4 &gt;= 3, so a new array of 3 + 2 + 100 = 105 bytes is made with the
        /// first 2 bytes copied.
        /// </summary>
        private byte[] writeToBuffer(byte[] buffer, int offset, byte[] data)
        {
            if (offset + data.Length >= buffer.Length)
            {
                byte[] t = new byte[buffer.Length + data.Length + 100];
                System.Array.Copy(buffer, t, offset);
                buffer = t;
            }
            System.Array.Copy(data, 0, buffer, offset, data.Length);
            return buffer;
        }

        /// <summary>
        /// Loops until ReadInternal returns 0, which happens once the output queue is disposed.
        /// Each chunk of up to 512 bytes is escaped and written with a single writeBytesToDevice
        /// call.
        /// </summary>
        private void txThreadImpl()
        {
            byte[] iac = { TELNET_IAC, TELNET_IAC };
            byte[] cr = { TELNET_CR, TELNET_NUL };
            // Keepalive probe: a baud-rate request with value 0, which under the COM-PORT option
            // asks for the current rate instead of setting one. The device's reply is received
            // data, so it cancels the timer.
            byte[] ka = { TELNET_IAC, TELNET_SB, TELOPT_COM_PORT_OPTION, RFC2217.TELOPT_COM_PORT_SET_BAUDRATE, 0, 0, 0, 0, TELNET_IAC, TELNET_SE };
            while (true)
            {
                byte[] obuf = new byte[512];
                int len = outputStream.ReadInternal(obuf, 0, obuf.Length);
                if (len <= 0)
                {
                    break;
                }
                // The keepalive check runs only when there is data to send. A session where
                // nothing is written sends no probe and never starts the timer.
                bool doKa = false;
                lock (sessionLock)
                {
                    if (keepaliveEnabled)
                    {
                        if ((Environment.TickCount - lastRXTime) > keepaliveInterval)
                        {
                            if (kaTimer == null)
                            {
                                doKa = true;
                                kaTimer = new KATimer(this, keepaliveTimeout);
                                kaTimer.Start();
                            }
                        }
                    }
                }
                if (doKa)
                {
                    writeBytesToDevice(ka, ka.Length);
                }
                // Each byte becomes at most two, so 3 * len leaves room and writeToBuffer never
                // has to grow it. Example with weBin false: 'A', CR, 255 becomes 41 0D 00 FF FF,
                // with count 5.
                byte[] buffer = new byte[3 * len];
                int count = 0;
                for (int i = 0; i < len; i++)
                {
                    byte b = obuf[i];
                    if (b == TELNET_IAC)
                    {
                        buffer = writeToBuffer(buffer, count, iac);
                        count += 2;
                    }
                    else if (!weBin && b == TELNET_CR)
                    {
                        buffer = writeToBuffer(buffer, count, cr);
                        count += 2;
                    }
                    else
                    {
                        buffer = writeToBuffer(buffer, count, new byte[] { b });
                        count++;
                    }
                }
                writeBytesToDevice(buffer, count);
            }
        }

        /// <summary>
        /// Reset telnet state
        /// </summary>
        private void resetTelnet()
        {
            // Runs before connectImpl. Each option returns to its Initial state, which is
            // REQUESTED for both BINARY entries. theyBin starts true and stays so until the peer
            // refuses binary mode.
            lock (sessionLock)
            {
                weBin = false; /* set to true when we are using 8th bit */
                theyBin = true;  /* the other side talks 8-bit */
                state = TelnetState.TOP_LEVEL;
                subOpt = 0; /* suboption code */
                subLen = 0; /* length of subnegotiation buffer */
                subBuf = null; /* subnegotiation buffer */
                subSize = 0; /* size of subnegotiation buffer */
                msr = 0;
                prevMsr = 0;
                this.authenticated = false;

                foreach (TelnetOption o in options)
                {
                    o.Reset();
                }
            }
        }

        /// <summary>
        /// Start talking the Telnet protocol on a connection to the device.
        /// This is done once, immediately upon establishing the connection.
        /// </summary>
        private void initTelnet()
        {
            // Local flags: the dtr and rts fields change only when the device answers the requests
            // below.
            bool dtr;
            bool rts;

            lock (sessionLock)
            {
                // Only the two BINARY entries start REQUESTED, so this writes IAC WILL 0 and IAC
                // DO 0.
                foreach (TelnetOption o in options)
                {
                    if (o.Initial == OptionState.REQUESTED)
                    {
                        sendOption(o.Send, o.Option);
                    }
                }
            }
            // Empty signature request. The device's reply sets Signature and raises
            // SessionSignaturedChanged.
            sendEmptySubOption(TELOPT_COM_PORT_OPTION, RFC2217.TELOPT_COM_PORT_SIGNATURE);

            SetLineParameters(baudRate, dataBits, parity, stopBits);
            SetFlowControl(flowControl);

            dtr = false;
            rts = false;
            // DTR and RTS are raised for the two hardware flow-control modes and lowered for every
            // other mode.
            if (flowControl == FlowControl.AC_FLOW_HARDWARE ||
                     flowControl == FlowControl.AC_FLOW_HARDWARE_DSR)
            {
                dtr = true;
                rts = true;
            }
            SetDTR(dtr);
            SetRTS(rts);
            // Clears BREAK so the line starts out of the break state.
            sendCharSubOption(TELOPT_COM_PORT_OPTION, RFC2217.TELOPT_COM_PORT_SET_CONTROL, telnetBREAK(false));
            sendCharSubOption(TELOPT_COM_PORT_OPTION, 12 /*MSR mask*/, 3); /* CTS + DSR */
            sendCharSubOption(TELOPT_COM_PORT_OPTION, 11 /*LSTATE mask*/, 255); /* all flags */
        }

        /// <summary>
        /// While connected, the values go to the device as four COM-PORT requests, and the
        /// properties change only when the device replies. While disconnected, they are stored and
        /// sent by initTelnet on the next connect.
        /// </summary>
        public void SetLineParameters(int baudRate, DataBits dataBits, Parity parity, StopBits stopBits)
        {
            if (connected)
            {
                sendIntSubOption(TELOPT_COM_PORT_OPTION, RFC2217.TELOPT_COM_PORT_SET_BAUDRATE, baudRate);
                sendCharSubOption(TELOPT_COM_PORT_OPTION, RFC2217.TELOPT_COM_PORT_SET_DATASIZE, telnetDataBits(dataBits));
                sendCharSubOption(TELOPT_COM_PORT_OPTION, RFC2217.TELOPT_COM_PORT_SET_PARITY, telnetParity(parity));
                sendCharSubOption(TELOPT_COM_PORT_OPTION, RFC2217.TELOPT_COM_PORT_SET_STOPSIZE, telnetStopSize(stopBits));
            }
            else
            {
                this.baudRate = baudRate;
                this.dataBits = dataBits;
                this.parity = parity;
                this.stopBits = stopBits;
            }
        }

        /// <summary>
        /// Same split as SetLineParameters: sent while connected, stored for initTelnet otherwise.
        /// </summary>
        public void SetFlowControl(FlowControl flowControl)
        {
            if (connected)
            {
                sendCharSubOption(TELOPT_COM_PORT_OPTION, RFC2217.TELOPT_COM_PORT_SET_CONTROL, telnetFlowControl(flowControl));
            }
            else
            {
                this.flowControl = flowControl;
            }
        }

        public void SendBreak()
        {
            // Send a BREAK (on then off)
            sendCharSubOption(TELOPT_COM_PORT_OPTION, RFC2217.TELOPT_COM_PORT_SET_CONTROL, telnetBREAK(true));
            sendCharSubOption(TELOPT_COM_PORT_OPTION, RFC2217.TELOPT_COM_PORT_SET_CONTROL, telnetBREAK(false));
        }

        /// <summary>
        /// Unlike SetLineParameters, this neither checks connected nor stores the value. DTR
        /// changes only when the device replies.
        /// </summary>
        public void SetDTR(bool enabled)
        {
            sendCharSubOption(TELOPT_COM_PORT_OPTION, RFC2217.TELOPT_COM_PORT_SET_CONTROL, telnetDTR(enabled));
        }

        /// <summary>
        /// As SetDTR: the RTS property follows the device's reply.
        /// </summary>
        public void SetRTS(bool enabled)
        {
            sendCharSubOption(TELOPT_COM_PORT_OPTION, RFC2217.TELOPT_COM_PORT_SET_CONTROL, telnetRTS(enabled));
        }

        /// <summary>
        /// Discards received bytes the application has not read. The output queue is not touched.
        /// </summary>
        public void Flush()
        {
            inputStream.SetLength(0);
        }

        private void writeBytesToDevice(byte[] buff, int length)
        {
            // Counts bytes on the wire after escaping, including Telnet negotiation and COM-PORT
            // commands, not just user data. The RX thread holds the lock while it answers the
            // device, so no user data lands inside a subnegotiation it sends.
            lock (sessionLock)
            {
                txByteCount += length;
                writeBytesToDeviceImpl(buff, length);
            }
        }

        protected abstract bool connectImpl();
        protected abstract void rxThreadImpl();
        protected abstract void writeBytesToDeviceImpl(byte[] buff, int length);
        protected abstract void disconnectImpl();

        /// <summary>
        /// Process bytes received on RX thread
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="length"></param>
        protected void processRxBytes(byte[] bytes, int length)
        {
            // Counts raw received bytes, Telnet commands included. The count is updated before the
            // lock is taken.
            this.rxByteCount += length;
            lock (sessionLock)
            {
                // Any received bytes count as a sign of life, so a pending keepalive timer is
                // cancelled.
                lastRXTime = Environment.TickCount;
                if (kaTimer != null)
                {
                    cancelKATimer();
                }
                // Because state is a field, a sequence split across calls resumes correctly. An
                // example is IAC at the end of one chunk and DO at the start of the next.
                for (int i = 0; i < length; i++)
                {
                    byte c = bytes[i];
                    switch (state)
                    {
                        case TelnetState.TOP_LEVEL:
                        case TelnetState.SEENCR:
                            // The NUL after a CR is dropped only in SEENCR, which is entered only
                            // while the peer is not in binary mode. A NUL at top level is data.
                            if (c == TELNET_NUL && state == TelnetState.SEENCR)
                            {
                                state = TelnetState.TOP_LEVEL;
                            }
                            else if (c == TELNET_IAC)
                            {
                                state = TelnetState.SEENIAC;
                            }
                            else
                            {
                                // If the input queue is full, this throws IOException out of
                                // processRxBytes and the rest of the chunk is not parsed.
                                inputStream.WriteByteInternal(c);
                                if (c == TELNET_CR && !theyBin)
                                {
                                    state = TelnetState.SEENCR;
                                }
                                else
                                {
                                    state = TelnetState.TOP_LEVEL;
                                }
                            }
                            break;

                        case TelnetState.SEENIAC:
                            switch (c)
                            {
                                case TELNET_DO:
                                    state = TelnetState.SEENDO;
                                    break;
                                case TELNET_DONT:
                                    state = TelnetState.SEENDONT;
                                    break;
                                case TELNET_WILL:
                                    state = TelnetState.SEENWILL;
                                    break;
                                case TELNET_WONT:
                                    state = TelnetState.SEENWONT;
                                    break;
                                case TELNET_SB:
                                    state = TelnetState.SEENSB;
                                    break;
                                // IAC IAC is an escaped data byte of 255.
                                case TELNET_IAC:
                                    inputStream.WriteByteInternal(c);
                                    state = TelnetState.TOP_LEVEL;
                                    break;
                                // Any other command after IAC is dropped without effect.
                                default:
                                    state = TelnetState.TOP_LEVEL;
                                    break;
                            }
                            break;

                        // WILL, WONT, DO and DONT each take the next byte as the option code.
                        case TelnetState.SEENWILL:
                            processReceivedOption(TELNET_WILL, c);
                            state = TelnetState.TOP_LEVEL;
                            break;

                        case TelnetState.SEENWONT:
                            processReceivedOption(TELNET_WONT, c);
                            state = TelnetState.TOP_LEVEL;
                            break;

                        case TelnetState.SEENDO:
                            processReceivedOption(TELNET_DO, c);
                            state = TelnetState.TOP_LEVEL;
                            break;

                        case TelnetState.SEENDONT:
                            processReceivedOption(TELNET_DONT, c);
                            state = TelnetState.TOP_LEVEL;
                            break;

                        case TelnetState.SEENSB:
                            // subLen restarts at 0, but subBuf keeps its allocation and is reused
                            // for every subnegotiation.
                            subOpt = c;
                            subLen = 0;
                            state = TelnetState.SUBNEGOT;
                            break;

                        case TelnetState.SUBNEGOT:
                            if (c == TELNET_IAC)
                            {
                                state = TelnetState.SUBNEG_IAC;
                                // continue has the same effect as break here, since nothing
                                // follows the switch inside the loop.
                                continue;
                            }
                            addToSubBuf(c);
                            break;

                        case TelnetState.SUBNEG_IAC:
                            // IAC SE ends the subnegotiation. Any other byte after IAC is stored,
                            // so an escaped IAC IAC becomes one 255 in subBuf.
                            if (c == TELNET_SE)
                            {
                                processSubNeg();
                                state = TelnetState.TOP_LEVEL;
                                continue;
                            }
                            addToSubBuf(c);
                            state = TelnetState.SUBNEGOT;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Grows by 1024 whenever full, copying the old contents. Example: the first byte allocates
        /// 1024, and byte 1025 finds subLen 1024 equal to subSize and grows the buffer to 2048.
        /// </summary>
        private void addToSubBuf(byte b)
        {
            if (subLen >= subSize)
            {
                subSize += 1024;
                byte[] newBuf = subBuf;
                subBuf = new byte[subSize];
                if (newBuf != null) {
                    System.Array.Copy(newBuf, 0, subBuf, 0, newBuf.Length);
                }
            }
            subBuf[subLen++] = b;
        }

        /// <summary>
        /// Only BINARY has side effects; activating it turns the matching binary flag on.
        /// </summary>
        private void activateOption(TelnetOption o)
        {
            optionSideEffects(o, true);
        }

        private void deactivateOption(TelnetOption o)
        {
            if (o.State == OptionState.REQUESTED || o.State == OptionState.ACTIVE)
            {
                sendOption(o.Nsend, o.Option);
            }
            o.State = OptionState.REALLY_INACTIVE;
        }

        /// <summary>
        /// Refusal turns the matching binary flag off. For example, WONT for the peer's side sets
        /// theyBin false, which starts CR NUL handling on receive.
        /// </summary>
        private void refusedOption(TelnetOption o)
        {
            optionSideEffects(o, false);
        }

        /// <summary>
        /// Send tells which direction an entry covers: DO means the peer's binary mode (theyBin),
        /// and WILL means ours (weBin).
        /// </summary>
        private void optionSideEffects(TelnetOption o, bool enabled)
        {
            switch (o.Option)
            {
                case TELOPT_BINARY:
                    if (o.Send == TELNET_DO)
                    {
                        theyBin = enabled;
                    }
                    else if (o.Send == TELNET_WILL)
                    {
                        weBin = enabled;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Handles one WILL, WONT, DO or DONT from the peer. Example: IAC DO 0 matches the first
        /// BINARY entry by Ack; from REQUESTED it becomes ACTIVE and weBin turns on, with no reply
        /// because we asked first. IAC WILL 0 misses the first entry and matches the second,
        /// turning theyBin on.
        /// </summary>
        private void processReceivedOption(byte cmd, byte option)
        {
            // Go through each option and check whether it was requested        
            foreach (TelnetOption o in options)
            {
                if (o.Option == option && o.Ack == cmd)
                {
                    switch (o.State)
                    {
                        // Agreement to a request we sent is not answered. An option already ACTIVE
                        // falls to default and is left alone, so repeated commands draw no reply.
                        case OptionState.REQUESTED:
                            o.State = OptionState.ACTIVE;
                            activateOption(o);
                            break;
                        // The peer asks for an option we accept but did not request, so we agree
                        // with Send. This is how authentication becomes active after the device
                        // sends DO.
                        case OptionState.INACTIVE:
                            o.State = OptionState.ACTIVE;
                            sendOption(o.Send, option);
                            activateOption(o);
                            break;
                        // A REALLY_INACTIVE option refuses every request with Nsend and stays off.
                        case OptionState.REALLY_INACTIVE:
                            sendOption(o.Nsend, option);
                            break;
                        default:
                            break;
                    }
                    return;
                }
                if (o.Option == option && o.Nack == cmd)
                {
                    switch (o.State)
                    {
                        // The peer refuses our request: the state becomes INACTIVE and the side
                        // effect is switched off, with no reply.
                        case OptionState.REQUESTED:
                            o.State = OptionState.INACTIVE;
                            refusedOption(o);
                            break;
                        // The peer turns off an active option: we acknowledge with Nsend and
                        // switch the side effect off.
                        case OptionState.ACTIVE:
                            o.State = OptionState.INACTIVE;
                            sendOption(o.Nsend, option);
                            optionSideEffects(o, false);
                            break;
                        default:
                            break;
                    }
                    return;
                }
            }

            /*
             * If we reach here, the option was one we weren't expecting.  Reject its
             * attempts to change its status.
             */
            if (cmd == TELNET_WILL || cmd == TELNET_DO)
            {
                sendOption((cmd == TELNET_WILL) ? TELNET_DONT : TELNET_WONT, option);
            }
        }

        /// <summary>
        /// Big-endian: the bytes 00 00 25 80 give 9600. A first byte of 128 or more gives a
        /// negative int, which the baud-rate handler rejects with its &gt; 0 check.
        /// </summary>
        private int readInt(byte[] buf, int offset)
        {
            return (((buf[offset] << 24) |
                     (buf[offset + 1] << 16) |
                     (buf[offset + 2] << 8) |
                     (buf[offset + 3])));
        }

        /// <summary>
        /// Inverse of readInt: 9600 becomes 00 00 25 80.
        /// </summary>
        private void writeInt(byte[] buf, int offset, int value)
        {
            buf[offset] = (byte)((value & 0xFF000000) >> 24);
            buf[offset + 1] = (byte)((value & 0xFF0000) >> 16);
            buf[offset + 2] = (byte)((value & 0xFF00) >> 8);
            buf[offset + 3] = (byte)((value & 0xFF));
        }

        /// <summary>
        /// Runs on the RX thread inside processRxBytes with sessionLock held and reads
        /// subBuf[0..subLen). Replies go out within the same lock. Events raised here run on that
        /// thread before the rest of the chunk is parsed.
        /// </summary>
        private void processSubNeg()
        {
            switch (subOpt)
            {
                // The authentication option's payload starts with a command byte such as IS, SEND or
                // REPLY.
                case TELOPT_AUTHENTICATION:
                    if (subLen >= 1)
                    {
                        switch (subBuf[0])
                        {
                            case TELAUTH_CMD_IS:
                                break;
                            // The device asks for credentials. The answer is a NAME message with
                            // the UTF-8 user, then an IS message of type PLAIN carrying authData,
                            // each in its own subnegotiation.
                            case TELAUTH_CMD_SEND:
                                if (authUser != null)
                                {
                                    byte[] user = System.Text.Encoding.UTF8.GetBytes(authUser);
                                    int userLen = user.Length;
                                    byte[] ubuf = new byte[userLen + 1];
                                    ubuf[0] = TELAUTH_CMD_NAME;
                                    System.Array.Copy(user, 0, ubuf, 1, userLen);
                                    sendDataSubOption(TELOPT_AUTHENTICATION, ubuf);
                                }
                                if (authData != null)
                                {
                                    byte[] buf = new byte[authData.Length + 3];
                                    buf[0] = TELAUTH_CMD_IS;
                                    buf[1] = TELAUTH_TYPE_PLAIN;
                                    buf[2] = TELAUTH_CLIENT_TO_SERVER | TELAUTH_HOW_ONE_WAY;
                                    System.Array.Copy(authData, 0, buf, 3, authData.Length);
                                    sendDataSubOption(TELOPT_AUTHENTICATION, buf);
                                }
                                break;
                            case TELAUTH_CMD_REPLY:
                                // A REPLY shorter than four bytes, or with a fourth byte other
                                // than ACCEPT, counts as failure. authenticated is left as it was.
                                if (subLen >= 4 && subBuf[3] == TELAUTH_ACCEPT)
                                {
                                    this.authenticated = true;
                                    fireSessionDidAuthenticate();
                                }
                                else
                                {
                                    fireSessionDidFailToAuthenticate();
                                }
                                break;
                        }
                    }
                    break;
                case TELOPT_COM_PORT_OPTION:
                    if (subLen < 1)
                    {
                        break;
                    }
                    byte val;
                    // len counts the payload bytes after the command byte. Each case checks it and
                    // ignores replies of the wrong size.
                    int len = subLen - 1;
                    switch (subBuf[0])
                    {
                        // Device replies carry the request code plus SERVER_PREFIX, so each case
                        // handles the answer to one kind of request. The whole payload is decoded
                        // as UTF-8 signature text, and an empty payload keeps the old signature.
                        case RFC2217.TELOPT_COM_PORT_SERVER_PREFIX + RFC2217.TELOPT_COM_PORT_SIGNATURE:
                            if (len <= 0) break;
                            signature = System.Text.Encoding.UTF8.GetString(subBuf, 1, len);
                            fireSignatureChanged();
                            break;
                        case RFC2217.TELOPT_COM_PORT_SERVER_PREFIX + RFC2217.TELOPT_COM_PORT_NOTIFY_MODEMSTATE:
                            if (len != 1) break;
                            val = subBuf[1];
                            // A repeated modem-state value is ignored, so prevMsr holds the value
                            // from before the last change.
                            if (val != msr)
                            {
                                prevMsr = msr;
                                msr = val;
                                fireModemStatusChanged();
                            }
                            break;
                        // SET CONTROL replies carry the values of the requests: DTR and RTS on or
                        // off, or the flow control. Events fire only when the stored value changes.
                        case RFC2217.TELOPT_COM_PORT_SERVER_PREFIX + RFC2217.TELOPT_COM_PORT_SET_CONTROL:
                            if (len != 1) break;
                            val = subBuf[1];
                            switch (val)
                            {
                                case RFC2217.TELOPT_COM_PORT_DTR_ON:
                                    if (!dtr) { dtr = true; fireLinePropertiesChanged(); }
                                    break;
                                case RFC2217.TELOPT_COM_PORT_DTR_OFF:
                                    if (dtr) { dtr = false; fireLinePropertiesChanged(); }
                                    break;
                                case RFC2217.TELOPT_COM_PORT_RTS_ON:
                                    if (!rts) { rts = true; fireLinePropertiesChanged(); }
                                    break;
                                case RFC2217.TELOPT_COM_PORT_RTS_OFF:
                                    if (rts) { rts = false; fireLinePropertiesChanged(); }
                                    break;
                                case RFC2217.TELOPT_COM_PORT_FLOW_NONE:
                                case RFC2217.TELOPT_COM_PORT_FLOW_SOFTWARE:
                                case RFC2217.TELOPT_COM_PORT_FLOW_HARDWARE:
                                case RFC2217.TELOPT_COM_PORT_FLOW_HARDWARE_DSR:
                                    // configFlowControl maps an unlisted code to NONE, but only
                                    // the four listed codes reach it from here.
                                    FlowControl fc = configFlowControl(val);
                                    if (fc != flowControl) { flowControl = fc; fireLinePropertiesChanged(); }
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case RFC2217.TELOPT_COM_PORT_SERVER_PREFIX + RFC2217.TELOPT_COM_PORT_SET_BAUDRATE:
                            {
                                if (len != 4)
                                    break;
                                // Four-byte big-endian rate. Zero or negative values leave
                                // baudRate unchanged.
                                int baudrate = readInt(subBuf, 1);
                                if (baudrate > 0 && this.baudRate != baudrate)
                                {
                                    this.baudRate = baudrate;
                                    fireLinePropertiesChanged();
                                }
                                break;
                            }
                        case RFC2217.TELOPT_COM_PORT_SERVER_PREFIX + RFC2217.TELOPT_COM_PORT_SET_DATASIZE:
                            {
                                if (len != 1)
                                    break;
                                byte data = subBuf[1];
                                // configDataBits reads any code other than the 7-bit one as 8
                                // bits, so an unexpected value shows up as AC_DATABITS_8.
                                DataBits dataBits = configDataBits(data);
                                if (dataBits != this.dataBits)
                                {
                                    this.dataBits = dataBits;
                                    fireLinePropertiesChanged();
                                }
                                break;
                            }
                        case RFC2217.TELOPT_COM_PORT_SERVER_PREFIX + RFC2217.TELOPT_COM_PORT_SET_PARITY:
                            {
                                if (len != 1)
                                    break;
                                byte parity = subBuf[1];
                                Parity parityobj = configParity(parity);
                                if (parityobj != this.parity)
                                {
                                    this.parity = parityobj;
                                    fireLinePropertiesChanged();
                                }
                                break;
                            }
                        case RFC2217.TELOPT_COM_PORT_SERVER_PREFIX + RFC2217.TELOPT_COM_PORT_SET_STOPSIZE:
                            {
                                if (len != 1)
                                    break;
                                byte stop = subBuf[1];
                                StopBits stopbits = configStopSize(stop);
                                if (stopbits != this.stopBits)
                                {
                                    this.stopBits = stopbits;
                                    fireLinePropertiesChanged();
                                }
                                break;
                            }
                    }
                    break;
            }
        }

        /// <summary>
        /// Three-byte command IAC cmd option, for example IAC WILL 0 to offer binary mode.
        /// </summary>
        private void sendOption(byte cmd, byte option)
        {
            byte[] buf = { TELNET_IAC, cmd, option };
            writeBytesToDevice(buf, buf.Length);
        }

        /// <summary>
        /// Three writes, each taking sessionLock on its own. The callers in processSubNeg already
        /// hold the lock, so the TX thread cannot write between them.
        /// </summary>
        private void sendDataSubOption(byte option, byte[] data)
        {
            byte[] buf = { TELNET_IAC, TELNET_SB, option };
            writeBytesToDevice(buf, buf.Length);

            writeBytesToDevice(data, data.Length);

            byte[] buf2 = { TELNET_IAC, TELNET_SE };
            writeBytesToDevice(buf2, buf2.Length);
        }

        /// <summary>
        /// A request with no value, such as the signature query in initTelnet.
        /// </summary>
        private void sendEmptySubOption(byte option, byte suboption)
        {
            byte[] buf = { TELNET_IAC, TELNET_SB, option, suboption, TELNET_IAC, TELNET_SE };
            writeBytesToDevice(buf, buf.Length);
        }

        /// <summary>
        /// Builds IAC SB option suboption value IAC SE, doubling a value of 255. Example: value 5
        /// gives 7 bytes, and value 255 gives 8 bytes with 255 255.
        /// </summary>
        private void sendCharSubOption(byte option, byte suboption, byte value)
        {
            byte[] buf = { TELNET_IAC, TELNET_SB, option, suboption, 0, 0, 0, TELNET_IAC, TELNET_SE };
            int len = 4;
            if (value == TELNET_IAC)
            {
                buf[len] = TELNET_IAC;
                len++;
            }
            buf[len] = value; len++;
            buf[len] = TELNET_IAC; len++;
            buf[len] = TELNET_SE; len++;
            writeBytesToDevice(buf, len);
        }

        /// <summary>
        /// Writes the value big-endian and doubles each byte equal to 255. The 14-byte buffer fits
        /// the case where all four are. Example: 9600 gives IAC SB option suboption 00 00 25 80 IAC
        /// SE, 10 bytes.
        /// </summary>
        private void sendIntSubOption(byte option, byte suboption, int value)
        {
            byte[] buf = { TELNET_IAC, TELNET_SB, option, suboption, 0, 0, 0, 0, 0, 0, 0, 0, TELNET_IAC, TELNET_SE };
            int len;
            byte[] val = new byte[4];
            writeInt(val, 0, value);
            len = 4;
            if (val[0] == TELNET_IAC)
            {
                buf[len++] = TELNET_IAC;
            }
            buf[len++] = val[0];
            if (val[1] == TELNET_IAC)
            {
                buf[len++] = TELNET_IAC;
            }
            buf[len++] = val[1];
            if (val[2] == TELNET_IAC)
            {
                buf[len++] = TELNET_IAC;
            }
            buf[len++] = val[2];
            if (val[3] == TELNET_IAC)
            {
                buf[len++] = TELNET_IAC;
            }
            buf[len++] = val[3];
            buf[len++] = TELNET_IAC;
            buf[len++] = TELNET_SE;
            writeBytesToDevice(buf, len);
        }

        /// <summary>
        /// Only 7 bits has its own code; every other DataBits value is sent as 8 bits.
        /// </summary>
        private byte telnetDataBits(DataBits configDataBits)
        {
            byte telnetSize;

            switch (configDataBits)
            {
                case DataBits.AC_DATABITS_7:
                    telnetSize = RFC2217.TELOPT_COM_PORT_DATASIZE7;
                    break;

                default:
                    telnetSize = RFC2217.TELOPT_COM_PORT_DATASIZE8;
                    break;
            }

            return telnetSize;
        }

        private DataBits configDataBits(byte telnetDataBits)
        {
            DataBits configSize;

            switch (telnetDataBits)
            {
                case RFC2217.TELOPT_COM_PORT_DATASIZE7:
                    configSize = DataBits.AC_DATABITS_7;
                    break;

                default:
                    configSize = DataBits.AC_DATABITS_8;
                    break;
            }

            return configSize;
        }

        /// <summary>
        /// Unlisted values, AC_PARITY_NONE included, map to the NONE code.
        /// </summary>
        private byte telnetParity(Parity configParity)
        {
            byte telnetParity;

            switch (configParity)
            {
                case Parity.AC_PARITY_ODD:
                    telnetParity = RFC2217.TELOPT_COM_PORT_PARITY_ODD;
                    break;

                case Parity.AC_PARITY_EVEN:
                    telnetParity = RFC2217.TELOPT_COM_PORT_PARITY_EVEN;
                    break;

                case Parity.AC_PARITY_MARK:
                    telnetParity = RFC2217.TELOPT_COM_PORT_PARITY_MARK;
                    break;

                case Parity.AC_PARITY_SPACE:
                    telnetParity = RFC2217.TELOPT_COM_PORT_PARITY_SPACE;
                    break;

                default:
                    telnetParity = RFC2217.TELOPT_COM_PORT_PARITY_NONE;
                    break;
            }

            return telnetParity;
        }

        /// <summary>
        /// Inverse of telnetParity; any code the device sends that is not listed reads as no
        /// parity.
        /// </summary>
        private Parity configParity(byte telnetParity)
        {
            Parity configParity;

            switch (telnetParity)
            {
                case RFC2217.TELOPT_COM_PORT_PARITY_ODD:
                    configParity = Parity.AC_PARITY_ODD;
                    break;
                case RFC2217.TELOPT_COM_PORT_PARITY_EVEN:
                    configParity = Parity.AC_PARITY_EVEN;
                    break;
                case RFC2217.TELOPT_COM_PORT_PARITY_MARK:
                    configParity = Parity.AC_PARITY_MARK;
                    break;
                case RFC2217.TELOPT_COM_PORT_PARITY_SPACE:
                    configParity = Parity.AC_PARITY_SPACE;
                    break;
                default:
                    configParity = Parity.AC_PARITY_NONE;
                    break;
            }

            return configParity;
        }

        /// <summary>
        /// AC_STOPBITS_1 and any unlisted value map to one stop bit.
        /// </summary>
        private byte telnetStopSize(StopBits configStopSize)
        {
            byte telnetStopSize;

            switch (configStopSize)
            {
                case StopBits.AC_STOPBITS_2:
                    telnetStopSize = RFC2217.TELOPT_COM_PORT_STOP_2;
                    break;

                case StopBits.AC_STOPBITS_1_5:
                    telnetStopSize = RFC2217.TELOPT_COM_PORT_STOP_15;
                    break;

                default:
                    telnetStopSize = RFC2217.TELOPT_COM_PORT_STOP_1;
                    break;
            }

            return telnetStopSize;
        }

        /// <summary>
        /// Unlisted codes from the device read as one stop bit.
        /// </summary>
        private StopBits configStopSize(byte telnetStopSize)
        {
            StopBits configStopSize;

            switch (telnetStopSize)
            {
                case RFC2217.TELOPT_COM_PORT_STOP_2:
                    configStopSize = StopBits.AC_STOPBITS_2;
                    break;

                case RFC2217.TELOPT_COM_PORT_STOP_15:
                    configStopSize = StopBits.AC_STOPBITS_1_5;
                    break;

                default:
                    configStopSize = StopBits.AC_STOPBITS_1;
                    break;
            }

            return configStopSize;
        }

        /// <summary>
        /// Unlisted values, AC_FLOW_NONE included, map to no flow control.
        /// </summary>
        private byte telnetFlowControl(FlowControl configFlowControl)
        {
            byte telnetFlow;

            switch (configFlowControl)
            {
                case FlowControl.AC_FLOW_HARDWARE:
                    telnetFlow = RFC2217.TELOPT_COM_PORT_FLOW_HARDWARE;
                    break;

                case FlowControl.AC_FLOW_SOFTWARE:
                    telnetFlow = RFC2217.TELOPT_COM_PORT_FLOW_SOFTWARE;
                    break;

                case FlowControl.AC_FLOW_HARDWARE_DSR:
                    telnetFlow = RFC2217.TELOPT_COM_PORT_FLOW_HARDWARE_DSR;
                    break;

                default:
                    telnetFlow = RFC2217.TELOPT_COM_PORT_FLOW_NONE;
                    break;
            }

            return telnetFlow;
        }

        /// <summary>
        /// Unlisted codes from the device read as no flow control.
        /// </summary>
        private FlowControl configFlowControl(byte telnetFlowControl)
        {
            FlowControl configFlow;

            switch (telnetFlowControl)
            {
                case RFC2217.TELOPT_COM_PORT_FLOW_HARDWARE:
                    configFlow = FlowControl.AC_FLOW_HARDWARE;
                    break;

                case RFC2217.TELOPT_COM_PORT_FLOW_SOFTWARE:
                    configFlow = FlowControl.AC_FLOW_SOFTWARE;
                    break;

                case RFC2217.TELOPT_COM_PORT_FLOW_HARDWARE_DSR:
                    configFlow = FlowControl.AC_FLOW_HARDWARE_DSR;
                    break;

                default:
                    configFlow = FlowControl.AC_FLOW_NONE;
                    break;
            }

            return configFlow;
        }

        /// <summary>
        /// DTR, RTS and BREAK each have separate on and off codes in SET CONTROL, so one request
        /// changes one signal.
        /// </summary>
        private byte telnetDTR(bool flag)
        {
            if (flag)
                return RFC2217.TELOPT_COM_PORT_DTR_ON;
            return RFC2217.TELOPT_COM_PORT_DTR_OFF;
        }

        /*
         * State for RTS set or cleared for hardware flow control.
         */
        private byte telnetRTS(bool flag)
        {
            if (flag)
                return RFC2217.TELOPT_COM_PORT_RTS_ON;
            return RFC2217.TELOPT_COM_PORT_RTS_OFF;
        }

        private byte telnetBREAK(bool brkOn)
        {
            if (brkOn)
                return RFC2217.TELOPT_COM_PORT_BREAK_ON;
            return RFC2217.TELOPT_COM_PORT_BREAK_OFF;
        }

        private void fireSessionWillConnect()
        {
            SessionWillConnect?.Invoke(this, "Session connecting");
        }

        private void fireSessionDidConnect()
        {
            SessionDidConnect?.Invoke(this, "Session connected");
        }

        private void fireSessionFailedToConnect(string errorMessage)
        {
            SessionFailedToConnect?.Invoke(this, errorMessage);
        }

        /// <summary>
        /// One event for any line property. Handlers read the properties to see what changed.
        /// </summary>
        private void fireLinePropertiesChanged()
        {
            SessionLinePropertiesChanged?.Invoke(this, "Line properties changed");
        }

        private void fireModemStatusChanged()
        {
            SessionModemStatusChanged?.Invoke(this, "Modem status changed");
        }

        private void fireSessionDisconnected()
        {
            SessionDidDisconnect?.Invoke(this, "Session disconnected");
        }

        private void fireSessionDidOverflow()
        {
            SessionDidOverflow?.Invoke(this, "Session overflow");
        }

        /// <summary>
        /// The message passed to handlers is the signature text itself.
        /// </summary>
        private void fireSignatureChanged()
        {
            SessionSignaturedChanged?.Invoke(this, signature);
        }

        private void fireSessionDidAuthenticate()
        {
            SessionDidAuthenticate?.Invoke(this, "Authenticated");
        }

        private void fireSessionDidFailToAuthenticate()
        {
            SessionDidFailToAuthenticate?.Invoke(this, "Authentication failure");
        }

        private void fireBatteryLevelChanged()
        {
            SessionBatteryLevelChanged?.Invoke(this, "Battery level changed");
        }

        /// <summary>
        /// One-shot watchdog for a keepalive probe. Start waits on a pool thread for up to timeout
        /// ms. Cancel wakes it early and stops it; otherwise it calls Disconnect on the session.
        /// </summary>
        private class KATimer
        {
            private readonly ManualResetEvent e = new ManualResetEvent(false);
            private AirconsoleAbstractSession sess;
            private int timeout;
            private bool cancelled;

            public KATimer(AirconsoleAbstractSession sess, int timeout)
            {
                this.sess = sess;
                this.timeout = timeout;
                this.e.Reset();
            }

            public void Cancel()
            {
                this.cancelled = true;
                this.e.Set();
            }

            public void Start()
            {
                Task.Run(() =>
                {
                    // WaitOne returns early when Cancel sets the event. cancelled, not the return
                    // value of the wait, decides whether to disconnect.
                    this.e.WaitOne(timeout);
                    if (!cancelled)
                    {
                        sess.Disconnect();
                    }
                });
            }
        }

    }
}
