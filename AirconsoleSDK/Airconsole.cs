using Windows.Storage.Streams;

namespace AirconsoleSDK
{
    /// <summary>
    /// Airconsole class that provides name space for Airconsole SDK
    /// E.g. Airconsole.SDK_VERSION
    /// </summary>
    /// 
    public class Airconsole
    {
        /// <summary>
        /// The version of the Airconsole Software Development Toolkit
        /// </summary>
        /// <remarks>
        /// The version is in the format MAJOR.MINOR.REVISION
        /// </remarks>
        public static string SDK_VERSION
        {
            get
            {
                return "1.0.0";
            }
        }
        /// <summary>
        /// Airconsole Manager to provide a top level interface for device discovery
        /// </summary>
        public static AirconsoleMgr Manager
        {
            // A single manager is created when the class is first used, so every call returns that
            // same instance.
            get { return mgr; }
        }

        /// <summary>
        /// Create an airconsole session for a given device
        /// </summary>
        public static AirconsoleSession CreateSession(AirconsoleDevice device, int portIndex)
        {
            // The port index is handed to the factory as given; this method does no range check of
            // its own.
            return AirconsoleSessionFactory.CreateSession(device, portIndex);
        }
        /// <summary>
        /// Create an airconsole session for a given device on port 0
        /// </summary>
        public static AirconsoleSession CreateSession(AirconsoleDevice device)
        {
            // This overload picks no port itself and relies on the factory's one-argument form for
            // the port 0 default.
            return AirconsoleSessionFactory.CreateSession(device);
        }

        // private
        private static AirconsoleMgr mgr = new AirconsoleManager();
    }
}
