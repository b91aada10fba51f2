using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace PInvokeSerialPort.Win32PInvoke
{
    #region classes

    [SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")]
    [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Runtime.InteropServices.SafeHandle")]
    [StructLayout(LayoutKind.Sequential)]
    internal struct COMMTIMEOUTS
    {
        /// <summary>
        /// The maximum time allowed to elapse between the arrival of two characters on the communications line, in milliseconds. During a ReadFile operation, the time period begins when the first character is received. If the interval between the arrival of any two characters exceeds this amount, the ReadFile operation is completed and any buffered data is returned. A value of zero indicates that interval time-outs are not used.
        /// A value of MAXDWORD, combined with zero values for both the ReadTotalTimeoutConstant and ReadTotalTimeoutMultiplier members, specifies that the read operation is to return immediately with the characters that have already been received, even if no characters have been received.
        /// </summary>
        internal int ReadIntervalTimeout;
        /// <summary>
        /// The multiplier used to calculate the total time-out period for read operations, in milliseconds. For each read operation, this value is multiplied by the requested number of bytes to be read.
        /// A value of zero indicates that total time-outs are not used for read operations.
        /// </summary>
        internal int ReadTotalTimeoutMultiplier;
        /// <summary>
        /// A constant used to calculate the total time-out period for read operations, in milliseconds. For each read operation, this value is added to the product of the ReadTotalTimeoutMultiplier member and the requested number of bytes.
        /// A value of zero indicates that total time-outs are not used for read operations.
        /// </summary>
        internal int ReadTotalTimeoutConstant;
        /// <summary>
        /// The multiplier used to calculate the total time-out period for write operations, in milliseconds. For each write operation, this value is multiplied by the number of bytes to be written.
        /// A value of zero indicates that total time-outs are not used for write operations.
        /// </summary>
        internal int WriteTotalTimeoutMultiplier;
        /// <summary>
        /// A constant used to calculate the total time-out period for write operations, in milliseconds. For each write operation, this value is added to the product of the WriteTotalTimeoutMultiplier member and the number of bytes to be written.
        /// A value of zero indicates that total time-outs are not used for write operations.
        /// </summary>
        internal int WriteTotalTimeoutConstant;
    }

    [SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")]
    [SuppressMessage("Microsoft.Usage", "CA2235:MarkAllNonSerializableFields")]
    [SuppressMessage("Microsoft.Usage", "CA2240:ImplementISerializableCorrectly")]
    [StructLayout(LayoutKind.Sequential)]
    internal struct OVERLAPPED
    {
        internal UIntPtr Internal;
        internal UIntPtr InternalHigh;
        internal UInt32 Offset;
        internal UInt32 OffsetHigh;
        /// <summary>
        /// Event handle signalled when the overlapped operation completes. It must stay valid until
        /// the I/O finishes.
        /// </summary>
        internal IntPtr hEvent;
    }

    #endregion structs and classes
}
