/*
 * Declares the kernel32 serial calls and constants used by SerialPort, and a DCB struct laid out
 * field for field like the Win32 DCB, whose Init packs the flag bits. Every import sets
 * SetLastError, so Marshal.GetLastWin32Error after a call returns that call's error, which is how
 * SerialPort detects ERROR_IO_PENDING.
 */
using System;
using System.Runtime.InteropServices;

namespace PInvokeSerialPort.Win32PInvoke
{
    /// <summary>
    /// Device control block: the line settings of a port (SetCommState)
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DCB
    {
        /// <summary>
        /// Must hold the struct's size, 28 bytes; Init sets it.
        /// </summary>
        internal int DCBlength;
        internal int BaudRate;
        /// <summary>
        /// fBinary (bit 0), fParity, fOutxCtsFlow, fOutxDsrFlow, fDtrControl (bits 4-5),
        /// fDsrSensitivity, fTXContinueOnXoff, fOutX (bit 8), fInX, fErrorChar, fNull,
        /// fRtsControl (bits 12-13), fAbortOnError
        /// </summary>
        internal int PackedValues;
        internal Int16 wReserved;
        internal Int16 XonLim;
        internal Int16 XoffLim;
        internal byte ByteSize;
        internal byte Parity;
        internal byte StopBits;
        internal byte XonChar;
        internal byte XoffChar;
        internal byte ErrorChar;
        internal byte EofChar;
        internal byte EvtChar;
        internal Int16 wReserved1;

        /// <summary>
        /// Example: parity, outCts and rts 2 give 0x0001 | 0x0002 | 0x0004 | 0x2000 = 0x2007. Bit 0
        /// is always set because Windows supports only binary mode.
        /// </summary>
        internal void Init(bool parity, bool outCts, bool outDsr, int dtr, int rts, bool outX, bool inX)
        {
            DCBlength = 28;
            // Masking with 3 keeps the DTR and RTS values inside their two-bit fields.
            PackedValues = 0x0001 | (parity ? 0x0002 : 0) | (outCts ? 0x0004 : 0) | (outDsr ? 0x0008 : 0) |
                ((dtr & 3) << 4) | (outX ? 0x0100 : 0) | (inX ? 0x0200 : 0) | ((rts & 3) << 12);
        }
    }

    /// <summary>
    /// The kernel32 serial calls
    /// </summary>
    internal static class Win32Com
    {
        internal const UInt32 GENERIC_READ = 0x80000000;
        internal const UInt32 GENERIC_WRITE = 0x40000000;
        internal const UInt32 OPEN_EXISTING = 3;
        internal const UInt32 FILE_FLAG_OVERLAPPED = 0x40000000;
        /// <summary>
        /// CreateFile's failure value, compared after a cast to IntPtr.
        /// </summary>
        internal const int INVALID_HANDLE_VALUE = -1;
        /// <summary>
        /// Returned by GetLastWin32Error when an overlapped call was queued rather than finished.
        /// </summary>
        internal const int ERROR_IO_PENDING = 997;

        internal const UInt32 EV_RXCHAR = 0x0001;

        /// <summary>
        /// Function codes for EscapeCommFunction, used by the Rts and Dtr setters.
        /// </summary>
        internal const UInt32 SETRTS = 3;
        internal const UInt32 CLRRTS = 4;
        internal const UInt32 SETDTR = 5;
        internal const UInt32 CLRDTR = 6;

        /// <summary>
        /// Level bits in a modem status word. SerialPort also uses them to mask the MST insertion.
        /// </summary>
        internal const UInt32 MS_CTS_ON = 0x0010;
        internal const UInt32 MS_DSR_ON = 0x0020;

        internal const UInt32 IOCTL_SERIAL_LSRMST_INSERT = 0x001B007C;

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr CreateFile(String lpFileName, UInt32 dwDesiredAccess, UInt32 dwShareMode,
            IntPtr lpSecurityAttributes, UInt32 dwCreationDisposition, UInt32 dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Boolean CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Boolean SetCommState(IntPtr hFile, [In] ref DCB lpDCB);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Boolean SetCommTimeouts(IntPtr hFile, [In] ref COMMTIMEOUTS lpCommTimeouts);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Boolean SetCommMask(IntPtr hFile, UInt32 dwEvtMask);

        /// <summary>
        /// The mask is a raw pointer because an overlapped wait writes it later, so the memory must
        /// stay valid until the wait completes.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Boolean WaitCommEvent(IntPtr hFile, IntPtr lpEvtMask, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Boolean ReadFile(IntPtr hFile, [Out] byte[] lpBuffer, UInt32 nNumberOfBytesToRead,
            out UInt32 nNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Boolean WriteFile(IntPtr fFile, byte[] lpBuffer, UInt32 nNumberOfBytesToWrite,
            out UInt32 lpNumberOfBytesWritten, IntPtr lpOverlapped);

        /// <summary>
        /// With bWait true, this blocks until the operation ends and then reports the transferred
        /// byte count.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Boolean GetOverlappedResult(IntPtr hFile, IntPtr lpOverlapped,
            out UInt32 nNumberOfBytesTransferred, Boolean bWait);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Boolean DeviceIoControl(IntPtr hDevice, UInt32 dwIoControlCode, byte[] lpInBuffer,
            UInt32 nInBufferSize, byte[] lpOutBuffer, UInt32 nOutBufferSize, out UInt32 lpBytesReturned, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Boolean EscapeCommFunction(IntPtr hFile, UInt32 dwFunc);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Boolean GetCommModemStatus(IntPtr hFile, out UInt32 lpModemStat);
    }
}
