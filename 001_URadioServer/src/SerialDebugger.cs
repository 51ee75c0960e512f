/*
 * Handles CCI commands that drive one serial port by hand. The port is either a fresh one created
 * by init or one borrowed from a receiver's radio by attach. The static port and attached fields
 * are shared by every call, so each command acts on whichever port the last init or attach set.
 * attached records ownership: only a port created here is disposed here, while a borrowed port is
 * merely released.
 */
using System;
using System.IO.Ports;
using UCIS.Cci;

namespace URadioServer
{
    class SerialDebugger
    {
        /// <summary>
        /// The one port that every command acts on, across all callers.
        /// </summary>
        private static SerialPort port;
        /// <summary>
        /// True when the port belongs to a receiver's radio; such a port is never disposed here.
        /// </summary>
        private static bool attached = false;

        public static void ProcessCci(ServerManager server,CciCommand cmd)
        {
            switch (cmd.Command)
            {
                case "ports":
                    cmd.Return(SerialPort.GetPortNames());
                    break;
                case "init":
                    // A previous port is disposed only if it was created here. The new port's
                    // one-second timeouts make writes and reads fail with a timeout instead of
                    // hanging.
                    if(!attached && port!=null)
                    {
                        port.Dispose();
                    }
                    attached = false;
                    port = new SerialPort();
                    port.WriteTimeout=1000;
                    port.ReadTimeout=1000;
                    cmd.Return();
                    break;
                case "attach":
                    if(!attached && port!=null)
                    {
                        port.Dispose();
                    }
                    // The argument indexes server.Receivers. A radio that does not implement
                    // IHasSerialPort makes the cast throw. Later settings commands change the
                    // radio's own port.
                    port=((Radio.IHasSerialPort)server.Receivers[int.Parse(cmd.GetArgument(0))].RadioManager.Radio).SerialPort;
                    attached=true;
                    cmd.Return();
                    break;
                case "dispose":
                    // Only a port created by init is disposed; an attached port is just forgotten.
                    if(!attached)
                    {
                        port.Dispose();
                    }
                    port=null;
                    cmd.Return();
                    break;
                case "port":
                    port.PortName = cmd.GetArgument(0);
                    cmd.Return();
                    break;
                case "baud":
                    port.BaudRate = int.Parse(cmd.GetArgument(0));
                    cmd.Return();
                    break;
                case "bits":
                    port.DataBits = int.Parse(cmd.GetArgument(0));
                    cmd.Return();
                    break;
                case "stopbits":
                    // Enum.Parse accepts member names such as "One" and also numeric strings.
                    port.StopBits = (StopBits)Enum.Parse(typeof(StopBits), cmd.GetArgument(0));
                    cmd.Return();
                    break;
                case "handshake":
                    port.Handshake = (Handshake)Enum.Parse(typeof(Handshake), cmd.GetArgument(0));
                    cmd.Return();
                    break;
                case "dtr":
                    // Any nonzero integer enables the line: "1" sets it, "0" clears it.
                    port.DtrEnable = (int.Parse(cmd.GetArgument(0)) != 0);
                    cmd.Return();
                    break;
                case "rts":
                    port.RtsEnable = (int.Parse(cmd.GetArgument(0)) != 0);
                    cmd.Return();
                    break;
                case "parity":
                    port.Parity = (Parity)Enum.Parse(typeof(Parity),cmd.GetArgument(0));
                    cmd.Return();
                    break;
                case "open":
                    port.Open();
                    cmd.Return();
                    break;
                case "close":
                    port.Close();
                    cmd.Return();
                    break;
                case "write":
                    port.Write(cmd.GetArgument(0));
                    cmd.Return();
                    break;
                case "writehex":
                    // Each argument is one hexadecimal byte, e.g. "0d 0a" writes 13 then 10, sent
                    // straight to BaseStream without the port's text encoding.
                    for(int i=0;i<cmd.Count;i++)
                    {
                        port.BaseStream.WriteByte(byte.Parse(cmd.GetArgument(i), System.Globalization.NumberStyles.HexNumber));
                    }
                    cmd.Return();
                    break;
                case "read":
                    // Returns whatever is already buffered without waiting, which may be an empty
                    // string.
                    cmd.Return(port.ReadExisting());
                    break;
                case "readhex":
                    // Formats the byte as lowercase hex without padding, e.g. 10 gives "a".
                    cmd.Return(port.ReadByte().ToString("x"));
                    break;
                case "help":
                    // Lists the accepted syntax. An unrecognised command matches no case and gets
                    // no Return.
                    cmd.Return(new string[] { "ports", "init", "attach [receiver]", "dispose", "port [name]", "baud [bdr]", "bits [dbits]", "stopbits [enum]", "handshake [enum]", "dtr [1/0]", "rts [1/0]", "parity [enum]", "open", "close", "write [str]", "writehex [hex] [hex] ...", "read", "readhex" });
                    break;
            }
        }
    }
}
