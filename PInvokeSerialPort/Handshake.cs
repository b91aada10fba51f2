namespace PInvokeSerialPort
{
    /// <summary>
    /// Available handshake (flow control) settings
    /// </summary>
    public enum Handshake
    {
        /// <summary>
        /// No handshaking
        /// </summary>
        None = 0,
        /// <summary>
        /// Software flow control using XON/XOFF characters
        /// </summary>
        XonXoff = 1,
        /// <summary>
        /// Hardware flow control using the CTS and RTS lines
        /// </summary>
        CtsRts = 2,
        /// <summary>
        /// Hardware flow control using the DSR and DTR lines
        /// </summary>
        DsrDtr = 3
    }
}
