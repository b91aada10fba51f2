/*
 * Exercises SerialPort against a terminal on the opposite end of a virtual pair. Each test gets a
 * fresh instance whose constructor opens the B end and attaches a byte collector, and whose
 * Dispose closes it, so every test starts with the port open and nothing received. The Port
 * subclass logs status and line-setting callbacks as strings. The callbacks arrive asynchronously,
 * so tests poll for them through Wait.Until.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PInvokeSerialPort;
using Xunit;

namespace Tests
{
    /// <summary>
    /// SerialPort on the B end of a com0com pair; the test is the terminal on the A end
    /// </summary>
    public class SerialPortTests : IDisposable
    {
        class Port : SerialPort
        {
            public readonly List<string> Events = new List<string>();

            public Port(string name) : base(name)
            {
            }

            /// <summary>
            /// Booleans concatenate as True or False, so a change on both lines with both on is
            /// logged as "status TrueTrue TrueTrue".
            /// </summary>
            public override void OnStatusChange(ModemStatus mask, ModemStatus state)
            {
                lock (Events) Events.Add("status " + mask.Cts + mask.Dsr + " " + state.Cts + state.Dsr);
            }

            protected override void OnLineSettingsChanged()
            {
                lock (Events) Events.Add("line " + RemoteBaudRate + " " + RemoteStopBits);
            }

            public bool Saw(string e)
            {
                lock (Events) return Events.Contains(e);
            }
        }

        readonly Port port = new Port(@"\\.\CNCB7");
        readonly List<byte> received = new List<byte>();
        readonly string aEnd = Path.Combine(ProgramWindow.PairDir, "CNCA7");

        public SerialPortTests()
        {
            // Bytes arrive on another thread, so every access to received takes its lock.
            port.DataReceived += b => { lock (received) received.Add(b); };
            Assert.True(port.Open());
        }

        public void Dispose()
        {
            port.Close();
        }

        [Fact]
        public void BytesFlowBothWays()
        {
            // Zero and 0xFF cover both ends of the byte range.
            byte[] data = { 1, 0xFF, 0xFF, 0, 2 };
            using (Terminal terminal = new Terminal(aEnd))
            {
                terminal.Write(data);
                Wait.Until(() => { lock (received) return received.Count == data.Length; }, "data at B");
                Assert.Equal(data, received);

                port.Write(data, data.Length);
                Assert.Equal(data, terminal.Read(data.Length));
            }
        }

        [Fact]
        public void RemoteSettingsAndModemLinesFollowTheAEnd()
        {
            // Before any terminal opens the A end, the remote side reads as 9600 baud, 8 data
            // bits, no parity and one stop bit, with CTS off.
            Assert.Equal(9600, port.RemoteBaudRate);
            Assert.Equal(8, port.RemoteDataBits);
            Assert.Equal(Parity.None, port.RemoteParity);
            Assert.Equal(StopBits.one, port.RemoteStopBits);
            Assert.False(port.GetModemStatus().Cts);

            using (Terminal terminal = new Terminal(aEnd))
            {
                Wait.Until(() => port.Saw("status TrueTrue TrueTrue"), "DSR and CTS on");
                // stty sets 19200 baud and two stop bits on the A end.
                terminal.Set("19200 cstopb");
                Wait.Until(() => port.RemoteBaudRate == 19200 && port.RemoteStopBits == StopBits.two, "new settings");
                lock (port.Events) Assert.Contains(port.Events, e => e.StartsWith("line 19200"));
                Assert.True(port.GetModemStatus().Dsr);
            }
            // Leaving the using block closes the A end, which drops both lines.
            Wait.Until(() => port.Saw("status TrueTrue FalseFalse"), "DSR and CTS off");
        }

        [Fact]
        public void UnknownPortDoesNotOpen()
        {
            Assert.False(new SerialPort(@"\\.\COM99").Open());
        }
    }
}
