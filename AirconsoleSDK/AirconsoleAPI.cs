using System;
using System.Collections.Generic;

namespace AirconsoleSDK {
	/// <summary>
	/// Transport kinds; only TRANSPORT_BTLE has discovery and sessions in this library.
	/// </summary>
	public enum AirconsoleTransport {
		TRANSPORT_IP,
		TRANSPORT_BT,
		TRANSPORT_BTLE
	}

	public enum DataBits {
		AC_DATABITS_7,
		AC_DATABITS_8
	}

	public enum Parity {
		AC_PARITY_NONE,
		AC_PARITY_ODD,
		AC_PARITY_EVEN,
		AC_PARITY_MARK,
		AC_PARITY_SPACE
	}

	public enum StopBits {
		AC_STOPBITS_1,
		AC_STOPBITS_2,
		AC_STOPBITS_1_5
	}

	public enum FlowControl {
		AC_FLOW_NONE,
		AC_FLOW_SOFTWARE,
		AC_FLOW_HARDWARE,
		AC_FLOW_HARDWARE_DSR
	}

	//
	// Connection
	//
	// Session: Connect, ConnectionStatusChanged etc.
	//
	public delegate void AirconsoleSessionDelegate(AirconsoleSession sess, String message);
	/// <summary>
	/// Serial session to one port of a device; events report connection, line and authentication
	/// changes along with a message.
	/// </summary>
	public interface AirconsoleSession {
		event AirconsoleSessionDelegate SessionWillConnect;
		event AirconsoleSessionDelegate SessionDidConnect;
        event AirconsoleSessionDelegate SessionFailedToConnect;
		event AirconsoleSessionDelegate SessionDidDisconnect;
		event AirconsoleSessionDelegate SessionDidOverflow;
		event AirconsoleSessionDelegate SessionLinePropertiesChanged;
		event AirconsoleSessionDelegate SessionModemStatusChanged;
		event AirconsoleSessionDelegate SessionSignaturedChanged;
		event AirconsoleSessionDelegate SessionDidAuthenticate;
		event AirconsoleSessionDelegate SessionDidFailToAuthenticate;
		event AirconsoleSessionDelegate SessionBatteryLevelChanged;

		/// <summary>
		/// Result and failure reporting follow the session implementation; SessionFailedToConnect
		/// carries the reason.
		/// </summary>
		bool Connect();
		void Disconnect();

		bool Connected { get; }
		bool Connecting { get; }
		bool Authenticated { get; }

		System.IO.Stream InputStream { get; }
		System.IO.Stream OutputStream { get; }


		//
		// Line parameters
		//
		void SetLineParameters(int baudRate, DataBits dataBits, Parity parity, StopBits stopBits);
		void SetFlowControl(FlowControl flowControl);
		void SendBreak();
		void SetDTR(Boolean enabled);
		void SetRTS(Boolean enabled);
		void Flush();

		//
		// Access to current parameters and statistics
		//
		int BaudRate { get; }
		DataBits DataBits { get; }
		Parity Parity { get; }
		StopBits StopBits { get; }
		FlowControl FlowControl { get; }
		Boolean DTR { get; }
		Boolean RTS { get; }

		int TXByteCount { get; }
		int RXByteCount { get; }

		/// <summary>
		/// Modem status register byte and its previous value, useful for spotting signal changes.
		/// </summary>
		byte MSR { get; }
		byte PrevMSR { get; }

		//
		// serial port signature
		//
		String Signature { get; }

        // device battery level
        int BatteryLevel { get; }

		//
		// Authentication
		//
		void SetCredentials(String user, byte[] data);
	};

	//
	// Device Discovery Protocol
	//
	// Airconsole: AirConsoleMgr
	public delegate void AirconsoleMgrDelegate(AirconsoleDevice device);
	/// <summary>
	/// Entry point for scanning and for the list of found devices.
	/// </summary>
	public interface AirconsoleMgr {
		// Start scanning for devices
		bool StartScanning(AirconsoleTransport transport, string filter);

		// Stop scanning for devices
		void StopScanning(AirconsoleTransport transport);

		// Access to discovered devices
		// a copy of device list is returned
		List<AirconsoleDevice> DeviceList { get; }

		// AirconsoleMgr: Device ADDED/REMOVED event
		event AirconsoleMgrDelegate DeviceAdded;
		event AirconsoleMgrDelegate DeviceRemoved;
	};

	// An Airconsole device
	public delegate void AirconsoleDiscoveryDelegate(AirconsoleDevice device);
	/// <summary>
	/// EqualsDevice, not Equals, decides whether two objects stand for the same physical device.
	/// </summary>
	public interface AirconsoleDevice
	{
	    AirconsoleTransport Transport { get; }

		// Friendly named of the device
		string Name { get; }

		// Hardware version
		string HardwareVersion { get; }

		// Firmware version
		string FirmwareVersion { get; }

		// Number of supported ports on device
		int PortCount { get; }

        // check equality between devices
        bool EqualsDevice(AirconsoleDevice other);
	}
}
