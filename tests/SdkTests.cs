using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AirconsoleSDK;
using BluetoothLEStandIn;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The SDK as a caller uses it, with a stand-in adapter in range
    /// </summary>
    public class SdkTests : IDisposable
    {
        /// <summary>
        /// Telnet command bytes, the RFC 2217 COM-PORT-OPTION code 44 and the authentication option
        /// 37.
        /// </summary>
        const byte IAC = 255, SB = 250, SE = 240, WILL = 251, WONT = 252, DO = 253, DONT = 254, COM_PORT = 44, AUTH = 37;

        /// <summary>
        /// A random name keeps this two-port adapter apart from the other adapters in range when a
        /// scan filters by name.
        /// </summary>
        readonly Adapter adapter = new Adapter("AC-" + Guid.NewGuid().ToString("N").Substring(0, 8), 2);
        /// <summary>
        /// Every session Open created, in order; a session's index is the N in the 'sessionN'
        /// prefix of its events.
        /// </summary>
        readonly List<AirconsoleSession> sessions = new List<AirconsoleSession>();
        /// <summary>
        /// Appended by the SDK's event handlers and read by the test thread, hence the locks.
        /// </summary>
        readonly List<string> events = new List<string>();

        public SdkTests()
        {
            Radio.Present = true;
            Radio.Add(adapter);
        }

        public void Dispose()
        {
            sessions.ForEach(s => s.Disconnect());
            Radio.Remove(adapter);
        }

        bool Saw(string e)
        {
            lock (events) return events.Contains(e);
        }

        /// <summary>
        /// Expects exactly one device for the name; the device is taken before StopScanning, which
        /// empties DeviceList, and the tests go on using it afterwards.
        /// </summary>
        static AirconsoleDevice Find(Adapter adapter)
        {
            AirconsoleMgr mgr = Airconsole.Manager;
            Assert.True(mgr.StartScanning(AirconsoleTransport.TRANSPORT_BTLE, adapter.Name));
            Wait.Until(() => mgr.DeviceList.Count == 1, adapter.Name);
            AirconsoleDevice device = mgr.DeviceList[0];
            mgr.StopScanning(AirconsoleTransport.TRANSPORT_BTLE);
            return device;
        }

        AirconsoleSession Open(AirconsoleDevice device, int port, bool loopback = true)
        {
            // With Loopback off the adapter only records what it receives, so the replies a test
            // pushes are not mixed with echoes of the session's own commands.
            adapter.Loopback = loopback;
            // Port 1 goes through the overload without a port number, so both overloads get used.
            AirconsoleSession session = port == 1 ? Airconsole.CreateSession(device) : Airconsole.CreateSession(device, port);
            string name = "session" + sessions.Count + " ";
            sessions.Add(session);
            // Builds a handler that logs 'sessionN event: message' under the lock; name is
            // captured separately for each Open call.
            AirconsoleSessionDelegate record(string e) => (s, message) => { lock (events) events.Add(name + e + ": " + message); };
            session.SessionWillConnect += record("will connect");
            session.SessionDidConnect += record("connected");
            session.SessionFailedToConnect += record("failed");
            session.SessionDidDisconnect += record("disconnected");
            session.SessionDidOverflow += record("overflow");
            session.SessionLinePropertiesChanged += record("line");
            session.SessionModemStatusChanged += record("modem");
            session.SessionSignaturedChanged += record("signature");
            session.SessionDidAuthenticate += record("authenticated");
            session.SessionDidFailToAuthenticate += record("not authenticated");
            session.SessionBatteryLevelChanged += record("battery");
            // Every handler is attached before Connect, so even the first event is logged.
            session.Connect();
            // Returns once the session has either connected or failed, so a test can check the
            // outcome straight away.
            Wait.Until(() => { lock (events) return events.Any(e => e.StartsWith(name + "connected") || e.StartsWith(name + "failed")); }, "connect");
            return session;
        }

        static byte[] Read(Stream stream, int count)
        {
            byte[] data = new byte[count];
            Assert.True(Task.Run(() =>
            {
                int done = 0;
                do
                {
                    // Stream.Read may return fewer bytes than asked for, so the loop keeps
                    // reading; with count 0 the do-while runs once, asks for nothing and returns
                    // an empty array.
                    done += stream.Read(data, done, count - done);
                } while (done < count);
            }).Wait(TimeSpan.FromSeconds(60)), "timed out reading");
            return data;
        }

        void Sent(params byte[] bytes)
        {
            // Only port 1 is checked; the sequence may appear anywhere in what that port has
            // received so far.
            Wait.Until(() => Wait.Contains(adapter.Written(1), bytes), "adapter to receive " + string.Join(" ", bytes));
        }

        [Fact]
        public void Version()
        {
            Assert.Equal("1.0.0", Airconsole.SDK_VERSION);
        }

        [Fact]
        public void ScanFindsAdaptersByNameAndStopEmptiesTheList()
        {
            // 0xA5 and 0x304 are advertised as A5, 30 and 41 (firmware's last digit 4, then 1
            // port), which the SDK shows as 'A-05 3.04 1'.
            Adapter other = new Adapter("Other-" + adapter.Name, 1, 0xA5, 0x304);
            Radio.Add(other);
            AirconsoleMgr mgr = Airconsole.Manager;
            List<string> added = new List<string>(), removed = new List<string>();
            AirconsoleMgrDelegate onAdded = d => { lock (added) added.Add(d.Name + " " + d.HardwareVersion + " " + d.FirmwareVersion + " " + d.PortCount); };
            AirconsoleMgrDelegate onRemoved = d => { lock (removed) removed.Add(d.Name); };
            mgr.DeviceAdded += onAdded;
            mgr.DeviceRemoved += onRemoved;
            try
            {
                // A name that both the 'Other-' adapter and the later one start with, but the
                // test's own adapter does not.
                Assert.True(mgr.StartScanning(AirconsoleTransport.TRANSPORT_BTLE, "Other-" + adapter.Name));
                Adapter later = new Adapter("Other-" + adapter.Name + "-later", 3);
                // Added after scanning began: Radio.Add hands its advertisement straight to every
                // running watcher.
                Radio.Add(later);
                Wait.Until(() => mgr.DeviceList.Count == 2, "two adapters");
                // The default hardware 0x15 and firmware 0x213 read as '1-05 2.13'; sorting makes
                // the check independent of the order the adapters were heard in.
                Assert.Equal(new[] { other.Name + " A-05 3.04 1", later.Name + " 1-05 2.13 3" }, added.OrderBy(a => a));
                Radio.Remove(later);

                mgr.StopScanning(AirconsoleTransport.TRANSPORT_BTLE);
                // After stopping, the list is empty and DeviceRemoved has been raised for both
                // adapters.
                Assert.Empty(mgr.DeviceList);
                Assert.Equal(new[] { other.Name, later.Name }, removed.OrderBy(r => r));

                // No filter: every adapter
                Assert.True(mgr.StartScanning(AirconsoleTransport.TRANSPORT_BTLE, ""));
                // Any rather than a count, because adapters from other tests may also be in range.
                Wait.Until(() => mgr.DeviceList.Any(d => d.Name == adapter.Name) && mgr.DeviceList.Any(d => d.Name == other.Name), "all adapters");
                mgr.StopScanning(AirconsoleTransport.TRANSPORT_BTLE);

                // Only Bluetooth LE scanning starts: IP and classic Bluetooth return false, and so
                // does LE with the radio off.
                Assert.False(mgr.StartScanning(AirconsoleTransport.TRANSPORT_IP, null));
                Assert.False(mgr.StartScanning(AirconsoleTransport.TRANSPORT_BT, null));
                Radio.Present = false;
                Assert.False(mgr.StartScanning(AirconsoleTransport.TRANSPORT_BTLE, null));
            }
            finally
            {
                // Restored even when an assertion fails, since the manager and the radio are
                // shared by all tests.
                Radio.Present = true;
                mgr.DeviceAdded -= onAdded;
                mgr.DeviceRemoved -= onRemoved;
                Radio.Remove(other);
            }
        }

        [Fact]
        public void SameAdapterFoundTwiceIsTheSameDevice()
        {
            // Same name and port count, but the Adapter constructor gives it a new address.
            Adapter twin = new Adapter(adapter.Name, adapter.PortCount);
            AirconsoleDevice first = Find(adapter);
            AirconsoleDevice again = Find(adapter);
            Radio.Remove(adapter);
            Radio.Add(twin);
            AirconsoleDevice other = Find(twin);
            Radio.Remove(twin);

            // Two scans yield two device objects for one adapter; EqualsDevice treats them as
            // equal yet tells the twin apart.
            Assert.NotSame(first, again);
            Assert.True(first.EqualsDevice(again));
            Assert.False(first.EqualsDevice(other));
        }

        [Fact]
        public void ConnectRaisesWillThenDidConnect()
        {
            AirconsoleSession session = Open(Find(adapter), 2);
            Assert.True(session.Connected);
            // Battery events are filtered out, so only the connect sequence is compared.
            Assert.Equal(new[] { "session0 will connect: Starting session connect", "session0 connected: Session connected" },
                events.Where(e => !e.Contains("battery")));
        }

        [Fact]
        public void ConnectFailsWithItsReason()
        {
            AirconsoleDevice device = Find(adapter);
            Open(device, 3);
            // Port 3 on a two-port adapter is refused, and the message gives the limit.
            Assert.True(Saw("session0 failed: Cannot connect to port 3 as exceeds max port index of 2"));

            Open(device, 1);
            Open(device, 1);
            // A second session on a port already in use fails, and the first one stays connected.
            Assert.True(Saw("session2 failed: Cannot connect to port 1 as there is already an existing connection"));
            Assert.True(sessions[1].Connected);

            Radio.Remove(adapter);
            // Taking the adapter out of range drops its links, which disconnects session1.
            Wait.Until(() => Saw("session1 disconnected: Session disconnected"), "link dropped");
            Open(device, 2);
            // The device object outlives the adapter; connecting fails because the radio no longer
            // finds that address.
            Assert.True(Saw("session3 failed: Cannot connect to device"));

            // A port beyond the twelve an adapter can have
            Assert.False(Open(device, 13).Connecting);
            // The test fixes no message for port 13, only that session4 failed.
            lock (events) Assert.Contains(events, e => e.StartsWith("session4 failed: "));

            // With the radio off the attempt fails, and leaves the port free for the next one
            Radio.Add(adapter);
            // With Present false, Radio.Find returns null even though the adapter is in range.
            Radio.Present = false;
            Open(device, 2);
            Radio.Present = true;
            Assert.True(Saw("session5 failed: Cannot connect to device"));
            // Session6 connects on port 2, which shows that session5's failed attempt did not keep
            // the port.
            Assert.True(Open(device, 2).Connected);
        }

        [Fact]
        public void SerialDataFlowsTelnetEscaped()
        {
            AirconsoleSession session = Open(Find(adapter), 1);
            byte[] data = { (byte)'a', 255, (byte)'b' };
            session.OutputStream.Write(data, 0, data.Length);
            // On the wire 255 is doubled to IAC IAC, so three bytes go out as four; the loopback
            // echo decodes back to the original three.
            Sent((byte)'a', 255, 255, (byte)'b');
            Assert.Equal(data, Read(session.InputStream, 3));
            // The counts are compared with the four escaped bytes on the wire; >= leaves room for
            // other traffic.
            Assert.True(session.TXByteCount >= 4 && session.RXByteCount >= 4);

            // Flush drops what has arrived and not been read
            adapter.Push(1, new byte[] { (byte)'x', (byte)'y' });
            // Waiting until both bytes have arrived makes sure that Flush is what discards them.
            Wait.Until(() => session.InputStream.Length == 2, "input");
            // A zero-byte read returns at once and leaves the pending bytes in place.
            Assert.Empty(Read(session.InputStream, 0));
            session.Flush();
            adapter.Push(1, new byte[] { (byte)'z' });
            // Only 'z' is read, so 'x' and 'y' were dropped.
            Assert.Equal(new[] { (byte)'z' }, Read(session.InputStream, 1));
        }

        [Fact]
        public void LineControlIsSentAndRepliesSetTheProperties()
        {
            AirconsoleSession session = Open(Find(adapter), 1, false);
            session.SetLineParameters(19200, DataBits.AC_DATABITS_7, Parity.AC_PARITY_EVEN, StopBits.AC_STOPBITS_2);
            // SET-BAUDRATE (1) 19200, then SET-DATASIZE (2) 7, SET-PARITY (3) 3 for even and
            // SET-STOPSIZE (4) 2.
            Sent(IAC, SB, COM_PORT, 1, 0, 0, 0x4B, 0, IAC, SE);
            Sent(IAC, SB, COM_PORT, 2, 7, IAC, SE);
            Sent(IAC, SB, COM_PORT, 3, 3, IAC, SE);
            Sent(IAC, SB, COM_PORT, 4, 2, IAC, SE);
            session.SetFlowControl(FlowControl.AC_FLOW_HARDWARE);
            // SET-CONTROL (5) values: 3 hardware flow control, 8 DTR on, 11 RTS on, and for a
            // break 5 on followed by 6 off.
            Sent(IAC, SB, COM_PORT, 5, 3, IAC, SE);
            session.SetDTR(true);
            Sent(IAC, SB, COM_PORT, 5, 8, IAC, SE);
            session.SetRTS(true);
            Sent(IAC, SB, COM_PORT, 5, 11, IAC, SE);
            session.SendBreak();
            Sent(IAC, SB, COM_PORT, 5, 5, IAC, SE, IAC, SB, COM_PORT, 5, 6, IAC, SE);
            // Properties change only when the adapter replies, so the requested 19200 is not shown
            // yet.
            Assert.Equal(9600, session.BaudRate);

            // Server replies use the request code plus 100: 107 is NOTIFY-MODEMSTATE, sent twice,
            // and 100 is SIGNATURE, placed last so that seeing it means everything before it was
            // handled.
            adapter.Push(1, new byte[] {
                IAC, SB, COM_PORT, 101, 0, 0, 0x4B, 0, IAC, SE,
                IAC, SB, COM_PORT, 102, 7, IAC, SE,
                IAC, SB, COM_PORT, 103, 3, IAC, SE,
                IAC, SB, COM_PORT, 104, 2, IAC, SE,
                IAC, SB, COM_PORT, 105, 3, IAC, SE,
                IAC, SB, COM_PORT, 105, 8, IAC, SE,
                IAC, SB, COM_PORT, 105, 11, IAC, SE,
                IAC, SB, COM_PORT, 107, 0x30, IAC, SE,
                IAC, SB, COM_PORT, 107, 0x10, IAC, SE,
                IAC, SB, COM_PORT, 100, (byte)'A', (byte)'C', IAC, SE });
            Wait.Until(() => session.Signature == "AC", "signature");
            Assert.Equal(19200, session.BaudRate);
            Assert.Equal(DataBits.AC_DATABITS_7, session.DataBits);
            Assert.Equal(Parity.AC_PARITY_EVEN, session.Parity);
            Assert.Equal(StopBits.AC_STOPBITS_2, session.StopBits);
            Assert.Equal(FlowControl.AC_FLOW_HARDWARE, session.FlowControl);
            Assert.True(session.DTR && session.RTS);
            // MSR holds the latest modem state, 0x10, and PrevMSR the one before it, 0x30.
            Assert.Equal(0x10, session.MSR);
            Assert.Equal(0x30, session.PrevMSR);
            // Seven line events: baud rate, data bits, parity, stop bits and three control
            // replies; the two modem-state replies give two modem events.
            Assert.Equal(7, events.Count(e => e == "session0 line: Line properties changed"));
            Assert.Equal(2, events.Count(e => e == "session0 modem: Modem status changed"));
            Assert.True(Saw("session0 signature: AC"));

            // A reply that changes nothing raises nothing
            adapter.Push(1, new byte[] { IAC, SB, COM_PORT, 101, 0, 0, 0x4B, 0, IAC, SE, IAC, SB, COM_PORT, 100, (byte)'B', IAC, SE });
            Wait.Until(() => session.Signature == "B", "signature");
            Assert.Equal(7, events.Count(e => e == "session0 line: Line properties changed"));
        }

        [Fact]
        public void TelnetRules()
        {
            AirconsoleSession session = Open(Find(adapter), 1, false);

            // Our binary requests go out at connect; an offer we allow is agreed to, others refused
            Sent(IAC, WILL, 0);
            Sent(IAC, DO, 0);
            // The adapter asks for authentication (DO 37), which is accepted; it offers option 99
            // (WILL), answered with DONT, and asks for option 98 (DO), answered with WONT.
            adapter.Push(1, new byte[] { IAC, DO, AUTH, IAC, WILL, 99, IAC, DO, 98 });
            Sent(IAC, WILL, AUTH);
            Sent(IAC, DONT, 99);
            Sent(IAC, WONT, 98);

            // Not binary yet: CR goes out as CR NUL; IAC is doubled both ways
            session.OutputStream.Write(new byte[] { 13, 255 }, 0, 2);
            Sent(13, 0, 255, 255);
            // IAC IAC arrives as a single 255, and CR NUL still comes through as both bytes while
            // the adapter's binary mode is unsettled.
            adapter.Push(1, new byte[] { IAC, IAC, 13, 0 });
            Assert.Equal(new byte[] { 255, 13, 0 }, Read(session.InputStream, 3));

            // Once the adapter refuses to send binary, its CR NUL arrives as CR
            adapter.Push(1, new byte[] { IAC, WONT, 0, 13, 0, (byte)'x' });
            Assert.Equal(new byte[] { 13, (byte)'x' }, Read(session.InputStream, 2));
        }

        [Fact]
        public void AuthenticationAnswersWithNameAndCredentials()
        {
            AirconsoleSession session = Open(Find(adapter), 1, false);
            // Set before the adapter asks, so that the answer can carry them.
            session.SetCredentials("me", new byte[] { 1, 2 });
            // AUTHENTICATION SEND (1) offering type 16 with modifier 0.
            adapter.Push(1, new byte[] { IAC, SB, AUTH, 1, 16, 0, IAC, SE });
            // The reply is NAME (3) 'me', then IS (0) with the same type and modifier, followed by
            // the credential bytes 1, 2.
            Sent(IAC, SB, AUTH, 3, (byte)'m', (byte)'e', IAC, SE, IAC, SB, AUTH, 0, 16, 0, 1, 2, IAC, SE);

            // A REPLY (2) whose last data byte is 1 counts as a rejection; the 2 below counts as
            // acceptance.
            adapter.Push(1, new byte[] { IAC, SB, AUTH, 2, 16, 0, 1, IAC, SE });
            Wait.Until(() => Saw("session0 not authenticated: Authentication failure"), "rejection");
            Assert.False(session.Authenticated);

            adapter.Push(1, new byte[] { IAC, SB, AUTH, 2, 16, 0, 2, IAC, SE });
            Wait.Until(() => Saw("session0 authenticated: Authenticated"), "acceptance");
            Assert.True(session.Authenticated);
        }

        [Fact]
        public void BatteryLevelFollowsTheAdapter()
        {
            AirconsoleSession session = Open(Find(adapter), 1);
            // The first reading is the adapter's starting level of 100, and it already raises one
            // battery event.
            Wait.Until(() => session.BatteryLevel == 100, "first reading");
            adapter.BatteryLevel = 42;
            Wait.Until(() => session.BatteryLevel == 42, "new level");
            Assert.Equal(2, events.Count(e => e == "session0 battery: Battery level changed"));
        }

        [Fact]
        public void OverflowReachesThatPortsSession()
        {
            AirconsoleDevice device = Find(adapter);
            Open(device, 1);
            Open(device, 2);
            // The notification goes to every link with the port number as its single byte; only
            // the session on port 2 should react.
            adapter.RaiseOverflow(2);
            Wait.Until(() => Saw("session1 overflow: Session overflow"), "overflow");
            Assert.False(Saw("session0 overflow: Session overflow"));
        }

        [Fact]
        public void DisconnectEndsTheSessionAndFreesThePort()
        {
            AirconsoleDevice device = Find(adapter);
            AirconsoleSession session = Open(device, 1);
            session.Disconnect();
            // Checked without waiting: Disconnect has raised SessionDidDisconnect by the time it
            // returns.
            Assert.True(Saw("session0 disconnected: Session disconnected"));
            Assert.False(session.Connected);

            // The same session connects again and carries data; input not read by its disconnect
            // is dropped, and a read after it returns 0
            session.Connect();
            Wait.Until(() => session.Connected, "connected again");
            session.OutputStream.Write(new byte[] { 7 }, 0, 1);
            Assert.Equal(new byte[] { 7 }, Read(session.InputStream, 1));
            adapter.Push(1, new byte[] { 8 });
            // The 8 is buffered and unread, so the Disconnect below is what drops it.
            Wait.Until(() => session.InputStream.Length == 1, "input");
            session.Disconnect();
            // After disconnect a read returns 0 at once instead of blocking, and the buffered byte
            // is gone.
            Assert.Equal(0, session.InputStream.Read(new byte[1], 0, 1));

            // The adapter drops the link
            session = Open(device, 1);
            Assert.True(session.Connected);
            adapter.DropLink();
            Wait.Until(() => Saw("session1 disconnected: Session disconnected"), "link dropped");

            // No answer to the keepalive probe
            session = Open(device, 1, false);
            Assert.True(session.Connected);
            // Each poll writes one byte while the session is still connected; with Loopback off
            // nothing comes back, and the session is expected to end by itself.
            Wait.Until(() =>
            {
                if (session.Connected)
                {
                    session.OutputStream.Write(new byte[] { 1 }, 0, 1);
                }
                return Saw("session2 disconnected: Session disconnected");
            }, "keepalive to fail");
        }
    }
}
