namespace PInvokeSerialPort
{
    /// <summary>
    /// Available settings for the serial port's CTS_RTS and DSR_DTR lines. Not all lines can be set in any device.
    /// </summary>
    public enum HsOutput
    {
        /// <summary>
        /// Use the port's dedicated CTS and DTR lines to reflect the behaviour of those modem-control signals.  Not available on all devices.
        /// </summary>
        Handshake = 2,
        /// <summary>
        /// Leave the conensponding modem output lines (RTS/DTR) constantly on.  Not available on all devices.
        /// </summary>
        Online = 1,
        /// <summary>
        /// Set this output line to match the corresponding serial port's receive buffer level and RTS hardware flow control's state.  Not available on all devices.
        /// </summary>
        Gate = 3,
        /// <summary>
        /// Output line is not used (but when used for RTS, line is still set to on when the port is opened -- many devices require RTS to be on before they communicate).
        /// </summary>
        None = 0
    }
}
