/*
 * Implemented by radios that expose their serial port.
 */
using System.IO.Ports;

namespace URadioServer.Radio
{
	public interface IHasSerialPort
	{
		System.IO.Ports.SerialPort SerialPort { get; }
	}
}
