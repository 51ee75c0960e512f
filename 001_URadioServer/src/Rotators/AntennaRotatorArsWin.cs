/*
 * Turns an antenna rotator over TCP by sending an ASCII "GA:" line with the target bearing. Open
 * only stores the settings. Rotate connects on demand to the configured host and port, reuses the
 * client while it stays connected, and drops it after a failure so the next call reconnects. Close
 * shuts the stream and client and ignores errors.
 */
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace URadioServer
{
    /// <summary>
    /// IPT AntennaRotator control interface
    /// </summary>
    internal class AntennaRotatorArsWin : IAntennaRotator
    {
        private ReceiverManager manager;
        private TcpClient _TCPClient;
        private ISettingsCollection configuration;

        public AntennaRotatorArsWin(ReceiverManager m, ISettingsCollection c)
        {
            manager = m;
            Open(c);
        }

        public void Open(ISettingsCollection config)
        {
            configuration = config;             
        }

        public void Close()
        {
            if (this._TCPClient != null)
            {
                try
                {
                    _TCPClient.GetStream().Close();
                }
                catch {}
                try
                {
                    _TCPClient.Close();
                }
                catch { }
                this._TCPClient = null;
            }
        }

        /// <summary>
        /// Accepts 0 to 360 inclusive and returns true once the line is written, without waiting
        /// for a reply.
        /// </summary>
        public bool Rotate(int value)
        {
            if (value < 0 || value > 360)
                return false;

            try
            {
                if (_TCPClient == null || !_TCPClient.Connected)
                {
                    _TCPClient = new TcpClient();
                    // The host defaults to localhost, but the port has no default; a missing or
                    // non-numeric value throws, and Rotate returns false.
                    _TCPClient.Connect(configuration.GetItem("Antenna.Rotator.Host", "localhost"), int.Parse(configuration["Antenna.Rotator.Port"]));
                    if (!_TCPClient.Connected)
                    {
                        _TCPClient = null;
                        return false;
                    }
                }

                NetworkStream strm = _TCPClient.GetStream();

                // AutoFlush sends the CRLF-terminated line at once, e.g. 90 becomes "GA:90"; the
                // writer is not disposed, since that would also close the network stream.
                StreamWriter writer = new StreamWriter(strm, System.Text.Encoding.ASCII);
                writer.NewLine = "\r\n";
                writer.AutoFlush = true;

                writer.WriteLine("GA:" + value.ToString());
                
                return true;
            }
            catch
            {
                // A client that is still connected is kept for the next call.
                if (_TCPClient != null && !_TCPClient.Connected)
                {
                    _TCPClient.Close();
                    _TCPClient = null;
                }
                return false;
            } 
        }
    }
}
