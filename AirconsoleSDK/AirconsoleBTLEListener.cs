/*
 * Callbacks through which a BTLE connection reports data, overflow, disconnect, battery level and
 * connect errors to a session.
 */
namespace AirconsoleSDK
{
    internal interface AirconsoleBTLEListener
    {
        void overflowReceived();

        void dataReceived(byte[] data);

        void disconnected();

        void batteryLevelReceived(int batteryLevel);

        void connectError(string error);
    }
}
