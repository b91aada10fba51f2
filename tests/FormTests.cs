using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AirconsoleSDK;
using BluetoothLEStandIn;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The program's window as its Main creates it, on a UI thread of its own. Message boxes are
    /// closed from a timer, which records their captions.
    /// </summary>
    class ProgramWindow : IDisposable
    {
        /// <summary>
        /// Found by walking up from the test binaries' folder to the one holding Airconsole.sln;
        /// the com0com stub's bin folder is resolved against it.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// Shared by every test: the registry file lives here, and through COM0COM_STANDIN_DIR so
        /// do the pairs' A ends that aEnd in FormTests points at.
        /// </summary>
        public static readonly string PairDir = Path.Combine(Path.GetTempPath(), "airconsole-tests");

        readonly Thread ui;
        /// <summary>
        /// Assigned on the UI thread before shown is signalled, so it is set once the constructor
        /// returns.
        /// </summary>
        public AirconsoleConnectLE.AirconsoleConnectLE Form;
        /// <summary>
        /// Filled by the timer on the UI thread and read from the test thread, hence the locks in
        /// the timer and in Showed.
        /// </summary>
        public readonly List<string> Messages = new List<string>();

        static ProgramWindow()
        {
            // Keep the test registry and the pairs' A ends away from the machine's
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(PairDir, "registry"));
            Environment.SetEnvironmentVariable("COM0COM_STANDIN_DIR", PairDir);
            Directory.CreateDirectory(PairDir);
            // Runs after the environment is set, so the key lands in the redirected registry;
            // ErrorsAreShown points it elsewhere for a while and then restores this folder.
            Register(Path.Combine(Root, "stubs", "com0com", "bin"));
        }

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Precondition: the tests run from somewhere below the folder that holds
            // Airconsole.sln.
            while (!File.Exists(Path.Combine(dir, "Airconsole.sln")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }

        public static void Register(string installDir)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\com0com"))
            {
                key.SetValue("Install_Dir", installDir);
            }
        }

        public ProgramWindow()
        {
            // Set from the window's Shown event, so the constructor returns only once the form is
            // displayed, or fails after 60 seconds.
            ManualResetEvent shown = new ManualResetEvent(false);
            ui = new Thread(() =>
            {
                Form = new AirconsoleConnectLE.AirconsoleConnectLE();
                // A WinForms timer ticks on the UI thread, which keeps pumping messages while a
                // message box's modal loop runs, so it can close such boxes without Invoke.
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (s, e) =>
                {
                    // Every open form other than the main window counts as a message box; ToArray
                    // takes a snapshot because Close removes forms from OpenForms during the loop.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != Form).ToArray())
                    {
                        lock (Messages) Messages.Add(box.Text);
                        box.Close();
                    }
                };
                timer.Start();
                Form.Shown += (s, e) => shown.Set();
                Application.Run(Form);
                // Reached once the window has closed and Application.Run has returned.
                timer.Dispose();
            });
            // WinForms needs a single-threaded apartment on the thread that owns its windows, and
            // the apartment must be set before Start.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(shown.WaitOne(TimeSpan.FromSeconds(60)), "window to open");
        }

        public T Get<T>(string name, Func<Control, T> read)
        {
            // Invoke runs read on the UI thread and blocks until it returns; Controls[name]
            // matches the control's Name among the form's direct children.
            return (T)Form.Invoke(new Func<T>(() => read(Form.Controls[name])));
        }

        public object[] Items(string name)
        {
            // The items are copied on the UI thread, so later changes to the combo box do not
            // reach the returned array.
            return Get(name, c => ((ComboBox)c).Items.Cast<object>().ToArray());
        }

        public void Do(string name, Action<Control> action)
        {
            Form.Invoke(new MethodInvoker(() => action(Form.Controls[name])));
        }

        public void Click(string name)
        {
            // PerformClick runs the Click handlers synchronously inside Invoke, so whatever a
            // handler does before it returns is done when Click returns.
            Do(name, c => ((Button)c).PerformClick());
        }

        public bool Showed(string caption)
        {
            lock (Messages) return Messages.Contains(caption);
        }

        public void Dispose()
        {
            // Closing the main form ends Application.Run, after which the UI thread disposes the
            // timer and finishes for Join.
            Form.Invoke(new MethodInvoker(Form.Close));
            Assert.True(ui.Join(TimeSpan.FromSeconds(60)));
            // The closed window's handlers stay on the SDK's manager: take them off, stop scanning
            AirconsoleMgr mgr = Airconsole.Manager;
            foreach (string e in new[] { "DeviceAdded", "DeviceRemoved" })
            {
                // A field-like event keeps its handlers in a private field of the same name;
                // setting that field to null drops every handler on the shared manager, not only
                // the window's.
                mgr.GetType().GetField(e, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(mgr, null);
            }
            // Leaves the shared manager stopped for the next test's window or scan.
            mgr.StopScanning(AirconsoleTransport.TRANSPORT_BTLE);
        }
    }

    public class FormTests : IDisposable
    {
        /// <summary>
        /// Telnet's IAC, SB and SE bytes and the RFC 2217 COM-PORT-OPTION code, used to build the
        /// sequences the adapter must receive.
        /// </summary>
        const byte IAC = 255, SB = 250, SE = 240, COM_PORT = 44;

        /// <summary>
        /// xUnit creates a new FormTests for every test, so each test gets two new adapters with
        /// new addresses: AC-one with one port, AC-two with two.
        /// </summary>
        readonly Adapter one = new Adapter("AC-one", 1);
        readonly Adapter two = new Adapter("AC-two", 2);
        /// <summary>
        /// Pair 0's A end under PairDir: the tests expect this path to exist while the program has
        /// the pair open, and to be gone once it is closed.
        /// </summary>
        readonly string aEnd = Path.Combine(ProgramWindow.PairDir, "CNCA0");

        public FormTests()
        {
            Radio.Present = true;
            Radio.Add(one);
            Radio.Add(two);
        }

        public void Dispose()
        {
            // Removing an adapter that is already out of range, as ErrorsAreShown leaves AC-one,
            // does nothing to the list; DropLink still drops any links it has.
            Radio.Remove(one);
            Radio.Remove(two);
            // Restores the radio even when ErrorsAreShown failed before switching it back on.
            Radio.Present = true;
            // With the variable unset, setupc list falls back to its default of one pair.
            Environment.SetEnvironmentVariable("COM0COM_STANDIN_PAIRS", null);
        }

        static ProgramWindow Open()
        {
            ProgramWindow window = new ProgramWindow();
            // Three entries are 'Automatic' plus AC-one and AC-two, so both adapters have been
            // heard before the test acts.
            Wait.Until(() => window.Items("cbAirconsole").Length == 3, "adapters listed");
            return window;
        }

        static void Connected(ProgramWindow window, string state)
        {
            // The connect button's text shows the state: 'Disconnect' while connected, 'Connect'
            // otherwise.
            Wait.Until(() => window.Get("bnConnect", c => c.Text) == state, state);
        }

        [Fact]
        public void LoadListsAdaptersAndPairs()
        {
            using (ProgramWindow window = Open())
            {
                Assert.Equal(new object[] { "Automatic", "AC-one", "AC-two" }, window.Items("cbAirconsole"));
                // setupc list reports CNCA0/CNCB0 when COM0COM_STANDIN_PAIRS is unset, and only
                // the A end is offered.
                Assert.Equal(new object[] { "CNCA0" }, window.Items("cbCOMPort"));
                // With 'Automatic' selected there is a single port entry; choosing AC-two, which
                // advertises two ports, lists ports 1 and 2.
                Assert.Single(window.Items("cbPort"));
                window.Do("cbAirconsole", c => ((ComboBox)c).SelectedIndex = 2);
                Assert.Equal(new object[] { "1", "2" }, window.Items("cbPort"));
                Assert.Empty(window.Messages);
            }
        }

        [Fact]
        public void ConnectBridgesThePairToTheAdapter()
        {
            ProgramWindow window = Open();
            using (window)
            {
                // Index 2 is AC-two and cbPort index 1 is port 2, so every check below reads
                // two.Written(2).
                window.Do("cbAirconsole", c => ((ComboBox)c).SelectedIndex = 2);
                window.Do("cbPort", c => ((ComboBox)c).SelectedIndex = 1);
                window.Click("bnConnect");
                Connected(window, "Disconnect");

                // Opening the A end is expected to send RFC 2217 SET-CONTROL (5) with value 8, DTR
                // on, which the first wait looks for.
                using (Terminal terminal = new Terminal(aEnd))
                {
                    // The terminal's DTR and RTS (the A end open) reach the adapter
                    Wait.Until(() => Wait.Contains(two.Written(2), new byte[] { IAC, SB, COM_PORT, 5, 8, IAC, SE }), "DTR on");
                    // Loopback is on by default, so 'hello' reaches port 2 and is echoed back to
                    // the terminal, which the five-byte read checks.
                    terminal.Write(Encoding.ASCII.GetBytes("hello"));
                    Wait.Until(() => Wait.Contains(two.Written(2), Encoding.ASCII.GetBytes("hello")), "data at the adapter");
                    Assert.Equal("hello", Encoding.ASCII.GetString(terminal.Read(5)));

                    terminal.Set("19200");
                    // SET-BAUDRATE (1) carries the rate as four big-endian bytes: 0x00004B00 = 75
                    // × 256 = 19200.
                    Wait.Until(() => Wait.Contains(two.Written(2), new byte[] { IAC, SB, COM_PORT, 1, 0, 0, 0x4B, 0, IAC, SE }), "baud rate");
                }
            }
            // Closing the window ends the session and closes the port
            Assert.False(File.Exists(aEnd));
            // No message box appeared during connect, traffic or shutdown.
            Assert.Empty(window.Messages);
        }

        [Fact]
        public void DisconnectClosesThePortAndResumesScanning()
        {
            using (ProgramWindow window = Open())
            {
                // 'Automatic' stays selected; the later one.DropLink() expects this connection to
                // be on AC-one.
                window.Click("bnConnect");
                Connected(window, "Disconnect");
                Assert.True(File.Exists(aEnd));
                // While connected the adapter list holds a single entry; it returns to three once
                // scanning resumes.
                Assert.Single(window.Items("cbAirconsole"));

                window.Click("bnConnect");
                Connected(window, "Connect");
                Assert.False(File.Exists(aEnd));
                Wait.Until(() => window.Items("cbAirconsole").Length == 3, "scanning again");

                // The adapter dropping the link
                window.Click("bnConnect");
                Connected(window, "Disconnect");
                // The link ends from the adapter's side, so the window must notice the lost
                // session and reset without any click.
                one.DropLink();
                Connected(window, "Connect");
                Wait.Until(() => !File.Exists(aEnd), "port closed");
                Wait.Until(() => window.Items("cbAirconsole").Length == 3, "scanning again");
                Assert.Empty(window.Messages);
            }
        }

        [Fact]
        public void RefreshReloadsThePairs()
        {
            using (ProgramWindow window = Open())
            {
                // Changes what setupc list reports when run from this process; Dispose clears the
                // variable for the next test.
                Environment.SetEnvironmentVariable("COM0COM_STANDIN_PAIRS", "2");
                window.Click("bnRefresh");
                // No wait is needed: Click returns after the Refresh handler has run on the UI
                // thread.
                Assert.Equal(new object[] { "CNCA0", "CNCA1" }, window.Items("cbCOMPort"));

                Environment.SetEnvironmentVariable("COM0COM_STANDIN_PAIRS", "0");
                window.Click("bnRefresh");
                // Zero pairs empties the list and should raise the 'No COM ports Found' box, which
                // the timer closes and records.
                Assert.Empty(window.Items("cbCOMPort"));
                Wait.Until(() => window.Showed("No COM ports Found"), "no pairs message");
            }
        }

        [Fact]
        public void SettingsStartsTheSetupProgram()
        {
            using (ProgramWindow window = Open())
            {
                window.Click("bnSetup");
                // pgrep exits with 0 once any process has setupg.exe in its command line.
                Wait.Until(() => Pgrep("-f setupg.exe") == 0, "setupg to run");
                // With -x the pattern must match the whole command line, so only a setupg.exe
                // started through mono is killed.
                Pgrep("-f -x \"mono.*setupg.exe\"", "pkill");
            }
        }

        static int Pgrep(string args, string command = "pgrep")
        {
            // Runs the command without a shell and waits for it; the exit code is the result.
            using (Process p = Process.Start(new ProcessStartInfo(command, args) { UseShellExecute = false }))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Fact]
        public void ErrorsAreShown()
        {
            // A folder expected to hold no setupc.exe, so the window cannot find com0com; finally
            // puts the stub's folder back whatever happens.
            ProgramWindow.Register(Path.GetTempPath());
            try
            {
                // Created directly rather than through Open, since this window is not expected to
                // list adapters.
                using (ProgramWindow window = new ProgramWindow())
                {
                    Wait.Until(() => window.Showed("com0com Not Found"), "com0com not found");
                }
            }
            finally
            {
                ProgramWindow.Register(Path.Combine(ProgramWindow.Root, "stubs", "com0com", "bin"));
            }

            Radio.Present = false;
            using (ProgramWindow window = new ProgramWindow())
            {
                Wait.Until(() => window.Showed("No Bluetooth LE"), "no radio");
                window.Click("bnConnect");
                Wait.Until(() => window.Showed("No Airconsole selected"), "no adapter");
            }
            Radio.Present = true;

            using (ProgramWindow window = Open())
            {
                // Holds pair 0's B end open, so the program's own attempt to open the pair fails
                // with 'Cannot open COM port'.
                PInvokeSerialPort.SerialPort taken = new PInvokeSerialPort.SerialPort(@"\\.\CNCB0");
                Assert.True(taken.Open());
                window.Click("bnConnect");
                taken.Close();
                Wait.Until(() => window.Showed("Cannot open COM port"), "port in use");
                // Nothing is left connecting: the controls come back
                window.Do("cbAirconsole", c => ((ComboBox)c).SelectedIndex = 1);
                // Enabled and Text are read in one Get, so both come from the same moment on the
                // UI thread.
                Assert.True(window.Get("bnConnect", c => c.Enabled && c.Text == "Connect"));

                // AC-one stays selected but is out of range, so Connect should fail at the
                // Bluetooth step and return the button to 'Connect'.
                Radio.Remove(one);
                window.Click("bnConnect");
                Wait.Until(() => window.Showed("Error connecting to Airconsole"), "failed connect");
                Connected(window, "Connect");
            }
        }
    }
}
