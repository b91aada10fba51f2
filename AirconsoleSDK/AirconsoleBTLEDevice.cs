/*
 * A Bluetooth LE Airconsole device, identified by its 64-bit Bluetooth address. EqualsDevice
 * narrows the base comparison, so two devices match only when both are BTLE devices with the same
 * address.
 */
using System;

namespace AirconsoleSDK
{
    internal class AirconsoleBTLEDevice: AirconsoleAbstractDevice
    {
        private UInt64 address;
        public UInt64 Address
        {
            get { return address; }
        }

        public AirconsoleBTLEDevice(UInt64 address):base(AirconsoleTransport.TRANSPORT_BTLE)
        {
            this.address = address;
        }

        public override bool EqualsDevice(AirconsoleDevice device)
        {
            bool result = base.EqualsDevice(device);
            if (result)
            {
                if (device is AirconsoleBTLEDevice)
                {
                    AirconsoleBTLEDevice btlDevice = (AirconsoleBTLEDevice)device;

                    // The address is the only key beyond the base check, and discovery caches
                    // devices under the same value.
                    result = (this.address == btlDevice.Address);
                }
                else
                {
                    result = false;
                }
            }
            return result;
        }
    }
}
