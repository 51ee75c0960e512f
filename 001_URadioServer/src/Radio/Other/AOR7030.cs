/*
 * Drives a receiver over a 1200-baud serial port by sending single bytes, each carrying a 4-bit
 * opcode in the high nibble and a 4-bit operand in the low nibble. A full byte is sent as two
 * operations: SRH with its high nibble, then the target opcode with its low nibble. Tuning and
 * option changes lock, select page 0, set an address, write bytes, run the SetAll routine and
 * unlock. Configure must run before Open. SetTuning caches the last receiver-side mode, filter and
 * frequency, so a zero argument reuses the previous value.
 */
using System;
using System.IO.Ports;
using System.Threading;
using URadioServer;
using URadioServer.Radio;

namespace Radio.Other
{
    public class AOR7030 : IReceiver, IPluginSettings, IHasSerialPort
    {
        /// <summary>
        /// These ids are what clients see through Capabilities and AvailableModes; SetTuning reads
        /// the incoming mode through EModulation and turns it into the receiver's own mode number.
        /// </summary>
        const byte EA_MODE_AM = 0x01;
        const byte EA_MODE_SAM = 0x02;
        const byte EA_MODE_NFM = 0x03;
        const byte EA_MODE_LSB = 0x04;
        const byte EA_MODE_USB = 0x05;
        const byte EA_MODE_CW = 0x06;
        /// <summary>
        /// Filter ids offered to clients; SetTuning maps each one to a receiver filter slot from 1
        /// to 4.
        /// </summary>
        const byte EA_BW_2_1k = 0x03;
        const byte EA_BW_4_9k = 0x06;
        const byte EA_BW_6_1k = 0x0F;
        const byte EA_BW_9_5k = 0x32;

        /// <summary>
        /// Offers a single setting whose choices are the serial port names present when it is
        /// called; Configure reads the same key.
        /// </summary>
        public UserSetting[] GetSettings()
        {
            return new UserSetting[] {
                UserSetting.NewSelectText("Radio.AOR.ComPort", SerialPort.GetPortNames())
            };
        }
        
        /// <summary>
        /// Opcodes are four bits wide because SendOperation shifts them into the high nibble; every
        /// value here fits.
        /// </summary>
        enum EOpCode : byte
        {
            NOP = 0x0,
            ADH = 0x1,
            EXE = 0x2,
            SRH = 0x3,
            ADR = 0x4,
            PGE = 0x5,
            WRD = 0x6,
            RDD = 0x7,
            LOC = 0x8,
            MSK = 0x9,
            BUT = 0xA
        }

        /// <summary>
        /// Routine numbers travel in the low nibble of an EXE operation, so they must stay within
        /// 0x0 to 0xF.
        /// </summary>
        enum ERoutine : byte
        {
            Reset = 0x0,
            SetFrequency = 0x1,
            SetMode = 0x2,
            SetPassband = 0x3,
            SetAll = 0x4,
            SetAudio = 0x5,
            SetRF_IF = 0x6,
            ReadSignal = 0xE
        }

        public string RadioText { get { return null; } }
        public event EventHandler<RadioTextChangedEventArgs> RadioTextChanged;
        /// <summary>
        /// Radio text is not supported by this receiver, so this always returns ERR_Func.
        /// </summary>
        public Result ChangeRadioText()
        {
            return Result.ERR_Func;
        }

        private byte[] _AvailableFilters;
        public byte[] AvailableFilters { get { return _AvailableFilters; } }
        private byte[] _AvailableModes;
        public byte[] AvailableModes { get { return _AvailableModes; } }

        public event EventHandler<AvailableModesChangedEventArgs> AvailableModesChanged;

        private ReceiverCapabilities _Capabilities;
        public ReceiverCapabilities Capabilities { get { return _Capabilities; } }
        
        /// <summary>
        /// The port object is created once and reconfigured in place. cmode and cfilter hold
        /// receiver-side numbers, not the EA_ ids, and both start at 1; cfrequency starts at 0.
        /// </summary>
        private SerialPort COM = new SerialPort();
        private byte cmode = 0x01;
        private byte cfilter = 0x01;
        private ulong cfrequency;

        /// <summary>
        /// Publishes one band from 530 kHz to 32 MHz, six modes, four filters and the supported
        /// options.
        /// </summary>
        public AOR7030()
        {
            _Capabilities = new ReceiverCapabilities();
            Capabilities.Bands = new FrequencyRange[] { new FrequencyRange(530000, 32000000) };
            Capabilities.Modes.Clear();
            Capabilities.Modes.Add(EA_MODE_AM, "AM");
            Capabilities.Modes.Add(EA_MODE_SAM, "SAM");
            Capabilities.Modes.Add(EA_MODE_NFM, "NFM");
            Capabilities.Modes.Add(EA_MODE_LSB, "LSB");
            Capabilities.Modes.Add(EA_MODE_USB, "USB");
            Capabilities.Modes.Add(EA_MODE_CW, "CW");
            Capabilities.Filters.Clear();
            Capabilities.Filters.Add(EA_BW_2_1k, "2.1k");
            Capabilities.Filters.Add(EA_BW_4_9k, "4.9k");
            Capabilities.Filters.Add(EA_BW_6_1k, "6.1k");
            Capabilities.Filters.Add(EA_BW_9_5k, "9.5k");
            Capabilities.Options = new ReceiverOptions[] { 
                ReceiverOptions.Frequency, ReceiverOptions.Mode, ReceiverOptions.Filter, 
                ReceiverOptions.Signal, ReceiverOptions.Squelch, ReceiverOptions.AGC 
            };
            _AvailableFilters = new byte[] { EA_BW_2_1k, EA_BW_4_9k, EA_BW_6_1k, EA_BW_9_5k };
            _AvailableModes = new byte[] { EA_MODE_AM, EA_MODE_SAM, EA_MODE_NFM, EA_MODE_LSB, EA_MODE_USB, EA_MODE_CW };
        }

        SerialPort IHasSerialPort.SerialPort { get { return COM; } }

        /// <summary>
        /// The port is closed first because SerialPort rejects a PortName change on an open port.
        /// The 500 ms read timeout bounds how long GetStatus waits for its reply byte.
        /// </summary>
        public void Configure(ISettingsCollection Config)
        {
            if (COM.IsOpen) COM.Close();
            COM.PortName = Config["Radio.AOR.ComPort"];
            COM.BaudRate = 1200;
            COM.DataBits = 8;
            COM.Handshake = Handshake.None;
            COM.DtrEnable = false;
            COM.RtsEnable = false;
            COM.Parity = Parity.None;
            COM.ReadBufferSize = 256;
            COM.WriteBufferSize = 128;
            COM.Encoding = System.Text.Encoding.Default;
            COM.StopBits = StopBits.One;
            COM.WriteTimeout = 1000;
            COM.ReadTimeout = 500;
        }

        public void Open()
        {
            COM.Open();
        }

        public void Close()
        {
            COM.Close();
        }

        /// <summary>
        /// Every operation passes through here and waits 25 ms after writing. A SetTuning call
        /// makes 18 sends, so it spends at least 450 ms sleeping.
        /// </summary>
        private void SendBytes(params byte[] Bytes)
        {
            COM.Write(Bytes, 0, Bytes.Length);
            Thread.Sleep(25);
        }

        /// <summary>
        /// Only the low nibble of Value is kept. Example: ADR (4) with 0x0A gives (0x40 &amp; 0xF0)
        /// | 0x0A = 0x4A.
        /// </summary>
        private void SendOperation(EOpCode OpCode, byte Value)
        {
            SendBytes(new byte[]{
                (byte)(((byte)OpCode << 4) & 0xF0 | Value & 0x0F)
            });
        }

        /// <summary>
        /// Example: WRD with 0x3C sends SRH 0x3 as byte 0x33, then WRD 0xC as byte 0x6C.
        /// </summary>
        private void WriteByte(EOpCode OpCode, byte Value)
        {
            SendOperation(EOpCode.SRH, (byte)((Value >> 4) & 0x0F));
            SendOperation(OpCode, (byte)(Value & 0x0F));
        }

        /// <summary>
        /// LOC 1 is sent before and LOC 0 after every multi-step write sequence in this class.
        /// </summary>
        private void SetLock(bool Locked)
        {
            if (Locked)
                SendOperation(EOpCode.LOC, 0x01);
            else
                SendOperation(EOpCode.LOC, 0x00);
        }

        /// <summary>
        /// Example: ReadSignal (0xE) goes out as the single byte 0x2E.
        /// </summary>
        private void ExecuteRoutine(ERoutine Routine)
        {
            SendOperation(EOpCode.EXE, (byte)Routine);
        }

        /// <summary>
        /// The ref arguments return the values actually applied: a zero frequency becomes the
        /// cached one, anything above 32 MHz is clamped, and an unknown filter or mode is replaced
        /// with EA_BW_9_5k or 1.
        /// </summary>
        public Result SetTuning(ref ulong frequency, ref byte mode, ref byte filter)
        {
            byte tMode = cmode;
            byte tFilter = cfilter;

            // cfrequency is 0 until the first tune completes, so a first call with 0 still sends
            // 0.
            if (frequency == 0) frequency = cfrequency;

            // A filter id of 0 keeps the previous slot. Any other unlisted value selects slot 4
            // and reports EA_BW_9_5k back to the caller.
            switch (filter)
            {
                case EA_BW_2_1k: tFilter = 1; break;
                case EA_BW_4_9k: tFilter = 2; break;
                case EA_BW_6_1k: tFilter = 3; break;
                case EA_BW_9_5k: tFilter = 4; break;
                case 0x00: break;
                default:
                    tFilter = 4;
                    filter = EA_BW_9_5k;
                    break;
            }
            if (frequency > 32000000) frequency = 32000000;

            // A mode of 0 keeps cmode. An unrecognised value selects receiver mode 1 and writes 1
            // back to the caller.
            switch ((EModulation)mode)
            {
                case EModulation.CW: tMode = 5; break;
                case EModulation.USB: tMode = 7; break;
                case EModulation.LSB: tMode = 6; break;
                case EModulation.AM: tMode = 1; break;
                case EModulation.NFM: tMode = 3; break;
                case EModulation.WFM: tMode = 2; break;
                case (EModulation)0x00: break;
                default:
                    tMode = 1;
                    mode = 1;
                    break;
            }


            SetLock(true);

            // On page 0, the writes starting at address 26 are three frequency bytes, most
            // significant first, then the mode. The filter is written separately at address 52.
            SendOperation(EOpCode.PGE, 0x00);
            WriteByte(EOpCode.ADR, 26);
            // Example: 10,000,000 Hz gives 10000 × 376.635223 + 0.5 = 3,766,352.73, which
            // truncates to 3,766,352 (0x397850), so the bytes are 0x39, 0x78, 0x50. The 32 MHz
            // clamp keeps the result near 12.05 million, below 2^24, so three bytes are enough.
            int tF = (int)((double)frequency / 1000 * 376.635223 + 0.5d);

            WriteByte(EOpCode.WRD, (byte)((tF >> 16) & 0xFF));
            WriteByte(EOpCode.WRD, (byte)((tF >> 8) & 0xFF));
            WriteByte(EOpCode.WRD, (byte)((tF >> 0) & 0xFF));
            WriteByte(EOpCode.WRD, tMode);
            WriteByte(EOpCode.ADR, 52);
            WriteByte(EOpCode.WRD, tFilter);


            ExecuteRoutine(ERoutine.SetAll);

            SetLock(false);

            // If a write throws, the exception leaves the method before these assignments, so the
            // cache keeps its previous values.
            cmode = tMode;
            cfilter = tFilter;
            cfrequency = frequency;

            return Result.OK;
        }

        /// <summary>
        /// Stale input is discarded first, so the byte read back is the reply to this ReadSignal
        /// request. Squelch is always reported open. A timeout returns offline at once; any other
        /// exception is logged and the thread sleeps 5 s before returning offline. A failing write
        /// from ExecuteRoutine is outside the try and propagates.
        /// </summary>
        public Result GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal)
        {
            COM.DiscardInBuffer();
            ExecuteRoutine(ERoutine.ReadSignal);
            try
            {
                Signal = (byte)COM.ReadByte();
                SquelchOpen = true;
                Online = true;
                return Result.OK;
            }
            catch (Exception e)
            {
                if (!(e is TimeoutException))
                {
                    Logger.LogA(e);
                    Thread.Sleep(5000);
                }
                Online = false;
                return Result.ERR_Offline;
            }
        }

        /// <summary>
        /// Squelch writes Value unchanged to address 20. AGC writes 0 or 0x02 to address 50. Here
        /// page selection goes through WriteByte, so an SRH 0 operation precedes PGE 0.
        /// </summary>
        public Result SetOption(ReceiverOptions Option, ref byte Value)
        {
            switch (Option)
            {
                case ReceiverOptions.Squelch:
                    SetLock(true);
                    WriteByte(EOpCode.PGE, 0x00);
                    WriteByte(EOpCode.ADR, 20);
                    WriteByte(EOpCode.WRD, Value);
                    ExecuteRoutine(ERoutine.SetAll);
                    SetLock(false);
                    return Result.OK;
                case ReceiverOptions.AGC:
                    SetLock(true);
                    WriteByte(EOpCode.PGE, 0x00);
                    WriteByte(EOpCode.ADR, 50);
                    // Example: a Value of 5 writes 0x02 and returns Value as 1, so callers only
                    // ever see 0 or 1.
                    if (Value == 0)
                    {
                        WriteByte(EOpCode.WRD, 0);
                    }
                    else
                    {
                        Value = 1;
                        WriteByte(EOpCode.WRD, 0x02);
                    }
                    ExecuteRoutine(ERoutine.SetAll);
                    SetLock(false);
                    return Result.OK;
                // Frequency, mode, filter and signal are listed in Options but are handled by
                // SetTuning and GetStatus, so this path returns ERR_Func for them.
                default: return Result.ERR_Func;
            }
        }
    }
}
