/*
 * Transport-specific scanner contract: set a name filter, then start; found devices arrive through
 * DeviceDiscovered.
 */
namespace AirconsoleSDK
{
    internal interface AirconsoleDiscovery
    {
        void setNameFilter(string filter);

        bool startDiscovery();

        void stopDiscovery();

        event AirconsoleDiscoveryDelegate DeviceDiscovered;
        event AirconsoleDiscoveryDelegate DeviceLost;
    }
}
