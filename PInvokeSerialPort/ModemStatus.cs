using PInvokeSerialPort.Win32PInvoke;

namespace PInvokeSerialPort
{
    /// <summary>
    /// Levels of the modem status lines, or which of them changed
    /// </summary>
    public struct ModemStatus
    {
        private readonly uint status;

        internal ModemStatus(uint status)
        {
            this.status = status;
        }

        /// <summary>
        /// Clear To Send
        /// </summary>
        public bool Cts
        {
            get { return (status & Win32Com.MS_CTS_ON) != 0; }
        }

        /// <summary>
        /// Data Set Ready
        /// </summary>
        public bool Dsr
        {
            get { return (status & Win32Com.MS_DSR_ON) != 0; }
        }
    }
}
