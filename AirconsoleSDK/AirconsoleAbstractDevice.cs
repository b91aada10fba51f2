using System;

namespace AirconsoleSDK
{
    /// <summary>
    /// Common base class for the devices found on a transport
    /// </summary>
    /// 
    internal abstract class AirconsoleAbstractDevice : AirconsoleDevice
    {
        private AirconsoleTransport transport;
        private string name;
        private string hardware;
        private string firmware;
        private int portCount;

        /// <summary>
        /// The transport the device was found on
        /// </summary>
        public AirconsoleTransport Transport
        {
            get { return transport; }
        }
        /// <summary>
        /// Name of the device
        /// </summary>
        /// <remarks>
        /// Default constructor will set the name to an empty string
        /// </remarks>
        public string Name
        {
            get{ return name; }
        }
        /// <summary>
        /// Get the hardware version of the device
        /// </summary>
        public string HardwareVersion
        {
            get { return hardware; }
        }
        /// <summary>
        /// Get the firmware version of the device
        /// </summary>
        public string FirmwareVersion
        {
            get { return firmware; }
        }
        /// <summary>
        /// Number of independent ports on the device
        /// </summary>
        /// <remarks>
        /// Default constructor will set the port count to 1
        /// </remarks>
        public int PortCount
        {
            get { return portCount; }
        }

        /// <summary>
        /// Provide a constructor that can be called by subclasses
        /// </summary>
        public AirconsoleAbstractDevice(AirconsoleTransport transport)
        {
            //Set the local state so the child class doesn't need to access the variables
            this.transport = transport;
            // Starting every string at "" rather than null lets EqualsDevice and the update
            // methods call Equals on these fields directly. The update methods refuse null, so the
            // fields stay non-null afterwards.
            this.name = "";
            this.hardware = "";
            this.firmware = "";
            this.portCount = 1;
        }

        /// <summary>
        /// Two devices match only when transport, name, both versions and port count all agree. Any
        /// device not derived from this base never matches, even if its values are the same.
        /// </summary>
        public virtual bool EqualsDevice(AirconsoleDevice device)
        {
            if (device is AirconsoleAbstractDevice)
            {
                AirconsoleAbstractDevice airconsoleDevice = (AirconsoleAbstractDevice)device;
                return (transport.Equals(airconsoleDevice.Transport) &&
                        name.Equals(airconsoleDevice.Name) &&
                        hardware.Equals(airconsoleDevice.HardwareVersion) &&
                        firmware.Equals(airconsoleDevice.FirmwareVersion) &&
                        portCount == airconsoleDevice.PortCount);
            }

            // Returns false for null too, since the type test fails on null.
            return false;
        }

        public bool updateName(String name)
        {
            bool ret = false;
            // A null name is ignored and reports no change. The result is true only when the
            // stored value really changed, so callers can tell whether a new report altered the
            // device.
            if (name != null && !this.name.Equals(name))
            {
                this.name = name;
                ret = true;
            }
            return ret;
        }
        public bool updateHardware(String hardware)
        {
            bool ret = false;
            // Same rule as the name: null is ignored and true means the value changed.
            if (hardware != null && !this.hardware.Equals(hardware))
            {
                this.hardware = hardware;
                ret = true;
            }
            return ret;
        }
        public bool updateFirmware(String firmware)
        {
            bool ret = false;
            if (firmware != null && !this.firmware.Equals(firmware))
            {
                this.firmware = firmware;
                ret = true;
            }
            return ret;
        }
        public bool updatePortCount(int portCount)
        {
            bool ret = false;
            // Any int is stored as given, with no range check; true means the count changed, e.g.
            // 1 to 2 gives true and 2 to 2 gives false.
            if(this.portCount != portCount) {
                this.portCount = portCount;
                ret = true;
            }
            return ret;
        }
    }
}
