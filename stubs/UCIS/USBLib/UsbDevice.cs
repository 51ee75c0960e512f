// Part of the stand-in for the UCIS library (the maker's own library), written from URadioServer's call sites.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UCIS.USBLib.Communication
{
	/// <summary>What is known of one USB device.</summary>
	public interface IUsbDeviceRegistry
	{
		int Vid { get; }
		int Pid { get; }
		string InterfaceID { get; }
		string Manufacturer { get; }
		string Name { get; }
		string FullName { get; }
		string SymbolicName { get; }
	}

	/// <summary>
	/// The USB devices present, read from Linux sysfs (/sys/bus/usb/devices/*/idVendor ...); empty where that is missing.
	/// InterfaceID is the sysfs name of the device (its bus-port path, e.g. "1-1.2"), FullName is "manufacturer product",
	/// SymbolicName the device node /dev/bus/usb/BBB/DDD.
	/// </summary>
	public static class UsbDevice
	{
		private const string SysfsDevices = "/sys/bus/usb/devices";

		public static IList<IUsbDeviceRegistry> AllDevices
		{
			get
			{
				List<IUsbDeviceRegistry> devices = new List<IUsbDeviceRegistry>();
				if (!Directory.Exists(SysfsDevices)) return devices;
				foreach (string path in Directory.GetDirectories(SysfsDevices))
				{
					if (File.Exists(Path.Combine(path, "idVendor"))) devices.Add(new SysfsDevice(path));
				}
				return devices;
			}
		}

		private class SysfsDevice : IUsbDeviceRegistry
		{
			public SysfsDevice(string path)
			{
				Vid = int.Parse(Read(path, "idVendor") ?? "0", NumberStyles.HexNumber, CultureInfo.InvariantCulture);
				Pid = int.Parse(Read(path, "idProduct") ?? "0", NumberStyles.HexNumber, CultureInfo.InvariantCulture);
				InterfaceID = Path.GetFileName(path);
				Manufacturer = Read(path, "manufacturer");
				Name = Read(path, "product");
				FullName = ((Manufacturer ?? "") + " " + (Name ?? "")).Trim();
				string bus = Read(path, "busnum"), dev = Read(path, "devnum");
				SymbolicName = bus != null && dev != null ? string.Format("/dev/bus/usb/{0:D3}/{1:D3}", int.Parse(bus), int.Parse(dev)) : path;
			}

			public int Vid { get; private set; }
			public int Pid { get; private set; }
			public string InterfaceID { get; private set; }
			public string Manufacturer { get; private set; }
			public string Name { get; private set; }
			public string FullName { get; private set; }
			public string SymbolicName { get; private set; }

			private static string Read(string path, string attribute)
			{
				try
				{
					return File.ReadAllText(Path.Combine(path, attribute)).Trim();
				}
				catch (Exception)
				{
					return null;
				}
			}
		}
	}
}
