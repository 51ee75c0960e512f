/*
 * Drives a scanner over a serial port using short text commands. GetSettings offers the port and
 * baud choices, Configure applies them to the SerialPort created with the object, and Open and
 * Close wrap the port itself. Configure must run before Open, and Open before any command.
 * SetTuning sends mode and frequency commands with a pause after each one, GetStatus polls the
 * signal level, and SetOption handles only the attenuator. The interface events accept subscribers
 * but never raise anything.
 */
using System;
using System.IO.Ports;

using URadioServer;
using URadioServer.Radio;

namespace Radio.Other {

    public class AOR8200 : IPluginSettings , IReceiver
    {
        public UserSetting[] GetSettings()
        {
            return new UserSetting[] {
                UserSetting.NewSelectText("RadAOR.ComPort", SerialPort.GetPortNames() ),
                UserSetting.NewSelectText("RadAOR.BaudRate", new string[]{"4800","9600","19200"}, "9600")
            };
        }

        /// <summary>
        /// The empty accessors accept handlers and discard them, so this event never fires; the
        /// same holds for RadioTextChanged below.
        /// </summary>
        event EventHandler<AvailableModesChangedEventArgs> IReceiver.AvailableModesChanged
        {
            add { }
            remove { }
        }

        event EventHandler<RadioTextChangedEventArgs> IReceiver.RadioTextChanged
        {
            add { }
            remove { }
        }

        /// <summary>
        /// A new array is built on every read; its values match the filter keys registered in the
        /// constructor.
        /// </summary>
        public byte[] AvailableFilters { get { return new byte[] { 3, 15, 230 }; } }

        public byte[] AvailableModes { get { return new byte[] { (byte)EModulation.AM, (byte)EModulation.WFM, (byte)EModulation.NFM, (byte)EModulation.LSB, (byte)EModulation.USB, (byte)EModulation.CW }; } }

        public ReceiverCapabilities Capabilities { get; set; }

        public Result ChangeRadioText()
        {
            return Result.ERR_Func;
        }

        public string RadioText
        {
            get { return (null); }
        }

        /// <summary>
        /// The port object is created with the driver, but its settings only take effect when
        /// Configure runs.
        /// </summary>
        private SerialPort COM=new SerialPort();

        public AOR8200() {
            Capabilities = new ReceiverCapabilities();

            // One band from 0 to 2 GHz; SetTuning checks the same 2e9 upper limit.
            Capabilities.Bands = new FrequencyRange[] { new FrequencyRange(0, (ulong)2e9) };

            Capabilities.Filters.Clear();
            Capabilities.Filters.Add(3,"NARROW");
            Capabilities.Filters.Add(15, "MEDIUM");
            Capabilities.Filters.Add(230, "WIDE");

            Capabilities.Modes.Clear();
            Capabilities.Modes.Add((byte)EModulation.AM,"AM" );
            Capabilities.Modes.Add((byte)EModulation.WFM,"WFM" );
            Capabilities.Modes.Add((byte)EModulation.NFM,"NFM");
            Capabilities.Modes.Add((byte)EModulation.LSB, "LSB");
            Capabilities.Modes.Add((byte)EModulation.USB,"USB" );
            Capabilities.Modes.Add((byte)EModulation.CW,"CW" );
        }

        public void Configure( ISettingsCollection Config ) {
            COM.PortName = Config["RadAOR.ComPort"];
            // A missing baud setting falls back to 9600; int.Parse throws if the stored text is
            // not a number.
            COM.BaudRate = int.Parse( Config.GetItem( "RadAOR.BaudRate", "9600" ) );
            COM.DataBits = 8;
            COM.Handshake = Handshake.XOnXOff;
            COM.DtrEnable = false;
            COM.RtsEnable = false;
            COM.Parity = Parity.None;
            COM.ReadBufferSize = 256;
            COM.WriteBufferSize = 128; //not allowed to be under 128 bytes
            COM.Encoding = System.Text.Encoding.UTF8;
            COM.StopBits = StopBits.Two;
            COM.WriteTimeout = 1000;
            COM.ReadTimeout = 1000;
            // WriteLine ends each command with a carriage return, and ReadLine splits replies at
            // the same character.
            COM.NewLine = "\r";  
        }

        public void Open() {
            COM.Open();
        }

        public void Close() {
            COM.Close();
        }

        /// <summary>
        /// A mode or frequency of zero means "leave unchanged", and each part is sent on its own.
        /// An unsupported mode returns ERR_Range before anything is written. The filter only
        /// matters for AM: above 15 gives code 7, 4 to 15 gives 2, and 3 or less gives 8; for
        /// example, filter 230 sends "MD7" and filter 15 sends "MD2". None of the ref values are
        /// written back.
        /// </summary>
        public Result SetTuning( ref ulong Frequency, ref byte mode, ref byte filter ) {
            if ( mode != 0 ) {
                byte radioMode;
                switch ( (EModulation)mode ) {
                    case EModulation.WFM:
                        radioMode = 0;
                        break;
                    case EModulation.NFM:
                        radioMode = 1;
                        break;
                    case EModulation.AM:
                        if (filter > 15)
                        {
                            radioMode = 7; //wide
                        }
                        else if (filter > 3)
                        {
                            radioMode = 2;
                        }
                        else
                        {
                            radioMode = 8; //narrow
                        }
                        break;
                    case EModulation.USB:
                        radioMode = 3;
                        break;
                    case EModulation.LSB:
                        radioMode = 4;
                        break;
                    case EModulation.CW:
                        radioMode = 5;
                        break;
                    default:
                        return Result.ERR_Range;
                }
                COM.WriteLine( "MD" + radioMode.ToString() );
                System.Threading.Thread.Sleep( 100 ); //give it a few to settle
            }
            if ( Frequency != 0 ) {
                // By this point a mode command may already have been sent, so a range error can
                // leave the mode changed.
                if ( Frequency > (ulong)2e9 ) return Result.ERR_Range;
                // Rounds down to a 50 Hz step and pads to ten digits; 145012345 becomes 145012300
                // and is sent as "RF0145012300".
                COM.WriteLine( "RF" + ( Frequency / 50 * 50 ).ToString( "0000000000" ) );
                System.Threading.Thread.Sleep( 100 ); //give it a few to settle
            }
            return Result.OK;
        }
        /// <summary>
        /// Stale input is cleared, the signal query is sent, and lines are read until one starts
        /// with "LM". Each ReadLine waits at most 1000 ms and throws TimeoutException to the
        /// caller, leaving Online false. The signal is the three characters at index 3. SquelchOpen
        /// is left as passed in.
        /// </summary>
        public Result GetStatus( ref bool Online, ref bool SquelchOpen, ref byte Signal ) {
            string line;

            Online = false;
            System.Threading.Thread.Sleep( 100 ); //give device some time to follow
            COM.DiscardInBuffer(); //forget lost garbage
            COM.WriteLine( "LM" ); //query array signal
            System.Threading.Thread.Sleep( 100 ); //give device some time to respond
            do {
                line = COM.ReadLine();
            } while ( !line.StartsWith( "LM" ) );
            Signal = byte.Parse( line.Substring( 3, 3 ) );
            Online = true;
            return Result.OK;
        }

        public Result SetOption( ReceiverOptions Option, ref byte Value ) {
            switch ( Option ) {
                case ReceiverOptions.Attenuator:
                    if ( Value == 0 ) {
                        COM.WriteLine( "AT0" );
                    } else {
                        // Any nonzero value is clamped to 1 and written back through ref, so the
                        // caller sees the setting actually applied.
                        Value = 1; //can only be 0 or 1
                        COM.WriteLine( "AT1" );
                    }
                    return Result.OK;
                default:
                    return Result.ERR_Func;
            }
        }
    }
}
