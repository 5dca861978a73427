// Stand-in for Windows' WMI (System.Management), which Linux lacks: it answers only the
// Win32_SerialPort query of GetStmSerialPort, from the serial devices listed in /sys/class/tty.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
	public class ManagementBaseObject
	{
		Dictionary<string, object> properties = new Dictionary<string, object>();

		public ManagementBaseObject(string deviceID, string caption)
		{
			properties["DeviceID"] = deviceID;
			properties["Caption"] = caption;
		}

		public object this[string propertyName]
		{
			get { return properties[propertyName]; }
		}
	}

	public class ManagementObjectSearcher
	{
		string query;

		public ManagementObjectSearcher(string queryString)
		{
			query = queryString;
		}

		// One object for each tty whose device has a USB interface name: DeviceID /dev/<entry>, Caption that name
		public List<ManagementBaseObject> Get()
		{
			// Only the query's ending is checked; unlike WMI, any WHERE clause or property list is
			// ignored.
			if (!query.EndsWith("Win32_SerialPort", StringComparison.OrdinalIgnoreCase))
				throw new NotSupportedException("Only Win32_SerialPort is served: " + query);
			List<ManagementBaseObject> devices = new List<ManagementBaseObject>();
			if (!Directory.Exists("/sys/class/tty"))
				return devices;
			foreach (string entry in Directory.GetFileSystemEntries("/sys/class/tty"))
			{
				string interfaceFile = Path.Combine(entry, "device", "interface");
				if (File.Exists(interfaceFile))
					devices.Add(new ManagementBaseObject("/dev/" + Path.GetFileName(entry), File.ReadAllText(interfaceFile).Trim()));
			}
			return devices;
		}
	}
}
