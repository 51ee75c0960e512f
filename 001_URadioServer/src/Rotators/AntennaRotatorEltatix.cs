/*
 * Turns an antenna rotator over a 115200-baud serial line. Rotate writes a target command and
 * hands off to a pool thread that reads progress lines until the controller reports completion. A
 * flag set with Interlocked allows only one rotation in flight: Rotate returns false while it is
 * set, and the background reader clears it when it finishes or fails. Each reported position, and
 * the target on completion, is passed to the ReceiverManager as an ANT_ROT message with a VALUE
 * argument.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace URadioServer
{
    /// <summary>
    /// Antenna Link Mk III AMR Microcontroller interface.
    /// </summary>
    internal class AntennaRotatorEltatix : IAntennaRotator
    {
        private ReceiverManager manager;
        /// <summary>
        /// 0 when idle, 1 while a rotation waits for its final reply.
        /// </summary>
        private int isLocked;

        public AntennaRotatorEltatix(ReceiverManager m, ISettingsCollection c)
        {
            manager = m;
            Open(c);
        }

        private SerialPort _comPort;

        public void Open(ISettingsCollection config)
        {
            _comPort = new SerialPort();
            if (_comPort.IsOpen)
                _comPort.Close();

            _comPort.PortName = config.GetItem("Antenna.Rotator.ComPort", "");
            _comPort.BaudRate = 115200;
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
            // Replies end with CR; ReadLine waits up to ReadTimeout, one second, for each line.
            _comPort.NewLine = "\r";
            _comPort.Open();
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
                // Exchange sets the flag and returns its old value, so of two concurrent calls
                // only one sees 0.
                int lockResult = Interlocked.Exchange(ref isLocked, 1);
                if (lockResult != 0)
                    return false;

                // Drops stale input so earlier replies are not read as answers to this command.
                _comPort.DiscardInBuffer();
                // The bearing is zero-padded to three digits, e.g. 45 is sent as "T=045".
                _comPort.WriteLine("T=" + value.ToString("000"));
                // Set before the reader starts, so completion reports this request's bearing.
                target = value;
                UCIS.UThreadPool.RunCall(waitResult, null);
                return true;
            }
            catch
            {
                // Releases the flag when the write fails before the reader takes over.
                isLocked = 0;
                return false;
            }
        }

        private int target;

        private void waitResult(object state)
        {
            try
            {                
                // "D=" lines report intermediate positions and keep the loop going, e.g. "D=123"
                // reports 123; any other line, a read timeout or an unparsable number ends the
                // wait with an error.
                while (true)
                {
                    string resp = _comPort.ReadLine();
                    // Normal termination
                    if (resp.Equals("D!"))
                    {
                        reportState(target);
                        return;
                    }
                    else if (resp.StartsWith("D="))
                    {
                        reportState(int.Parse(resp.Substring(2)));
                    }
                    else
                        break;
                }
                throw new System.InvalidOperationException("Received unexpected reply");
            }
            catch (Exception e)
            {
                // Failures are broadcast as text, because Rotate has already returned true.
                manager.BroadcastMessage("* Rotator: could not rotate the antenns: " + e.Message);
            }
            finally
            {
                isLocked = 0;
            }
        }

        private void reportState(int value)
        {
            System.Collections.Generic.IDictionary<string, string> args = new System.Collections.Generic.Dictionary<string, string>();
            args.Add("VALUE", value.ToString());
            manager.BroadcastExtMessageUsers(manager, "ANT_ROT", "USER", args);                 
        }
    }
}
