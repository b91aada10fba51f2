/*
 * Byte codes of the Telnet COM Port Control option (RFC 2217), grouped by the subcommand whose
 * payload they fill. The same number means different things in different groups: 1 is SET_BAUDRATE
 * as a subcommand, but also PARITY_NONE, STOP_1 and FLOW_NONE as values.
 */
namespace AirconsoleSDK
{
    static class RFC2217
    {
        // RFC2217 Messages
        public const byte TELOPT_COM_PORT_SIGNATURE = 0;
        /// <summary>
        /// Subcommand codes sent from client to server, continuing after SIGNATURE at 0.
        /// </summary>
        public const byte TELOPT_COM_PORT_SET_BAUDRATE = 1;
        public const byte TELOPT_COM_PORT_SET_DATASIZE = 2;
        public const byte TELOPT_COM_PORT_SET_PARITY = 3;
        public const byte TELOPT_COM_PORT_SET_STOPSIZE = 4;
        public const byte TELOPT_COM_PORT_SET_CONTROL = 5;
        public const byte TELOPT_COM_PORT_NOTIFY_LINESTATE = 6;
        public const byte TELOPT_COM_PORT_NOTIFY_MODEMSTATE = 7;
        public const byte TELOPT_COM_PORT_FLOWCONTROL_SUSPEND = 8;
        public const byte TELOPT_COM_PORT_FLOWCONTROL_RESUME = 9;
        public const byte TELOPT_COM_PORT_SET_LINESTATE_MASK = 10;
        public const byte TELOPT_COM_PORT_SET_MODEMSTATE_MASK = 11;
        public const byte TELOPT_COM_PORT_PURGE_DATA = 12;

        /// <summary>
        /// Added to a subcommand code to form the server's reply code, so a baud-rate reply uses 1
        /// + 100 = 101.
        /// </summary>
        public const byte TELOPT_COM_PORT_SERVER_PREFIX = 100;

        /// <summary>
        /// Data size values are the literal number of bits per character.
        /// </summary>
        public const byte TELOPT_COM_PORT_DATASIZE5 = 5;
        public const byte TELOPT_COM_PORT_DATASIZE6 = 6;
        public const byte TELOPT_COM_PORT_DATASIZE7 = 7;
        public const byte TELOPT_COM_PORT_DATASIZE8 = 8;

        public const byte TELOPT_COM_PORT_PARITY_NONE = 1;
        public const byte TELOPT_COM_PORT_PARITY_ODD = 2;
        public const byte TELOPT_COM_PORT_PARITY_EVEN = 3;
        public const byte TELOPT_COM_PORT_PARITY_MARK = 4;
        public const byte TELOPT_COM_PORT_PARITY_SPACE = 5;

        public const byte TELOPT_COM_PORT_STOP_1 = 1;
        public const byte TELOPT_COM_PORT_STOP_2 = 2;
        /// <summary>
        /// STOP_15 is coded 3, after the one- and two-bit values.
        /// </summary>
        public const byte TELOPT_COM_PORT_STOP_15 = 3;

        /// <summary>
        /// SET_CONTROL values: break, DTR and RTS each use a query, on and off triple.
        /// </summary>
        public const byte TELOPT_COM_PORT_BREAK_QUERY = 4;
        public const byte TELOPT_COM_PORT_BREAK_ON = 5;
        public const byte TELOPT_COM_PORT_BREAK_OFF = 6;

        public const byte TELOPT_COM_PORT_DTR_QUERY = 7;
        public const byte TELOPT_COM_PORT_DTR_ON = 8;
        public const byte TELOPT_COM_PORT_DTR_OFF = 9;

        public const byte TELOPT_COM_PORT_RTS_QUERY = 10;
        public const byte TELOPT_COM_PORT_RTS_ON = 11;
        public const byte TELOPT_COM_PORT_RTS_OFF = 12;

        /// <summary>
        /// Flow values also go in SET_CONTROL; 0 queries, 1 to 3 set outbound flow, and 17 and 19
        /// select hardware flow on DCD or DSR.
        /// </summary>
        public const byte TELOPT_COM_PORT_FLOW_QUERY = 0;
        public const byte TELOPT_COM_PORT_FLOW_NONE = 1;
        public const byte TELOPT_COM_PORT_FLOW_SOFTWARE = 2;
        public const byte TELOPT_COM_PORT_FLOW_HARDWARE = 3;
        public const byte TELOPT_COM_PORT_FLOW_HARDWARE_DCD = 17;
        public const byte TELOPT_COM_PORT_FLOW_HARDWARE_DSR = 19;

        /// <summary>
        /// Bit masks for the modem-state byte: the upper four bits are current line levels, and the
        /// lower four flag changes. DSR plus CTS reads 32 + 16 = 48.
        /// </summary>
        public const byte TELOPT_COM_PORT_MODEM_DCD = 128;
        public const byte TELOPT_COM_PORT_MODEM_RI = 64;
        public const byte TELOPT_COM_PORT_MODEM_DSR = 32;
        public const byte TELOPT_COM_PORT_MODEM_CTS = 16;
        public const byte TELOPT_COM_PORT_MODEM_DDCD =   8;
        public const byte TELOPT_COM_PORT_MODEM_DRI =    4;
        public const byte TELOPT_COM_PORT_MODEM_DDSR =   2;
        public const byte TELOPT_COM_PORT_MODEM_DCTS =   1;

        /// <summary>
        /// PURGE_DATA arguments; RXTX equals RX | TX (1 | 2 = 3).
        /// </summary>
        public const byte TELOPT_COM_PORT_PURGE_RX = 1;
        public const byte TELOPT_COM_PORT_PURGE_TX = 2;
        public const byte TELOPT_COM_PORT_PURGE_RXTX = 3;
    }
}
