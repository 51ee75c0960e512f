/*
 * Turns an antenna rotator over a 9600-baud serial line by writing one W command with the
 * requested azimuth and an elevation read once from the settings. Rotate reads no reply, so true
 * only means the line was written.
 */
using System.IO.Ports;
using System.Text;

namespace URadioServer
{
    internal class AntennaRotatorYaesuGS232 : IAntennaRotator
    {
        private ReceiverManager manager;

        public AntennaRotatorYaesuGS232(ReceiverManager m, ISettingsCollection c)
        {
            manager = m;
            Open(c);
        }

        private SerialPort _comPort;
        private int elevation;          // Always fixed in this version

        public void Open(ISettingsCollection config)
        {
            _comPort = new SerialPort();
            if (_comPort.IsOpen)
                _comPort.Close();

            _comPort.PortName = config.GetItem("Antenna.Rotator.ComPort", "");
            _comPort.BaudRate = 9600;
            _comPort.DataBits = 8;
            _comPort.Handshake = Handshake.None;
            _comPort.DtrEnable = false;
            _comPort.RtsEnable = false;
            _comPort.Parity = Parity.None;
            _comPort.ReadBufferSize = 32;
            _comPort.WriteBufferSize = 16;
            _comPort.Encoding = Encoding.ASCII;
            _comPort.StopBits = StopBits.One;
            _comPort.WriteTimeout = 100;
            _comPort.ReadTimeout = 1000;
            _comPort.NewLine = "\r\n";
            
            _comPort.Open();

            // Defaults to 0 when Antenna.Rotator.Elevation is absent; a non-numeric value makes
            // int.Parse throw.
            elevation = int.Parse(config.GetItem("Antenna.Rotator.Elevation", "0"));
        }

        public void Close()
        {
            _comPort.Close();
        }

        public bool Rotate(int value)
        {
            if (value < 0 || value > 360)
                return false;

            try
            {
                _comPort.DiscardInBuffer();
                // Both numbers are zero-padded to three digits and the line ends in CRLF, so
                // azimuth 90 with elevation 0 sends "W090 000".
                _comPort.WriteLine(string.Format("W{0:D3} {1:D3}", value, elevation));
                return true;
            }
            catch
            {
                // Write errors, including the 100 ms write timeout, give false.
                return false;
            }
        }
    }
}
