namespace PInvokeSerialPort
{
    /// <summary>
    /// Available stop bits settings.  If the hardware supports it, opening the serial port with onePointFive stop bits defined will fall back to two stop bits
    /// </summary>
    public enum StopBits
    {
        /// <summary>
        /// One stop bit (default)
        /// </summary>
        one,
        /// <summary>
        /// 1.5 stop bits (if the hardware supports it; otherwise, defaults to two stop bits)
        /// </summary>
        onePointFive,
        /// <summary>
        /// Two stop bits
        /// </summary>
        two
    }
}
