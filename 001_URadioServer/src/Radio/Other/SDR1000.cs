/*
 * Controls a serial-attached receiver with ASCII commands terminated by ";", and reads back a
 * signal meter reply. Configure only keeps the settings collection. Open builds a new SerialPort
 * from it, and Close closes and disposes that port, so the order must be Configure, then Open,
 * then the other calls. SetTuning caches the last frequency, mode and filter, so a caller can pass
 * 0 for any of them to keep the previous value. GetStatus polls with "SM" and parses a
 * fixed-length reply, and SetOption turns each supported option into a short command with a
 * clamped value.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using URadioServer;
using URadioServer.Radio;

namespace Radio.Other
{
    class SDR1000 : IReceiver, IPluginSettings
    {
        /// <summary>
        /// Null until Open runs, and replaced by each later Open.
        /// </summary>
        private SerialPort COM;
        private byte[] _AvailableModes;
        private byte[] _AvailableFilters;
        private ReceiverCapabilities _Capabilities;
        public event EventHandler<AvailableModesChangedEventArgs> AvailableModesChanged;

        public SDR1000()
        {
            _Capabilities = new ReceiverCapabilities();
            _Capabilities.Options = new ReceiverOptions[] {
                ReceiverOptions.Filter,
                ReceiverOptions.Frequency,
                ReceiverOptions.Mode,
                ReceiverOptions.AGC,
                ReceiverOptions.Attenuator,
                ReceiverOptions.NoiseBlanker,
                ReceiverOptions.Signal,
                ReceiverOptions.Squelch
            };
            Capabilities.Bands = new FrequencyRange[] { 
                new FrequencyRange(30000, 60000000)
            };
            Capabilities.Modes.Clear();
            Capabilities.Modes.Add(1, "AM");
            Capabilities.Modes.Add(3, "NFM");
            Capabilities.Modes.Add(2, "WFM");
            Capabilities.Modes.Add(4, "LSB");
            Capabilities.Modes.Add(5, "USB");
            Capabilities.Modes.Add(6, "CW");
            Capabilities.Filters.Clear();
            Capabilities.Filters.Add(6, "NARROW");
            Capabilities.Filters.Add(15, "MEDIUM");
            Capabilities.Filters.Add(50, "WIDE");
            // These filter ids are the three values that SetTuning rounds the requested filter to.
            _AvailableFilters = new byte[] { 6, 15, 50 };
            _AvailableModes = new byte[] { 1, 2, 3, 4, 5, 6 };
        }

        /// <summary>
        /// The baud rate is free text, and Open parses it with int.Parse.
        /// </summary>
        public UserSetting[] GetSettings()
        {
            return new UserSetting[] {
                UserSetting.NewText("Radio.Other.SDR1000.BaudRate", "38400"),
                UserSetting.NewSelectText("Radio.Other.SDR1000.ComPort", SerialPort.GetPortNames())
            };
        }

        public byte[] AvailableFilters { get { return _AvailableFilters; } }

        public byte[] AvailableModes { get { return _AvailableModes; } }

        public ReceiverCapabilities Capabilities { get { return _Capabilities; } }

        private ISettingsCollection _Configuration;

        public void Configure(ISettingsCollection Config)
        {
            // The settings are not read until Open, so a change takes effect on the next Open.
            _Configuration = Config;
        }

        public void Open()
        {
            COM = new SerialPort();
            if (COM.IsOpen) COM.Close();
            // If no port is configured, the empty default makes the PortName setter throw.
            COM.PortName = _Configuration.GetItem("Radio.Other.SDR1000.ComPort", "");
            COM.BaudRate = int.Parse(_Configuration.GetItem("Radio.Other.SDR1000.BaudRate", "38400"));
            COM.DataBits = 8;
            COM.Handshake = Handshake.None;
            COM.DtrEnable = false;
            COM.RtsEnable = false;
            COM.Parity = Parity.None;
            COM.ReadBufferSize = 256;
            COM.WriteBufferSize = 128;
            COM.Encoding = Encoding.ASCII;
            COM.WriteTimeout = 1000;
            COM.ReadTimeout = 1000;
            // WriteLine adds ";" to every command, and the same character ends the 7-character
            // meter reply.
            COM.NewLine = ";";

            COM.Open();
        }

        public void Close()
        {
            COM.Close();
            COM.Dispose();
        }

        /// <summary>
        /// All three are zero until a SetTuning succeeds, so an early call with mode 0 returns
        /// ERR_Range.
        /// </summary>
        private ulong _Frequency;
        private byte _Mode;
        private byte _Filter;

        public Result GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal)
        {
            // Expects exactly 7 characters, "SM", one character that is ignored, three digits, and
            // ";". For example, "SM0123;" gives Signal 123.
            char[] Buffer = new char[7];
            
            Online = false;

            try
            {
                // The short pauses and the discard of stale input keep an earlier reply from being
                // read as this one.
                Thread.Sleep(25);
                COM.DiscardInBuffer();
                Thread.Sleep(25);
                COM.WriteLine("SM");
                Thread.Sleep(25);
                // Read may return fewer characters than asked for, so the loop keeps reading until
                // all 7 have arrived. Each Read can time out after 1000 ms.
                for (int n = 0; n < 7; ) n += COM.Read(Buffer, n, 7 - n);

                if (Buffer[0] == 'S' && Buffer[1] == 'M' && Buffer[6] == ';')
                {
                    // If the three digits exceed 255 or are not digits, TryParse sets Signal to 0
                    // and Online stays false, but the result is still OK.
                    Online = byte.TryParse(new string(Buffer, 3, 3), out Signal);
                    SquelchOpen = true; // SDR1000 firmware currently doesn't include support for reading the squelch state
                    return Result.OK;
                }
            }
            catch (TimeoutException)
            {
                Logger.LogA("SDR1000.GetStatus - Timed out");
                // After a timeout the calling thread waits 10 s before returning ERR_Offline. A
                // reply with a bad frame returns ERR_Offline without any wait.
                Thread.Sleep(10000);
            }
            catch (Exception ex)
            {
                Logger.LogA(ex);
                Thread.Sleep(5000);
            }

            return Result.ERR_Offline;
        }

        public Result SetOption(ReceiverOptions Option, ref byte Value)
        {
            switch (Option)
            {
                case ReceiverOptions.AGC: // GT
                    // Clamped to the range 0 to 4, so 7 is sent as "GT04;".
                    if (Value > 4) Value = 4;
                    COM.WriteLine("GT0" + Value.ToString());
                    break;
                case ReceiverOptions.NoiseBlanker: // NB
                    if (Value > 1) Value = 1;
                    COM.WriteLine("NB0" + Value.ToString());
                    break;
                case ReceiverOptions.Attenuator: // RA
                    if (Value > 1) Value = 1;
                    COM.WriteLine("RA0" + Value.ToString());
                    break;
                case ReceiverOptions.Squelch: // SQ
                    // The full byte is sent as three digits, so 45 becomes "SQ0045", and Value is
                    // left unchanged.
                    COM.WriteLine("SQ0" + Value.ToString("000"));
                    break;
                default:
                    return Result.ERR_Func;
            }
            return Result.OK;
        }

        public Result SetTuning(ref ulong frequency, ref byte mode, ref byte filter)
        {
            char Mode = '\0';

            if (frequency == 0) frequency = _Frequency;
            if (mode == 0) mode = _Mode;
            if (filter == 0) filter = _Filter;

            // The frequency is clamped to the range 30 kHz to 60 MHz.
            if (frequency < 0.03E6) frequency = (ulong)0.03E6;
            if (frequency > 60E6) frequency = (ulong)60E6;

            switch ((EModulation)mode)
            {
                case EModulation.LSB: Mode = '1'; break;
                case EModulation.USB: Mode = '2'; break;
                case EModulation.CW: Mode = '3'; break;
                case EModulation.AM: Mode = '5'; break;
                case EModulation.NFM: Mode = 'B'; break;
                case EModulation.WFM: Mode = '4'; break;
                // Returns before any write and without updating the cache.
                default: return Result.ERR_Range;
            }

            COM.WriteLine("MD0" + Mode.ToString());

            // The filter is rounded to a step: below 15 becomes 6, 15 to 49 becomes 15, and 50 or
            // more becomes 50. For example, 20 is sent as "SH011".
            if (filter < 15)
            {
                filter = 6;
                COM.WriteLine("SH000");
            }
            else if (filter < 50)
            {
                filter = 15;
                COM.WriteLine("SH011");
            }
            else
            {
                filter = 50;
                COM.WriteLine("SH022");
            }
            // The frequency is sent as eight digits in Hz, so 14200000 becomes "FA14200000", and
            // the 60 MHz maximum fits.
            COM.WriteLine("FA" + frequency.ToString("00000000"));

            // The cache is updated only after every write has finished, so a write that throws
            // leaves the previous values in place.
            _Frequency = frequency;
            _Mode = mode;
            _Filter = filter;

            return Result.OK;
        }

        public Result ChangeRadioText()
        {
            return Result.ERR_Func;
        }

        public string RadioText { get { return null; } }

        public event EventHandler<RadioTextChangedEventArgs> RadioTextChanged;
    }
}
