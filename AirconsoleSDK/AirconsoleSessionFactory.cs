/*
 * Creates a session for a device's transport. Only BTLE devices get one; a null device or an IP or
 * BT device yields null.
 */
namespace AirconsoleSDK
{
    class AirconsoleSessionFactory
    {
        public static AirconsoleSession CreateSession(AirconsoleDevice device, int portIndex)
        {
            AirconsoleSession session = null;

            if (device != null)
            {
                // A zero or negative index becomes 1, so CreateSession(device, 0) opens port 1;
                // larger values pass through unchecked.
                if (portIndex <= 0)
                    portIndex = 1;  // ports are numbered starting with 1

                switch (device.Transport)
                {
                    case AirconsoleTransport.TRANSPORT_IP:
                        break;
                    case AirconsoleTransport.TRANSPORT_BT:
                        break;
                    case AirconsoleTransport.TRANSPORT_BTLE:
                        session = new AirconsoleBTLESession(device, portIndex);
                        break;
                }
            }

            return session;
        }

        public static AirconsoleSession CreateSession(AirconsoleDevice device)
        {
            return CreateSession(device, 1);
        }
    }
}
