/*
 * Controls a serial-attached receiver by sending ASCII commands, each terminated by a carriage
 * return, and never reads a reply. The constructor fixes the capabilities: one band, six modes, a
 * single AUTO filter with id 15, and four options. Configure applies the port name and line
 * settings to a SerialPort that lives for the whole instance, so it must run before Open.
 * SetTuning and SetOption clamp or rewrite their ref arguments, so the caller sees the values that
 * were actually sent.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using URadioServer;
using URadioServer.Radio;

namespace Radio.Other
{
    public class AOR8000 : IReceiver, IPluginSettings
    {
        private byte[] _AvailableFilters;
        private byte[] _AvailableModes;
        private ReceiverCapabilities _Capabilities;
        private int _CommErrors;

        public UserSetting[] GetSettings()
        {
            // Configure reads these keys back, and the baud rate defaults to 9600.
            return new UserSetting[] {
                UserSetting.NewSelectText("AOR.ComPort", SerialPort.GetPortNames()),
                UserSetting.NewNumeric("AOR.BaudRate", 0, 100000, 9600)
            };
        }

        /// <summary>
        /// Created once and reused, so Configure and Open can be called again after Close.
        /// </summary>
        private SerialPort COM = new SerialPort();

        public AOR8000()
        {
            _Capabilities = new ReceiverCapabilities();
            Capabilities.Bands = new FrequencyRange[] { 
                new FrequencyRange(530000, 3000000000)
            };
            Capabilities.Modes.Clear();
            Capabilities.Modes.Add((byte)EModulation.AM, "AM");
            Capabilities.Modes.Add((byte)EModulation.NFM, "NFM");
            Capabilities.Modes.Add((byte)EModulation.WFM, "WFM");
            Capabilities.Modes.Add((byte)EModulation.LSB, "LSB");
            Capabilities.Modes.Add((byte)EModulation.USB, "USB");
            Capabilities.Modes.Add((byte)EModulation.CW, "CW");
            Capabilities.Filters.Clear();
            Capabilities.Filters.Add(15, "AUTO");
            Capabilities.Options = new ReceiverOptions[] {
                ReceiverOptions.Frequency,
                ReceiverOptions.Mode,
                ReceiverOptions.Attenuator,
                ReceiverOptions.Squelch
            };
            // These lists use the same ids as the keys of Capabilities.Filters and
            // Capabilities.Modes.
            _AvailableFilters = new byte[] { 15 };
            _AvailableModes = new byte[] {
                (byte)EModulation.AM, (byte)EModulation.WFM, (byte)EModulation.NFM,
                (byte)EModulation.LSB, (byte)EModulation.USB, (byte)EModulation.CW
            };
        }

        public void Configure(ISettingsCollection Config)
        {
            // SerialPort does not allow PortName to change while the port is open, so the port is
            // closed first.
            if (COM.IsOpen) COM.Close();
            COM.PortName = Config["AOR.ComPort"];
            // int.Parse throws a FormatException if the stored baud rate is not an integer.
            COM.BaudRate = int.Parse(Config.GetItem("AOR.BaudRate", "9600"));
            COM.DataBits = 8;
            COM.Handshake = Handshake.XOnXOff;
            COM.DtrEnable = true;
            COM.RtsEnable = false;
            COM.Parity = Parity.None;
            COM.ReadBufferSize = 256;
            COM.WriteBufferSize = 128;
            COM.Encoding = Encoding.UTF8;
            COM.StopBits = StopBits.Two;
            COM.WriteTimeout = 1000;
            COM.ReadTimeout = 1000;
            // WriteLine adds this terminator to every command string.
            COM.NewLine = "\r";
        }

        public void Open()
        {
            COM.Open();
        }

        public void Close()
        {
            COM.Close();
        }

        public Result SetTuning(ref ulong frequency, ref byte mode, ref byte filter)
        {
            // Only filter 15 exists, so the caller always gets 15 back.
            filter = 15;
            // Sent on every call, before any mode or frequency command.
            COM.WriteLine("ST00050");

            // A mode of 0 skips the mode command. Otherwise the mode maps to a digit from 0 to 5,
            // so USB, for example, is sent as "MD3".
            if (mode > 0)
            {
                byte Mode = 0;
                switch ((EModulation)mode)
                {
                    case EModulation.WFM: Mode = 0; break;
                    case EModulation.NFM: Mode = 1; break;
                    case EModulation.AM: Mode = 2; break;
                    case EModulation.USB: Mode = 3; break;
                    case EModulation.LSB: Mode = 4; break;
                    case EModulation.CW: Mode = 5; break;
                    // An unknown mode is sent as NFM, and the caller's mode is rewritten to NFM.
                    default: mode = (byte)EModulation.NFM; Mode = 1; break;
                }
                COM.WriteLine("MD" + Mode.ToString());
                // Waits 100 ms before the next command is written.
                Thread.Sleep(100);
            }

            if (frequency > 0)
            {
                // Integer division rounds down to a 50 Hz step. For example, 145012345 becomes
                // 145012300, is sent as "RF0145012300", and is then clamped to the range 150000 to
                // 3000000000.
                frequency = (frequency / 50) * 50;

                if (frequency < 150000)
                    frequency = 150000;
                else if (frequency > 3000000000)
                    frequency = 3000000000;

                COM.WriteLine("RF" + frequency.ToString("0000000000"));
                Thread.Sleep(100);
            }

            // A write timeout raises an exception instead of returning a Result.
            return Result.OK;
        }

        public Result GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal)
        {
            // The device is never polled, so SquelchOpen and Signal keep the caller's values.
            Online = true;
            return Result.OK;
        }

        public Result SetOption(ReceiverOptions Option, ref byte Value)
        {
            switch (Option)
            {
                case ReceiverOptions.Squelch:
                    // A value of 50 or more sends "MC0". Anything lower is reset to 0 and sends
                    // "MC2", so a value of 30 comes back as 0.
                    if (Value >= 50)
                    {
                        COM.WriteLine("MC0");
                    }
                    else
                    {
                        Value = 0;
                        COM.WriteLine("MC2");
                    }
                    break;
                case ReceiverOptions.Attenuator:
                    // Any nonzero value becomes 1 and sends "AT1".
                    if (Value == 0)
                    {
                        COM.WriteLine("AT0");
                    }
                    else
                    {
                        Value = 1;
                        COM.WriteLine("AT1");
                    }
                    break;
                default:
                    // Other options write nothing.
                    return Result.ERR_Func;
            }
            return Result.OK;
        }

        public byte[] AvailableFilters { get { return _AvailableFilters; } }

        public byte[] AvailableModes { get { return _AvailableModes; } }

        public event EventHandler<AvailableModesChangedEventArgs> AvailableModesChanged;

        public ReceiverCapabilities Capabilities { get { return _Capabilities; } }

        public Result ChangeRadioText()
        {
            return Result.ERR_Func;
        }

        /// <summary>
        /// Radio text is not supported, and ChangeRadioText returns ERR_Func.
        /// </summary>
        public string RadioText { get { return null; } }

        public event EventHandler<RadioTextChangedEventArgs> RadioTextChanged;
    }
}
