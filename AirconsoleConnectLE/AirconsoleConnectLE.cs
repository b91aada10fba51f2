using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Management;
using AirconsoleSDK;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Threading;
using PInvokeSerialPort;
using Microsoft.Win32;

namespace AirconsoleConnectLE
{
    public class AirconsoleConnectLE : Form
    {
        // COM0COM install path locations
        private string COM0COM_PATH;
        private string COM0COM_EXE;
        private string COM0COM_SETUP;
        private bool com0comInstalled = false;

        private bool connected = false;
        private bool connecting = false;
        private bool disconnecting = false; 
        SerialPort serialPort;
        private bool scanning = false;

        private AirconsoleMgr mgr;
        private AirconsoleDevice device;
        private AirconsoleSession sess;
        private Stream inputStream;
        private Stream outputStream;
        private Thread airconsoleThread;

        // Locate com0com installation
        private void locateCom0Com()
        {
            // Find install dir
            com0comInstalled = false;
            try
            {
                // A 32-bit installer writes under Wow6432Node on 64-bit Windows, so that key is
                // tried first and the native key second.
                RegistryKey key64 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\com0com");
                if (key64 != null)
                {
                    COM0COM_PATH = (string)key64.GetValue("Install_Dir");
                    key64.Close();
                } else
                {
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\com0com");
                    if (key != null)
                    {
                        COM0COM_PATH = (string)key.GetValue("Install_Dir");
                        key.Close();
                    }
                }
            } catch
            {
                // Ignore
            }

            // check setup exe and set util present
            if ((COM0COM_PATH != null) && (COM0COM_PATH.Length > 0))
            {
                COM0COM_EXE = COM0COM_PATH + "\\setupc.exe";
                COM0COM_SETUP = COM0COM_PATH + "\\setupg.exe";
                // Both utilities are required. setupc lists the ports and setupg is the settings
                // GUI. If either is missing the tool acts as if com0com is not installed.
                com0comInstalled =  File.Exists(COM0COM_EXE) && File.Exists(COM0COM_SETUP);
            }

            if (!com0comInstalled)
            {
                COM0COM_PATH = null;
                COM0COM_EXE = null;
                COM0COM_SETUP = null;
            }
        }

        /// <summary>
        /// Check attached radios for a BTLE compatible one.
        /// </summary>
        /// <returns></returns>
        private static bool hasBTLE()
        {
            // Bluetooth LE radios are enumerated by the BthLEEnum service, so any PnP entity using
            // it counts as an LE-capable radio.
            ManagementObjectSearcher search = new ManagementObjectSearcher(new SelectQuery("SELECT DeviceId FROM Win32_PnPEntity WHERE service='BthLEEnum'"));
            ManagementObjectCollection results = search.Get();
            return (results.Count > 0);
        }

        public class PortPair
        {
            public string portA;
            public string portB;

            public PortPair()
            {
            }
        }
        List<PortPair> COM_PORTS = new List<PortPair>();

        // Return the port name from a com0com setup line
        private string getPortName(string line)
        {
            string result = null;
            Regex regex = new Regex(@"(CNC.*)\s+PortName=(.*)", RegexOptions.IgnoreCase);
            Match match = regex.Match(line);
            if (match.Success)
            {
                string name = match.Groups[1].ToString();
                string portName = match.Groups[2].ToString();
                // A PortName of "-" means the port has no COM name, so the CNC device name from
                // the start of the line is used instead.
                if (portName.Equals("-"))
                {
                    portName = name;
                }
                result = portName;
            }
            return result;
        }

        // load list of com0com virtual com ports
        private List<PortPair> loadComPorts()
        {
            List<PortPair> list = new List<PortPair>();

            // Get list
            string result = executeCommand("list");
            string[] lines = result.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);

            // Scan output for matching lines, process into port pairs
            // setupc lists each pair as two consecutive lines, A then B, so lines are taken two at
            // a time. A trailing odd line is skipped. A pair is dropped unless both lines match.
            for (int i = 0; i < lines.Length - 1; i += 2)
            {
                string portA = getPortName(lines[i]);
                string portB = getPortName(lines[i + 1]);
                if ((portA != null) && (portB != null))
                {
                    PortPair pair = new PortPair();
                    pair.portA = portA;
                    pair.portB = portB;
                    list.Add(pair);
                }
            }
            return (list);
        }

        // Refresh the COM port list from com0com
        // If any port pairs are found, refresh the list with the A port names for display and select the first
        // If no ports are found, warn the user.
        private void refreshCOMList()
        {
            COM_PORTS = new List<PortPair>();
            if (com0comInstalled)
            {
                COM_PORTS = loadComPorts();
                if (COM_PORTS.Count() == 0)
                {
                    MessageBox.Show("No com0com port pairs detected. Please run the com0com setup program to create some", "No COM ports Found");
                }
            }
            else
            {
                MessageBox.Show("Could not locate the com0com installation.\nMake sure you are running as an elevated user and com0com is installed", "com0com Not Found");
            }

            // Update list control
            cbCOMPort.Items.Clear();
            foreach (PortPair pair in COM_PORTS)
            {
                cbCOMPort.Items.Add(pair.portA);
            }
            if (cbCOMPort.Items.Count > 0)
            {
                cbCOMPort.SelectedIndex = 0;
            } else
            {
                cbCOMPort.SelectedIndex = -1;
            }
        }

        // Set up form components
        public AirconsoleConnectLE()
        {
            InitializeComponent();
        }

        List<AirconsoleDevice> devices = new List<AirconsoleDevice>();

        // device found
        public void OnDeviceAdded(AirconsoleDevice device)
        {
            this.Invoke(new MethodInvoker(
                    () =>
                    {
                        // The SDK may report the same device more than once while scanning, so a
                        // device already in the list is not added again.
                        if (!devices.Contains(device))
                        {
                            cbAirconsole.Items.Add(device.Name);
                            devices.Add(device);
                        }
                    }
                ));
        }

        // device removed
        public void OnDeviceRemoved(AirconsoleDevice device)
        {
            this.Invoke(new MethodInvoker(
                    () =>
                    {
                        int index = devices.IndexOf(device);
                        if (index >= 0)
                        {
                            devices.RemoveAt(index);
                            // Item 0 of cbAirconsole is the fixed "Automatic" entry, so device i
                            // in the list sits at combo index i + 1. Removing from both keeps that
                            // offset.
                            cbAirconsole.Items.RemoveAt(index + 1);
                            cbAirconsole.SelectedIndex = 0;
                        }
                    }
                ));
        }

        // Form is loaded. Perform setup
        private void AirconsoleConnectLE_Load(object sender, EventArgs e)
        {
            // Find com0com
            locateCom0Com();

            // Load virtual com ports
            refreshCOMList();

            // Show error if no Bluetooth LE radio detected.
            if (!hasBTLE())
            {
                MessageBox.Show("Could not locate a Bluetooth Low Energy radio.\nAttach a Bluetooth LE compatible radio to your PC before continuing", "No Bluetooth LE");
            }

            // Set up Airconsole list
            cbAirconsole.SelectedIndex = 0;

            // Initialise Airconsole SDK
            mgr = Airconsole.Manager;
            mgr.DeviceAdded += new AirconsoleMgrDelegate(OnDeviceAdded);
            mgr.DeviceRemoved += new AirconsoleMgrDelegate(OnDeviceRemoved);
            scanning = mgr.StartScanning(AirconsoleTransport.TRANSPORT_BTLE, null);

            updateUI();
        }

        // Execute the com0com setup utility with the provided commands
        private string executeCommand(string command)
        {
            // Set up the process
            Process process = new Process()
            {
                StartInfo = new ProcessStartInfo
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    WorkingDirectory = COM0COM_PATH,
                    FileName = COM0COM_EXE,
                    Arguments = command,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                }
            };

            // Execute and wait for process to finish
            process.Start();
            // Standard output is read to the end before waiting. Waiting first could deadlock once
            // the child fills the pipe buffer.
            string result = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            return (result);
        }

        // Update the UI based on stored control and connection state
        private void updateUI()
        {
            cbAirconsole.Enabled = !connected && !connecting; 
            cbPort.Enabled = !connected && !connecting;
            cbCOMPort.Enabled = com0comInstalled && !connected && !connecting;
            // Connect also serves as the Disconnect button, so it stays enabled while connected.
            // It is disabled only while connecting or when nothing can be chosen.
            bnConnect.Enabled = (com0comInstalled && !connecting) && (cbAirconsole.Items.Count > 0);
            bnConnect.Text = !connecting && !connected ? "Connect" : (connecting ? "Connecting" : "Disconnect");
            bnSetup.Enabled = com0comInstalled;
            bnRefresh.Enabled = com0comInstalled && !connected && !connecting;

            // Determine maximum number of Airconsole ports to support
            int maxPortCount = 1;
            if (cbAirconsole.SelectedIndex > 0)
            {
                // Combo index 0 is "Automatic" with no device behind it, so only a real selection
                // (index 1 and up) maps to devices[index - 1]. Automatic offers one port.
                maxPortCount = devices[cbAirconsole.SelectedIndex - 1].PortCount;
            }

            // Update select port number combo as required
            if (cbPort.Items.Count != maxPortCount)
            {
                cbPort.Items.Clear();
                for (int port = 1; port <= maxPortCount; port++)
                {
                    cbPort.Items.Add("" + port);
                }
                cbPort.SelectedIndex = 0;
            }
        }

        // Update the UI using a delegate, for modification from background threads
        private void updateUIFromBackground()
        {
            this.Invoke(new MethodInvoker(
                    () =>
                    {
                        updateUI();
                    }
                ));
        }

        // "Connect/disconnect" button has been pressed
        private void bnConnect_Click(object sender, EventArgs e)
        {
            if (!connected)
            {
                // Not connected, initiate connect action
                connectPressed();
            } else
            {
                // Connected, initiate disconnect action
                disconnectPressed();
            }
        }

        // Called when the user initiates disconnect, so take action
        //   pretty much the same as below
        private void disconnectPressed()
        {
            // Stop connection
            doDisconnect();
        }

        // Called when "connect" is initiated.
        // A selection of COM Port and Airconsole device/port need to be fetched before
        // we can call doConnect
        private void connectPressed()
        {
            // get selected devices and port numbers
       
            AirconsoleDevice device = null;
            int selectedCOMIndex = cbCOMPort.SelectedIndex;

            // might be that we don't have com0com, in which case might be difficult to operate
            if (COM_PORTS.Count > 0)
            {
                // Okay the user must've picked something...
                if ((selectedCOMIndex >= 0) && (selectedCOMIndex < COM_PORTS.Count))
                {
                    // The user picks by the A name, but the program itself opens the B end. The
                    // terminal software is expected to use the A end of the same pair.
                    string comPort = COM_PORTS[selectedCOMIndex].portB;

                    // Get the airconsole device (1st one found or automatic no scan results)
                    if (cbAirconsole.SelectedIndex == 0)
                    {
                        // zero is automatic, choose the first one if enough have been found
                        if (devices.Count > 0)
                            device = devices[0];
                    }
                    else
                    {
                        // airconsole numbered appropriately (lags by one due to 'automatic'
                        device = devices[cbAirconsole.SelectedIndex - 1];
                    }

                    // if we have a device
                    if (device != null)
                    {
                        // get the desired port on that device (lags by one due to item zero)
                        int portIndex = cbPort.SelectedIndex + 1;
                        // The chosen device can report fewer ports than the combo lists. In that
                        // case fall back to port 1 rather than pass an index the device does not
                        // have.
                        if (portIndex > device.PortCount)
                        {
                            portIndex = 1;
                            cbPort.SelectedIndex = 0;
                        }

                        // Execute the connect operation.
                        doConnect(comPort, device, portIndex);
                    } else
                    {
                        MessageBox.Show("No Airconsole detected/selected. Please ensure Bluetooth LE radio is on", "No Airconsole selected");
                    }
                } else
                {
                    MessageBox.Show("Please select a COM port to connect to", "COM Port");
                }
            }
            else
            {
                MessageBox.Show("No COM ports detected. Please run com0com setup to add port pairs", "No COM Port");
            }
        }

        /// <summary>
        /// Open the serial port
        /// </summary>
        /// <param name="comPort"></param>
        /// <returns></returns>
        private bool openSerial(string comPort)
        {
            bool succeeded = false;

            try
            {
                serialPort = new Com0ComSerialPort(this, comPort);
                serialPort.BaudRate = 9600;
                serialPort.DataBits = 8;
                serialPort.Parity = PInvokeSerialPort.Parity.None;
                serialPort.StopBits = PInvokeSerialPort.StopBits.one;
                serialPort.Handshake = PInvokeSerialPort.Handshake.None;
                serialPort.DataReceived += SerialPort_DataReceived;
                succeeded = serialPort.Open();
                // Open can report failure without throwing. The half-created port is closed and
                // cleared, so later code sees serialPort == null.
                if (!succeeded)
                {
                    MessageBox.Show("Error opening COM port", "Cannot open COM port");

                    if (serialPort != null)
                    {
                        try
                        {
                            serialPort.Close();
                        }
                        catch (IOException) {
                            // Ignore erros on close
                        }
                        serialPort = null;
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error opening COM port '" + comPort + "': " + e.Message, "Cannot open COM port");

                if (serialPort != null)
                {
                    try {
                        serialPort.Close();
                    } catch (IOException) {
                        // Ignore erros on close
                    }
                    serialPort = null;
                }
            }

            return (succeeded);
        }

        /// <summary>
        /// Data received from serial port
        /// </summary>
        /// <param name="value"></param>
        private void SerialPort_DataReceived(byte value)
        {
            // Pass on received data to Airconsole
            if (outputStream != null)
            {
                byte[] data = new byte[1];
                data[0] = value;
                // Each byte from the local port is written to Airconsole as a single one-byte
                // write.
                outputStream.Write(data, 0, 1);
            }
        }

        /// <summary>
        /// Convert serial DataBits to Airconsole SDK form
        /// </summary>
        /// <param name="dataBits"></param>
        /// <returns></returns>
        static private DataBits convertDataBits(int dataBits)
        {
            // Only 7 is mapped specially. Every other data-bit count, including 5 and 6, is sent
            // as eight.
            if (dataBits == 7)
            {
                return DataBits.AC_DATABITS_7;
            }
            else
            {
                return DataBits.AC_DATABITS_8;
            }
        }

        /// <summary>
        /// Convert serial Parity to Airconsole SDK form
        /// </summary>
        /// <param name="parity"></param>
        /// <returns></returns>
        static private AirconsoleSDK.Parity convertParity(PInvokeSerialPort.Parity parity)
        {
            switch (parity)
            {
                case PInvokeSerialPort.Parity.None: return AirconsoleSDK.Parity.AC_PARITY_NONE;
                case PInvokeSerialPort.Parity.Odd: return AirconsoleSDK.Parity.AC_PARITY_ODD;
                case PInvokeSerialPort.Parity.Even: return AirconsoleSDK.Parity.AC_PARITY_EVEN;
                case PInvokeSerialPort.Parity.Mark: return AirconsoleSDK.Parity.AC_PARITY_MARK;
                case PInvokeSerialPort.Parity.Space: return AirconsoleSDK.Parity.AC_PARITY_SPACE;
            }

            // Any value not named above falls back to no parity.
            return AirconsoleSDK.Parity.AC_PARITY_NONE;
        }

        /// <summary>
        /// Convert serial StopBits to Airconsole SDK form
        /// </summary>
        /// <param name="stopBits"></param>
        /// <returns></returns>
        static private AirconsoleSDK.StopBits convertStopBits(PInvokeSerialPort.StopBits stopBits)
        {
            switch (stopBits)
            {
                case PInvokeSerialPort.StopBits.one: return AirconsoleSDK.StopBits.AC_STOPBITS_1;
                case PInvokeSerialPort.StopBits.two: return AirconsoleSDK.StopBits.AC_STOPBITS_2;
                case PInvokeSerialPort.StopBits.onePointFive: return AirconsoleSDK.StopBits.AC_STOPBITS_1_5;
            }

            // Any value not named above falls back to one stop bit.
            return AirconsoleSDK.StopBits.AC_STOPBITS_1;
        }

        /// <summary>
        /// Executed when the user initiates connect
        /// </summary>
        /// <param name="comPort"></param>
        /// <param name="device"></param>
        /// <param name="portIndex"></param>
        private void doConnect(string comPort, AirconsoleDevice device, int portIndex)
        {
            disconnecting = false;
            connected = false;
            connecting = true;

            // Open the serial port
            if (openSerial(comPort))
            {
                // Stop scanning if required
                if (scanning)
                {
                    mgr.StopScanning(AirconsoleTransport.TRANSPORT_BTLE);
                    scanning = false;
                }

                // set up the selected device
                this.device = device;
                sess = Airconsole.CreateSession(device, portIndex);
                // The session takes the line settings the remote end of the com0com pair is using,
                // not the local 9600/8N1 set in openSerial. Later changes arrive through
                // OnLineSettingsChanged.
                sess.SetLineParameters(serialPort.RemoteBaudRate, convertDataBits(serialPort.RemoteDataBits),
                    convertParity(serialPort.RemoteParity), convertStopBits(serialPort.RemoteStopBits));

                // connect to events on device
                sess.SessionDidConnect += new AirconsoleSessionDelegate(OnSessionDidConnect);
                sess.SessionFailedToConnect += new AirconsoleSessionDelegate(OnSessionFailedToConnect);
                sess.SessionDidDisconnect += new AirconsoleSessionDelegate(OnSessionDidDisconnect);
                sess.SessionModemStatusChanged += new AirconsoleSessionDelegate(OnSessionModemStatusChanged);
                sess.SessionDidOverflow += new AirconsoleSessionDelegate(OnSessionDidOverflow);

                // Initiate connect process
                connecting = sess.Connect();
                // False means the attempt has already ended, so the session and port are released
                if (!connecting)
                {
                    doDisconnect();
                }

                // update UI
                updateUI();
            }
            else
            {
                // The port could not be opened, so nothing is connecting
                connecting = false;
            }
        }

        /// <summary>
        /// Airconsole reports that the serial port has overflowed
        /// </summary>
        /// <param name="sess"></param>
        /// <param name="message"></param>
        private void OnSessionDidOverflow(AirconsoleSession sess, string message)
        {
            Console.Error.WriteLine("Overflow received");
        }

        /// <summary>
        /// Airconsole reports that the serial port's flow control has changed
        /// </summary>
        /// <param name="sess"></param>
        /// <param name="message"></param>
        private void OnSessionModemStatusChanged(AirconsoleSession sess, string message)
        {
            // Pass on the modem control status
            byte status = sess.MSR;
            // Bit 0x10 is taken as CTS and 0x20 as DSR in the MSR byte. They are mirrored onto the
            // local RTS and DTR so the handshake is crossed over to the terminal side.
            bool cts = (status & 0x10) > 0;
            bool dsr = (status & 0x20) > 0;

            Console.WriteLine("Airconsole modem status changed: " + status + " cts=" + cts + ", dsr=" + dsr);
            if (serialPort != null)
            {
                // assume that any use of modem flow control from Airconsole is always hardware flow control
                serialPort.Rts = cts;
                serialPort.Dtr = dsr;
            }
        }

        /// <summary>
        /// Airconsole session has disconnected, so propagate this (maybe a call back from a disconnect, doesn't hurt)
        /// </summary>
        /// <param name="sess"></param>
        /// <param name="message"></param>
        private void OnSessionDidDisconnect(AirconsoleSession sess, string message)
        {
            connecting = false;
            connected = false;
            // This event can arrive on a thread other than the UI thread, so the UI is updated
            // through Invoke.
            updateUIFromBackground();
            doDisconnect();
        }

        /// <summary>
        /// Airconsole Session failed to completely connect to target device
        /// </summary>
        /// <param name="sess"></param>
        /// <param name="message"></param>
        private void OnSessionFailedToConnect(AirconsoleSession sess, string message)
        {
            connecting = false;
            updateUIFromBackground();
            // A MessageBox shown from a callback thread has no owner window, so it is marshalled
            // onto the UI thread.
            this.Invoke(new MethodInvoker(
                    () =>
                    {
                        MessageBox.Show(message, "Error connecting to Airconsole");
                    }
                ));
            doDisconnect();
        }

        /// <summary>
        /// Airconsole Session has connected
        /// </summary>
        /// <param name="sess"></param>
        /// <param name="message"></param>
        private void OnSessionDidConnect(AirconsoleSession sess, string message)
        {
            connecting = false;
            connected = true;
            updateUIFromBackground();

            // Start reading Airconsole input
            inputStream = sess.InputStream;
            outputStream = sess.OutputStream;
            // Reads from Airconsole block, so they run on their own thread. The thread ends, and
            // calls doDisconnect, once the session is null or no longer connected.
            airconsoleThread = new Thread(airconsoleInputThread);
            airconsoleThread.Start();

            // Set airconsole port control lines to match serial
            if (serialPort != null)
            {
                Console.WriteLine("Setting initial modem status on Airconsole");
                ModemStatus status = serialPort.GetModemStatus();
                // The lines are crossed here too: the local DSR drives the remote DTR and the
                // local CTS drives the remote RTS. This matches the crossing in OnStatusChange.
                sess.SetDTR(status.Dsr);
                sess.SetRTS(status.Cts);
            }
        }

        /// <summary>
        /// Runs on its own thread to service data input from Airconsole. 
        /// All it does is read input and pass bytes to serial port connection
        /// </summary>
        private void airconsoleInputThread()
        {
            const int BUFFER_SIZE = 64;

            // doDisconnect on another thread can set sess and serialPort to null at any time, so
            // each is read once into a local before it is checked and used.
            AirconsoleSession session;
            while (((session = sess) != null) && session.Connected)
            {
                // Each read gets a fresh 64-byte buffer. Only the first count bytes are forwarded,
                // and a read of 0 forwards nothing.
                byte[] data = new byte[BUFFER_SIZE];
                int count = inputStream.Read(data, 0, data.Length);
                SerialPort port = serialPort;
                if ((count > 0) && (port != null))
                {
                    port.Write(data, count);
                }
            }
            doDisconnect();
        }

        /// <summary>
        /// Executed when user clicks the disconnect button
        /// </summary>
        private void doDisconnect()
        {
            // doDisconnect can be reached from the button, the session callbacks, the reader
            // thread and form closing. The flag makes sure the session and port are torn down only
            // once per connection. doConnect clears the flag again.
            if (!disconnecting)
            {
                disconnecting = true;

                // disconnect session if required
                if (sess != null)
                {
                    sess.Disconnect();
                    sess = null;
                }

                // close the serial port if required
                if (serialPort != null)
                {
                    try
                    {
                        serialPort.Close();
                    }
                    catch(IOException)
                    {
                        // Ignore exceptions thrown during close
                    }
                    serialPort = null;
                }
            }

            // Restart scanning if required
            if (!scanning)
            {
                scanning = mgr.StartScanning(AirconsoleTransport.TRANSPORT_BTLE, null);
            }
        }

        // Airconsole device selection changed.
        // Update Port number list to match device choice
        private void cbAirconsole_SelectedIndexChanged(object sender, EventArgs e)
        {
            updateUI();
        }

        // Show the com0com setup util
        private void bnSettings_Click(object sender, EventArgs e)
        {
            if (com0comInstalled)
            {
                Process process = new Process()
                {
                    StartInfo = new ProcessStartInfo
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = false,
                        WorkingDirectory = COM0COM_PATH,
                        FileName = COM0COM_SETUP,
                        Arguments = null,
                        CreateNoWindow = false,
                        WindowStyle = ProcessWindowStyle.Normal
                    }
                };

                // Start the setup utility
                process.Start();
            }
        }

        // Refresh the COM port list on button click
        private void bnRefresh_Click(object sender, EventArgs e)
        {
            refreshCOMList();
        }

        // Window is closing, tidy up.
        private void AirconsoleConnectLE_FormClosing(object sender, FormClosingEventArgs e)
        {
            doDisconnect();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.cbAirconsole = new System.Windows.Forms.ComboBox();
            this.bnConnect = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.cbCOMPort = new System.Windows.Forms.ComboBox();
            this.bnRefresh = new System.Windows.Forms.Button();
            this.bnSetup = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.cbPort = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 26);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(56, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Airconsole";
            // 
            // cbAirconsole
            // 
            this.cbAirconsole.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbAirconsole.FormattingEnabled = true;
            this.cbAirconsole.Items.AddRange(new object[] {
            "Automatic"});
            this.cbAirconsole.Location = new System.Drawing.Point(78, 23);
            this.cbAirconsole.Name = "cbAirconsole";
            this.cbAirconsole.Size = new System.Drawing.Size(158, 21);
            this.cbAirconsole.TabIndex = 1;
            this.cbAirconsole.SelectedIndexChanged += new System.EventHandler(this.cbAirconsole_SelectedIndexChanged);
            // 
            // bnConnect
            // 
            this.bnConnect.Location = new System.Drawing.Point(126, 106);
            this.bnConnect.Name = "bnConnect";
            this.bnConnect.Size = new System.Drawing.Size(153, 23);
            this.bnConnect.TabIndex = 6;
            this.bnConnect.Text = "Connect";
            this.bnConnect.UseVisualStyleBackColor = true;
            this.bnConnect.Click += new System.EventHandler(this.bnConnect_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(15, 64);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(53, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "COM Port";
            // 
            // cbCOMPort
            // 
            this.cbCOMPort.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbCOMPort.FormattingEnabled = true;
            this.cbCOMPort.Location = new System.Drawing.Point(78, 61);
            this.cbCOMPort.Name = "cbCOMPort";
            this.cbCOMPort.Size = new System.Drawing.Size(158, 21);
            this.cbCOMPort.TabIndex = 3;
            // 
            // bnRefresh
            // 
            this.bnRefresh.Location = new System.Drawing.Point(245, 59);
            this.bnRefresh.Name = "bnRefresh";
            this.bnRefresh.Size = new System.Drawing.Size(52, 23);
            this.bnRefresh.TabIndex = 4;
            this.bnRefresh.Text = "refresh";
            this.bnRefresh.UseVisualStyleBackColor = true;
            this.bnRefresh.Click += new System.EventHandler(this.bnRefresh_Click);
            // 
            // bnSetup
            // 
            this.bnSetup.Location = new System.Drawing.Point(303, 59);
            this.bnSetup.Name = "bnSetup";
            this.bnSetup.Size = new System.Drawing.Size(75, 23);
            this.bnSetup.TabIndex = 5;
            this.bnSetup.Text = "Settings";
            this.bnSetup.UseVisualStyleBackColor = true;
            this.bnSetup.Click += new System.EventHandler(this.bnSettings_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(242, 26);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(26, 13);
            this.label3.TabIndex = 12;
            this.label3.Text = "Port";
            // 
            // cbPort
            // 
            this.cbPort.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbPort.FormattingEnabled = true;
            this.cbPort.Location = new System.Drawing.Point(274, 22);
            this.cbPort.Name = "cbPort";
            this.cbPort.Size = new System.Drawing.Size(104, 21);
            this.cbPort.TabIndex = 2;
            // 
            // AirconsoleConnectLE
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(400, 141);
            this.Controls.Add(this.cbPort);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.bnSetup);
            this.Controls.Add(this.bnRefresh);
            this.Controls.Add(this.cbCOMPort);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.bnConnect);
            this.Controls.Add(this.cbAirconsole);
            this.Controls.Add(this.label1);
            this.Name = "AirconsoleConnectLE";
            this.Text = "Airconsole Connect LE";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.AirconsoleConnectLE_FormClosing);
            this.Load += new System.EventHandler(this.AirconsoleConnectLE_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Extend serial port for use with Com0Com port pairs with handshaking breakouts
        /// </summary>
        private class Com0ComSerialPort : SerialPort
        {
            private AirconsoleConnectLE parent;

            public Com0ComSerialPort(AirconsoleConnectLE parent, string comPort) :
                base("\\\\.\\" + comPort)
            {
                this.parent = parent;
            }

            /// <summary>
            /// mask says which lines changed and state gives their new levels. Only DSR and CTS are
            /// forwarded, each onto the other handshake line of the remote.
            /// </summary>
            public override void OnStatusChange(ModemStatus mask, ModemStatus state)
            {
                Console.WriteLine("OnStatusChange");
                // parent.sess is read once, as doDisconnect can clear it meanwhile
                AirconsoleSession sess = parent.sess;

                if (mask.Dsr)
                {
                    Console.WriteLine("DSR changed to: " + state.Dsr);
                    if (sess != null)
                    {
                        sess.SetDTR(state.Dsr);
                    }
                }

                if (mask.Cts)
                {
                    Console.WriteLine("CTS changed to: " + state.Cts);
                    if (sess != null)
                    {
                        sess.SetRTS(state.Cts);
                    }
                }
            }

            /// <summary>
            /// A break seen on the local pair is passed on as a break on the Airconsole serial
            /// line.
            /// </summary>
            protected override void OnBreak()
            {
                Console.WriteLine("Break detected");
                AirconsoleSession sess = parent.sess;
                if (sess != null)
                {
                    sess.SendBreak();
                }
            }

            /// <summary>
            /// Fires when the terminal on the far end of the pair changes baud or framing. The
            /// remote settings are pushed to the session so the Airconsole line follows.
            /// </summary>
            protected override void OnLineSettingsChanged()
            {
                Console.WriteLine("Line settings changed");
                AirconsoleSession sess = parent.sess;
                if (sess != null)
                {
                    sess.SetLineParameters(RemoteBaudRate, convertDataBits(RemoteDataBits),
                    convertParity(RemoteParity), convertStopBits(RemoteStopBits));
                }
            }
        }

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox cbAirconsole;
        private System.Windows.Forms.Button bnConnect;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox cbCOMPort;
        private System.Windows.Forms.Button bnRefresh;
        private System.Windows.Forms.Button bnSetup;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox cbPort;
    }
}
