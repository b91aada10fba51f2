namespace PInvokeSerialPort
{
    /// <summary>
    /// Available parity check settings
    /// </summary>
    public enum Parity
    {
        /// <summary>
        /// No parity check is performed, and no parity bit is transmitted.  Default
        /// </summary>
        None,
        /// <summary>
        /// Odd parity check
        /// </summary>
        Odd,
        /// <summary>
        /// Even parity check
        /// </summary>
        Even,
        /// <summary>
        /// Mark parity check (the parity bit is always transmitted as a 1)
        /// </summary>
        Mark,
        /// <summary>
        /// Space parity check (the parity bit is always transmitted as a 0)
        /// </summary>
        Space
    }
}
