/*
 * Finds an Airconsole adapter over Bluetooth LE, connects a session to it, writes one text line,
 * reads one reply and prints the byte counts and battery level. Scanning runs for a fixed three
 * seconds and the first listed device is used. The main thread then blocks on an event until the
 * session either connects or fails to.
 */
using System;
using System.Text;
using System.Threading;
using AirconsoleSDK;

namespace AirconsoleExample
{
    /// <summary>
    /// Scans for adapters, opens a session on the first one found, sends a line and prints what
    /// comes back. Optional argument: a name filter.
    /// </summary>
    class Example
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Airconsole SDK " + Airconsole.SDK_VERSION);

            AirconsoleMgr mgr = Airconsole.Manager;
            mgr.DeviceAdded += device => Console.WriteLine("Found " + device.Name + ": hardware " + device.HardwareVersion +
                ", firmware " + device.FirmwareVersion + ", ports " + device.PortCount);
            // The first argument is passed as the filter, or null when none is given; a false
            // result is reported as having no radio.
            if (!mgr.StartScanning(AirconsoleTransport.TRANSPORT_BTLE, args.Length > 0 ? args[0] : null))
            {
                Console.WriteLine("Cannot scan: no Bluetooth LE radio");
                return;
            }
            Thread.Sleep(3000);
            if (mgr.DeviceList.Count == 0)
            {
                Console.WriteLine("No Airconsole found");
                return;
            }

            AirconsoleSession sess = Airconsole.CreateSession(mgr.DeviceList[0]);
            mgr.StopScanning(AirconsoleTransport.TRANSPORT_BTLE);
            // Set by either the connect handler or the failure handler below, so WaitOne returns
            // on either outcome, and Connected then tells which one it was.
            ManualResetEvent done = new ManualResetEvent(false);
            AirconsoleSessionDelegate print = (s, message) => Console.WriteLine("Session: " + message);
            sess.SessionWillConnect += print;
            sess.SessionDidConnect += print;
            sess.SessionFailedToConnect += print;
            sess.SessionDidDisconnect += print;
            sess.SessionDidOverflow += print;
            sess.SessionLinePropertiesChanged += print;
            sess.SessionModemStatusChanged += print;
            sess.SessionSignaturedChanged += print;
            sess.SessionDidAuthenticate += print;
            sess.SessionDidFailToAuthenticate += print;
            sess.SessionBatteryLevelChanged += print;
            // Registered before Connect is called, so an outcome raised during Connect is not
            // missed.
            sess.SessionDidConnect += (s, message) => done.Set();
            sess.SessionFailedToConnect += (s, message) => done.Set();

            sess.Connect();
            done.WaitOne();
            if (!sess.Connected)
            {
                return;
            }

            byte[] line = Encoding.ASCII.GetBytes("Hello, Airconsole\r\n");
            sess.OutputStream.Write(line, 0, line.Length);
            // Gives the other end a second to answer before the single Read.
            Thread.Sleep(1000);
            byte[] buffer = new byte[1024];
            int count = sess.InputStream.Read(buffer, 0, buffer.Length);
            // TrimEnd drops the line ending and any NUL padding before printing.
            Console.WriteLine("Received: " + Encoding.ASCII.GetString(buffer, 0, count).TrimEnd('\r', '\n', '\0'));
            Console.WriteLine("Sent " + sess.TXByteCount + " bytes, received " + sess.RXByteCount + " bytes, battery " + sess.BatteryLevel + "%");

            sess.Disconnect();
        }
    }
}
