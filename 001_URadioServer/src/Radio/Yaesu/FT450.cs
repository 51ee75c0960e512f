/*
 * Controls a transceiver through CAT text commands over a serial port terminated by semicolons.
 * Configure only stores the settings collection; Open reads it, creates and opens the port, and
 * sends "VS0", so Open must come before GetStatus, SetOption, SetTuning or Close. SetTuning
 * translates mode and filter into device codes and keeps the last frequency, mode and filter, so a
 * zero argument reuses the previous value. GetStatus polls the signal meter, tolerates a few bad
 * replies, and after a timeout tries to wake the receiver. SetOption maps four options onto
 * commands and clamps their values.
 */
using System;
using System.Text;
using URadioServer;
using URadioServer.Radio;
using System.IO.Ports;

namespace Radio.Yaesu
{
    public class FT450 : IReceiver, IPluginSettings {

        /// <summary>
        /// Backing delegates for the two public events; nothing shown ever invokes them.
        /// </summary>
        EventHandler<AvailableModesChangedEventArgs> availableModesChanged;
        EventHandler<RadioTextChangedEventArgs> radioTextChanged;

        public UserSetting[] GetSettings()
        {
            return new UserSetting[] {
                UserSetting.NewSelectText("Radio.Yaesu.CAT.BaudRate", new string[]{"4800","9600","38400"}),
                UserSetting.NewSelectText("Radio.Yaesu.CAT.ComPort", SerialPort.GetPortNames() ),
                UserSetting.NewSelectNum("Radio.Yaesu.CAT.FlowControl", new string[]{"None","RTS"},1)
            };
        }

        public event EventHandler<AvailableModesChangedEventArgs> AvailableModesChanged
        {
            // Synchronized makes each accessor lock the instance, so concurrent subscribe and
            // unsubscribe calls cannot lose a handler.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { this.availableModesChanged += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { this.availableModesChanged -= value; }
        }
        public event EventHandler<RadioTextChangedEventArgs> RadioTextChanged
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { this.radioTextChanged += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { this.radioTextChanged -= value; }
        }
        public FT450()
        {
            Capabilities = new ReceiverCapabilities();
            Capabilities.Options = new ReceiverOptions[] { ReceiverOptions.Filter, ReceiverOptions.Frequency, ReceiverOptions.Mode, ReceiverOptions.AGC, ReceiverOptions.Attenuator, ReceiverOptions.NoiseBlanker, ReceiverOptions.Signal, ReceiverOptions.Squelch };
            // The band runs from 30 kHz to 60 MHz; SetTuning clamps frequencies to these same
            // limits.
            Capabilities.Bands = new URadioServer.Radio.FrequencyRange[] { new FrequencyRange(30000,60000000) };
            Capabilities.Modes.Clear();
            Capabilities.Modes.Add((byte)EModulation.AM, "AM" );
            Capabilities.Modes.Add((byte)EModulation.NFM, "NFM" );
            Capabilities.Modes.Add((byte)EModulation.WFM, "WFM" );
            Capabilities.Modes.Add((byte)EModulation.LSB, "LSB");
            Capabilities.Modes.Add((byte)EModulation.USB, "USB");
            Capabilities.Modes.Add((byte)EModulation.CW, "CW");
            Capabilities.Filters.Clear();
            Capabilities.Filters.Add(6, "NARROW");
            Capabilities.Filters.Add(15, "MEDIUM");
            Capabilities.Filters.Add(50, "WIDE");
            AvailableFilters = new byte[] { 6, 15, 50 };
            this.AvailableModes = new byte[] { 1, 2, 3, 4, 5, 6 };
        }


        public byte[] AvailableFilters { get; private set; }
        public byte[] AvailableModes { get; private set; }
        public ReceiverCapabilities Capabilities { get; private set; }



        /// <summary>
        /// Only stored here; Open reads the values, so changes made after Configure take effect at
        /// the next Open.
        /// </summary>
        ISettingsCollection _Configuration;

        public void Configure(URadioServer.ISettingsCollection Config)
        {
            _Configuration = Config;
        }

        SerialPort COM; //don't create until we need to, so that we can return an error code

        public void Open()
        {
            COM = new SerialPort();
            if(COM.IsOpen) COM.Close();
            COM.PortName = _Configuration.GetItem("Radio.Yaesu.CAT.ComPort", "");
            COM.BaudRate = int.Parse(_Configuration.GetItem("Radio.Yaesu.CAT.BaudRate", "4800"));
            COM.DataBits = 8;
            // A stored "1" selects RTS handshaking and any other number selects none; non-numeric
            // text makes int.Parse throw.
            COM.Handshake = int.Parse(_Configuration.GetItem("Radio.Yaesu.CAT.FlowControl", "1")) == 1 ? Handshake.RequestToSend : Handshake.None;
            COM.DtrEnable = false;
            COM.RtsEnable = false;
            COM.Parity = Parity.None;
            COM.ReadBufferSize = 256;
            COM.WriteBufferSize = 128;
            COM.Encoding = Encoding.ASCII;
            COM.StopBits = StopBits.Two;
            COM.WriteTimeout = 1000;
            COM.ReadTimeout = 1000;
            // WriteLine appends ';' to each command, so "FA" plus digits goes out as, for example,
            // "FA14200000;".
            COM.NewLine = ";";
            COM.Open();
            COM.WriteLine("VS0");  //set to serial mode (we aren't using the front panel knobs and lcd)
        }

        public void Close()
        {
            COM.Close();
        }

        /// <summary>
        /// Counts malformed replies across all calls: the first two are reported as OK, and from
        /// the third on ERR_Offline is returned.
        /// </summary>
        int failures; //count number of times we really fail :)
        public Result GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal )
        {
            // A valid reply is seven characters, "SM", one character, three digits and ';'. If
            // Read returns fewer characters, the rest stay '\0' and the check fails.
            Char[] reply = new Char[7];

            Online = false;
            try
            {
                System.Threading.Thread.Sleep(25);
                COM.DiscardInBuffer(); //forget lost garbage
                System.Threading.Thread.Sleep(25); //give device some time to follow
                COM.WriteLine("SM0"); //query aray signal
                System.Threading.Thread.Sleep(50); //give device some time to respond
                COM.Read(reply, 0, 7);
                if (reply[0] == 'S' && reply[1] == 'M' && reply[6] == ';')
                {
                    // Online is true only if the three digits parse as a byte; for example,
                    // "SM0123;" gives Signal 123. On a failed parse, TryParse sets Signal to 0.
                    Online = byte.TryParse(new String(reply, 3, 3), out Signal);
                    SquelchOpen = true; //up to us to handle it in rx.cs
                    return Result.OK;
                }
                else
                {
                    failures++;
                    if (failures < 3)
                    {
                        Online = true; //report as OK once
                        return Result.OK;
                    }
                }
            }
            catch (TimeoutException)
            {
                // A timeout blocks for about 10.2 s (7000 + 1200 + 2000 ms) while "PS1" is sent
                // twice, and then reports ERR_Offline.
                Logger.LogA("FT450.GetStatus - Operation timed out, trying to wake receiver up");
                // send wake up code twice, wait for receiver to wake up
                System.Threading.Thread.Sleep(7000);
                COM.WriteLine("PS1");
                System.Threading.Thread.Sleep(1200);
                COM.WriteLine("PS1");
                System.Threading.Thread.Sleep(2000);

            }
            catch (Exception exc)
            {
                // Any other exception is logged, followed by a 5 s pause before reporting offline.
                Logger.LogA(exc);
                System.Threading.Thread.Sleep(5000);
            }

            return Result.ERR_Offline;
        }

        /// <summary>
        /// Values are clamped and written back through ref. AGC is limited to 4 (sent as "GT04"),
        /// and the noise blanker and attenuator to 0 or 1. Squelch is padded to three digits, so 50
        /// becomes "SQ0050". Any other option returns ERR_Func without sending anything.
        /// </summary>
        public Result SetOption( ReceiverOptions Option, ref byte Value )
        {
            switch (Option)
            {
                case ReceiverOptions.AGC:
                    /*
                     Sets the AGC

                    0: AGC OFF
                    1: AGC FAST
                    2: AGC MID
                    3: AGC SLOW
                    4: AGC AUTO
                    */
                    if (Value > 4) Value = 4;
                    COM.WriteLine("GT0" + Value.ToString());

                    break;

                case ReceiverOptions.NoiseBlanker:
                    if (Value > 1) Value = 1;
                    COM.WriteLine("NB0" + Value.ToString());
                    break;

                case ReceiverOptions.Attenuator:
                    if (Value > 1) Value = 1;
                    COM.WriteLine("RA0" + Value.ToString());
                    break;

                case ReceiverOptions.Squelch:
                    COM.WriteLine("SQ0" + Value.ToString("000"));
                    break;

                default:
                    return Result.ERR_Func;
            }

            return Result.OK;
        }

        /// <summary>
        /// The last tuned state starts at zero, so a first call passing zero frequency is clamped
        /// up to 30 kHz, and zero mode returns ERR_Range.
        /// </summary>
        ulong _Frequency;
        byte _Mode, _Filter;

        public Result SetTuning(ref ulong frequency, ref byte mode, ref byte filter)
        {
            char c = '\0';

            // Zero arguments are replaced by the previous values and returned through ref, along
            // with the clamped frequency.
            if (frequency == 0) frequency = _Frequency;
            if (mode == 0) mode = _Mode;
            if (filter == 0) filter = _Filter;

            if (frequency < (ulong)30e3)
                frequency = (ulong)30e3;
            if (frequency > (ulong)60e6)
                frequency = (ulong)60e6;

            // An unsupported mode returns ERR_Range before any command is written, and the stored
            // state stays unchanged.
            switch (mode)
            {
                case (byte)EModulation.LSB:
                    c = '1';
                    break;
                case (byte)EModulation.USB:
                    c = '2';
                    break;
                case (byte)EModulation.CW:
                    c = '3';
                    break;
                case (byte)EModulation.AM:
                    c = '5';
                    break;
                case (byte)EModulation.NFM:
                    c = 'B';
                    break;
                case (byte)EModulation.WFM:
                    c = '4';
                    break;
                default:
                    return Result.ERR_Range;
            }
            COM.WriteLine("MD0" + c);

            // filter IF: SH = filter width(IF) 
            // SH 000: 500Hz 
            // SH 001: 1.8kHz 
            // SH 002: 2.4kHz 
            // SH 003: 2.7kHz 
            // SH 004: 2.9kHz 
            // SH 005: 3.1kHz 
            // SH 006: 3.3kHz 
            // SH 007: 3.5kHz 
            // SH 008: 4.0kHz 
            // SH 009: 5.0kHz 
            // SH 010: 6.0kHz 
            // SH 011: 8.0kHz 
            // SH 012: 15.0kHz 
            // SH 013: 50.0kHz 
            // SH 014: NFM 
            // SH 015: AM 
            // SH 016: FM 
            // SH 022: Auto
            switch (filter)
            {
                // Filters 3 and 6 both send "SH000" and report 6, 15 sends "SH011", and any other
                // width sends "SH022" and is reported back as 50.
                case 3:
                case 6:
                    filter=6;
                    COM.WriteLine("SH000");
                    break;

                case 15:
                    filter=15;
                    COM.WriteLine("SH011");
                    break;

                default:
                    filter=50;
                    COM.WriteLine("SH022");
                    break;
            }



            // Eight digits are enough because frequency is clamped to at most 60,000,000; 14.2 MHz
            // is sent as "FA14200000".
            COM.WriteLine("FA" + frequency.ToString("00000000")); //just try it
            // The state is stored only after all three commands have been written, so a failed
            // write leaves the previous values in place.
            _Frequency = frequency;
            _Mode = mode;
            _Filter = filter;

            return Result.OK;
        }

        /// <summary>
        /// Does nothing and reports success; RadioText is always null.
        /// </summary>
        public Result ChangeRadioText()
        {
            return Result.OK;
        }

        public string RadioText
        {
            get { return null; }
        }


    }
}
