/*
 * Drives a Windows serial port with overlapped kernel32 I/O and asks the com0com driver to insert
 * escape sequences into the received bytes. Open applies the line settings, sends the insertion
 * request and parses the returned current values without raising hooks, then starts a background
 * thread. That thread waits for received characters, drains them with reads and feeds each byte to
 * receive. receive either raises DataReceived or gathers an insertion that updates the remote
 * settings or modem state and calls the virtual hooks. The receive overlapped block, the insertion
 * buffer and msr are used first by Open and then by the thread. Close stops the wait, joins the
 * thread and frees the unmanaged blocks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using PInvokeSerialPort.Win32PInvoke;

namespace PInvokeSerialPort
{
    /// <summary>
    /// Serial port through kernel32. On a com0com port the paired port's baud rate, line control
    /// and modem lines, and breaks, arrive as insertions in the received data.
    /// </summary>
    public class SerialPort
    {
        // com0com's extended IOCTL_SERIAL_LSRMST_INSERT input (cncext.h): escape, "c0c", options
        private const byte ESCAPE_CHAR = 0xFF;
        private const UInt32 C0CE_INSERT_ENABLE_LSR = 0x1;
        private const UInt32 C0CE_INSERT_ENABLE_MST = 0x2;
        private const UInt32 C0CE_INSERT_ENABLE_RBR = 0x100;
        private const UInt32 C0CE_INSERT_ENABLE_RLC = 0x200;
        private const UInt32 C0CE_INSERT_ENABLE_LSR_BI = 0x400;
        /// <summary>
        /// With this bit set, the driver writes the current values of the enabled insertions into
        /// the IOCTL's output buffer, which Open parses.
        /// </summary>
        private const UInt32 C0CE_INSERT_IOCTL_GET = 0x01000000;

        // Insertions: escape followed by one of these codes and its values
        private const byte SERIAL_LSRMST_ESCAPE = 0;
        private const byte SERIAL_LSRMST_LSR_DATA = 1;
        private const byte SERIAL_LSRMST_LSR_NODATA = 2;
        private const byte SERIAL_LSRMST_MST = 3;
        /// <summary>
        /// An RBR insertion carries a four-byte little-endian baud rate, and an RLC insertion
        /// carries data bits, parity and stop bits, one byte each.
        /// </summary>
        private const byte C0CE_INSERT_RBR = 16;
        private const byte C0CE_INSERT_RLC = 17;
        /// <summary>
        /// Bit of the LSR value that receive reads as a break.
        /// </summary>
        private const byte LSR_BREAK = 0x10;

        private readonly string portName;
        /// <summary>
        /// IntPtr.Zero means closed; Close and Open's failure path rely on this.
        /// </summary>
        private IntPtr hPort = IntPtr.Zero;
        /// <summary>
        /// Unmanaged so the OVERLAPPED blocks keep a fixed address while a call is pending. The
        /// receive block is used by the IOCTL in Open and afterwards only by the receive thread.
        /// </summary>
        private IntPtr ptrRxOv = IntPtr.Zero;
        private IntPtr ptrTxOv = IntPtr.Zero;
        /// <summary>
        /// Four bytes that WaitCommEvent fills with the event mask; the value is never read.
        /// </summary>
        private IntPtr ptrEvents = IntPtr.Zero;
        private readonly ManualResetEvent rxEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent txEvent = new ManualResetEvent(false);
        private Thread rxThread;
        /// <summary>
        /// Cleared by Close on the caller's thread and read by the receive thread, hence volatile.
        /// </summary>
        private volatile bool online = false;
        /// <summary>
        /// Null between insertions; after an escape byte it collects the code and its values.
        /// </summary>
        private List<byte> insertion = null;
        /// <summary>
        /// Last modem status value, kept to work out which lines changed.
        /// </summary>
        private uint msr = 0;

        public SerialPort(string portName)
        {
            this.portName = portName;
        }

        /// <summary>
        /// These are read only in Open, so changes made after Open have no effect on the port.
        /// </summary>
        public int BaudRate { get; set; } = 9600;
        public int DataBits { get; set; } = 8;
        public Parity Parity { get; set; } = Parity.None;
        public StopBits StopBits { get; set; } = StopBits.one;
        public Handshake Handshake { get; set; } = Handshake.None;

        /// <summary>
        /// Line settings of the paired port, known once Open returns
        /// </summary>
        public int RemoteBaudRate { get; private set; }
        public int RemoteDataBits { get; private set; }
        public Parity RemoteParity { get; private set; }
        public StopBits RemoteStopBits { get; private set; }

        /// <summary>
        /// Raised on the receive thread for each data byte
        /// </summary>
        public event Action<byte> DataReceived;

        /// <summary>
        /// Opens the port; false when it can't be opened or set up
        /// </summary>
        public bool Open()
        {
            // Share mode 0 opens the port exclusively, and the overlapped flag means every read,
            // write, wait and IOCTL needs an OVERLAPPED block.
            hPort = Win32Com.CreateFile(portName, Win32Com.GENERIC_READ | Win32Com.GENERIC_WRITE, 0, IntPtr.Zero,
                Win32Com.OPEN_EXISTING, Win32Com.FILE_FLAG_OVERLAPPED, IntPtr.Zero);
            if (hPort == (IntPtr)Win32Com.INVALID_HANDLE_VALUE)
            {
                hPort = IntPtr.Zero;
                return false;
            }
            // Each block carries its own manual-reset event, which GetOverlappedResult waits on.
            ptrRxOv = overlapped(rxEvent);
            ptrTxOv = overlapped(txEvent);
            ptrEvents = Marshal.AllocHGlobal(4);

            // The handshake chooses how RTS and DTR are driven (HsOutput) and which lines hold off
            // transmission
            HsOutput rts = Handshake == Handshake.CtsRts ? HsOutput.Handshake : HsOutput.None;
            // For example, CtsRts sets outCts and puts the handshake value in the two-bit RTS
            // control field, while DTR stays None and the XON/XOFF flags stay off.
            HsOutput dtr = Handshake == Handshake.DsrDtr ? HsOutput.Handshake : HsOutput.None;
            bool xonXoff = Handshake == Handshake.XonXoff;
            DCB dcb = new DCB();
            dcb.Init(Parity != Parity.None, rts == HsOutput.Handshake, dtr == HsOutput.Handshake, (int)dtr, (int)rts, xonXoff, xonXoff);
            dcb.BaudRate = BaudRate;
            dcb.ByteSize = (byte)DataBits;
            // The enum values go into the DCB as numbers, with no translation.
            dcb.Parity = (byte)Parity;
            dcb.StopBits = (byte)StopBits;
            // DC1 and DC3, the usual XON and XOFF characters.
            dcb.XonChar = 0x11;
            dcb.XoffChar = 0x13;
            // Reads return at once with what has arrived
            COMMTIMEOUTS timeouts = new COMMTIMEOUTS();
            // -1 is MAXDWORD. With the other timeouts at zero, a read with nothing buffered
            // returns zero bytes, which ends the drain loop in receiveThread.
            timeouts.ReadIntervalTimeout = -1;

            UInt32 options = C0CE_INSERT_ENABLE_LSR | C0CE_INSERT_ENABLE_MST | C0CE_INSERT_ENABLE_RBR |
                C0CE_INSERT_ENABLE_RLC | C0CE_INSERT_ENABLE_LSR_BI | C0CE_INSERT_IOCTL_GET;
            // The options word is split into little-endian bytes: 0x01000703 becomes 03 07 00 01.
            // The leading escape value is also the byte that receive treats as the start of an
            // insertion.
            byte[] input = { ESCAPE_CHAR, (byte)'c', (byte)'0', (byte)'c', 0,
                (byte)options, (byte)(options >> 8), (byte)(options >> 16), (byte)(options >> 24) };
            byte[] current = new byte[64];
            UInt32 count;
            // Short-circuiting stops at the first failing step. complete waits if the IOCTL is
            // still pending and leaves the returned byte count in count.
            if (!Win32Com.SetCommState(hPort, ref dcb) || !Win32Com.SetCommTimeouts(hPort, ref timeouts) ||
                !Win32Com.SetCommMask(hPort, Win32Com.EV_RXCHAR) ||
                !complete(Win32Com.DeviceIoControl(hPort, Win32Com.IOCTL_SERIAL_LSRMST_INSERT, input, (UInt32)input.Length,
                    current, (UInt32)current.Length, out count, ptrRxOv), ptrRxOv, ref count))
            {
                // rxThread is still null here, so Close only releases the handle and memory.
                Close();
                return false;
            }
            // The current values of the insertions tell the paired port's settings and lines
            for (int i = 0; i < count; i++)
            {
                // notify false keeps the hooks quiet while state is recorded, but a plain data
                // byte would still raise DataReceived.
                receive(current[i], false);
            }

            // Set before the thread starts, so its loop runs at least once.
            online = true;
            rxThread = new Thread(receiveThread);
            // A background thread does not keep the process alive if Close is never called.
            rxThread.IsBackground = true;
            rxThread.Start();
            return true;
        }

        public void Close()
        {
            if (hPort != IntPtr.Zero)
            {
                // Cleared first so the thread leaves its loop once the wait below completes.
                online = false;
                // An empty mask completes the pending WaitCommEvent
                Win32Com.SetCommMask(hPort, 0);
                // Skipped when Close runs on the receive thread itself, for instance from a
                // DataReceived handler, because a thread joining itself never returns.
                if (rxThread != null && rxThread != Thread.CurrentThread)
                {
                    rxThread.Join();
                }
                // Done after the join, so the thread no longer uses the handle or the overlapped
                // blocks being freed.
                Win32Com.CloseHandle(hPort);
                hPort = IntPtr.Zero;
                Marshal.FreeHGlobal(ptrRxOv);
                Marshal.FreeHGlobal(ptrTxOv);
                Marshal.FreeHGlobal(ptrEvents);
            }
        }

        /// <summary>
        /// Blocks until the write has completed; the result and the written count are not returned
        /// to the caller.
        /// </summary>
        public void Write(byte[] data, int count)
        {
            UInt32 written;
            complete(Win32Com.WriteFile(hPort, data, (UInt32)count, out written, ptrTxOv), ptrTxOv, ref written);
        }

        public bool Rts
        {
            set { Win32Com.EscapeCommFunction(hPort, value ? Win32Com.SETRTS : Win32Com.CLRRTS); }
        }

        public bool Dtr
        {
            set { Win32Com.EscapeCommFunction(hPort, value ? Win32Com.SETDTR : Win32Com.CLRDTR); }
        }

        /// <summary>
        /// Reads the current line levels; ModemStatus exposes CTS and DSR from them.
        /// </summary>
        public ModemStatus GetModemStatus()
        {
            UInt32 status;
            Win32Com.GetCommModemStatus(hPort, out status);
            return new ModemStatus(status);
        }

        /// <summary>
        /// Modem lines: mask tells which changed, state their levels
        /// </summary>
        public virtual void OnStatusChange(ModemStatus mask, ModemStatus state)
        {
        }

        /// <summary>
        /// Called on the receive thread for a break insertion, never during Open.
        /// </summary>
        protected virtual void OnBreak()
        {
        }

        /// <summary>
        /// The paired port's baud rate or line control changed
        /// </summary>
        protected virtual void OnLineSettingsChanged()
        {
        }

        /// <summary>
        /// Stores the event's raw handle, so the ManualResetEvent must stay alive for as long as
        /// the block is used. The block is freed in Close.
        /// </summary>
        private static IntPtr overlapped(ManualResetEvent e)
        {
            OVERLAPPED ov = new OVERLAPPED();
            ov.hEvent = e.SafeWaitHandle.DangerousGetHandle();
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(ov));
            Marshal.StructureToPtr(ov, ptr, false);
            return ptr;
        }

        // Waits for an overlapped call that is still pending
        private bool complete(bool ok, IntPtr ov, ref UInt32 count)
        {
            // ERROR_IO_PENDING means the call was queued. GetOverlappedResult with wait true then
            // blocks until it finishes and sets count. Any other failure returns false.
            if (!ok && Marshal.GetLastWin32Error() == Win32Com.ERROR_IO_PENDING)
            {
                ok = Win32Com.GetOverlappedResult(hPort, ov, out count, true);
            }
            return ok;
        }

        private void receiveThread()
        {
            byte[] buffer = new byte[512];
            while (online)
            {
                UInt32 count = 0;
                // Completes when characters arrive, or when Close empties the mask. A failure ends
                // the thread.
                if (!complete(Win32Com.WaitCommEvent(hPort, ptrEvents, ptrRxOv), ptrRxOv, ref count))
                {
                    break;
                }
                // One event can stand for more bytes than the buffer holds, so reads repeat until
                // one returns nothing.
                do
                {
                    count = 0;
                    // After Close the read is skipped and count stays 0, which ends this loop.
                    if (online && !complete(Win32Com.ReadFile(hPort, buffer, (UInt32)buffer.Length, out count, ptrRxOv), ptrRxOv, ref count))
                    {
                        // This leaves only the drain loop; the outer loop then waits again, or
                        // ends if online is false.
                        break;
                    }
                    for (int i = 0; i < count; i++)
                    {
                        receive(buffer[i], true);
                    }
                } while (count > 0);
            }
        }

        // Hands on a data byte, or takes in an insertion
        private void receive(byte b, bool notify)
        {
            if (insertion == null)
            {
                if (b == ESCAPE_CHAR)
                {
                    insertion = new List<byte>();
                }
                else
                {
                    DataReceived?.Invoke(b);
                }
                return;
            }
            insertion.Add(b);
            // The first byte after the escape selects the insertion type and its total length.
            byte code = insertion[0];
            // For example, escape then 3 then 0x31: the list [3, 0x31] reaches length 2 and is
            // handled. An unknown code has length 1 and matches no case, so it is dropped.
            int length = code == SERIAL_LSRMST_LSR_DATA ? 3 : code == SERIAL_LSRMST_LSR_NODATA || code == SERIAL_LSRMST_MST ? 2 :
                code == C0CE_INSERT_RBR ? 5 : code == C0CE_INSERT_RLC ? 4 : 1;
            if (insertion.Count < length)
            {
                return;
            }
            byte[] values = insertion.ToArray();
            insertion = null;
            switch (code)
            {
                case SERIAL_LSRMST_ESCAPE:
                    // An escape followed by 0 stands for a data byte equal to the escape value.
                    DataReceived?.Invoke(ESCAPE_CHAR);
                    break;
                case SERIAL_LSRMST_LSR_DATA:
                case SERIAL_LSRMST_LSR_NODATA:
                    // The break bit is checked for both LSR forms; only the DATA form carries a
                    // data byte as well.
                    if ((values[1] & LSR_BREAK) != 0 && notify)
                    {
                        OnBreak();
                    }
                    if (code == SERIAL_LSRMST_LSR_DATA)
                    {
                        DataReceived?.Invoke(values[2]);
                    }
                    break;
                case SERIAL_LSRMST_MST:
                    // The low bits flag a change (delta CTS 0x01, delta DSR 0x02) of the line four bits up
                    uint changed = ((values[1] ^ msr) | ((uint)values[1] << 4)) & (Win32Com.MS_CTS_ON | Win32Com.MS_DSR_ON);
                    msr = values[1];
                    if (notify)
                    {
                        OnStatusChange(new ModemStatus(changed), new ModemStatus(msr));
                    }
                    break;
                case C0CE_INSERT_RBR:
                    // Bytes 00 C2 01 00 give 0x1C200, which is 115200.
                    RemoteBaudRate = values[1] | (values[2] << 8) | (values[3] << 16) | (values[4] << 24);
                    if (notify)
                    {
                        OnLineSettingsChanged();
                    }
                    break;
                case C0CE_INSERT_RLC:
                    RemoteDataBits = values[1];
                    // The raw bytes are cast straight to the enums.
                    RemoteParity = (Parity)values[2];
                    RemoteStopBits = (StopBits)values[3];
                    if (notify)
                    {
                        OnLineSettingsChanged();
                    }
                    break;
            }
        }
    }
}
