/*
 * Talks to an external radio process over a line-based ASCII protocol of space-separated fields,
 * while subclasses supply the transport through Connect and Disconnect. Open calls ReConnect,
 * which closes any old stream and opens a new one. It then logs in with the configured password
 * and reads capability lines until RDY, answering CFG lookups from the configuration along the
 * way. After that, GetStatus, SetOption and SetTuning each write one command and read lines until
 * an OK or ERR reply. Unsolicited lines in between go to ProcessMessage, which updates state, mode
 * lists and radio text and raises the events. _State, shared by all of them, decides which calls
 * are attempted. Configure must run before Open, since the login reads Configuration.
 */
using System;
using System.IO;
using System.Text;
using URadioServer;
using URadioServer.Radio;

namespace Radio.External {
    public abstract class Protocol : IPluginSettings, IReceiver {
        protected abstract void Disconnect();
        protected abstract Stream Connect();

        private Stream _Stream;
        private StreamReader _Reader;
        private StreamWriter _Writer;
        /// <summary>
        /// GetStatus works in 0x14 or 0x64, while SetOption and SetTuning need 0x64. A failed
        /// command sets 0x65, which matches neither, so the next GetStatus reconnects.
        /// </summary>
        private int _State; /* 0x000: Offline
                             * 0x001: Connecting
                             * 0x014: Connected
                             * 0x064: Ready */
        private string _RadioText;

        public event EventHandler<AvailableModesChangedEventArgs> AvailableModesChanged;
        public event EventHandler<RadioTextChangedEventArgs> RadioTextChanged;

        /// <summary>
        /// Empty arrays give readers non-null values before the first connection.
        /// </summary>
        public Protocol() {
            AvailableFilters = new byte[0];
            AvailableModes = new byte[0];
            Capabilities = new ReceiverCapabilities();
            Capabilities.Bands = new FrequencyRange[0];
            _State = 0;
        }

        /// <summary>
        /// The default "Radio.External.Password" value matches the fallback used in the login line.
        /// </summary>
        public virtual UserSetting[] GetSettings() {
            return new UserSetting[] {
                UserSetting.NewText("Radio.External.Password", "default")
            };
        }
        public byte[] AvailableFilters { get; private set; }
        public byte[] AvailableModes { get; private set; }
        public ReceiverCapabilities Capabilities { get; private set; }
        public void Configure(ISettingsCollection Config) {
            Configuration = Config;
        }
        protected ISettingsCollection Configuration { get; private set; }
        /// <summary>
        /// Blocks for the whole handshake. On failure it returns after a 5-second pause instead of
        /// throwing.
        /// </summary>
        public void Open() {
            _State = 0;
            ReConnect();
        }
        /// <summary>
        /// EXIT and the closing of the writer, reader and stream are each best-effort, so a dead
        /// link or fields that are still null do not stop the cleanup. ReConnect calls this first,
        /// so Disconnect also runs before every Connect, including the first.
        /// </summary>
        public void Close() {
            _State = 0;
            try { _Writer.WriteLine("EXIT"); } catch {}
            try { _Writer.Close(); _Reader.Close(); _Stream.Close(); } catch {}
            _Writer = null;
            _Reader = null;
            _Stream = null;
            Disconnect();
        }
        /// <summary>
        /// Sends POLL and expects "OK &lt;online&gt; &lt;signal&gt;". For example, "OK 1 42" sets
        /// Online true, the state to Ready (0x64) and Signal to 42. SquelchOpen is set true on
        /// every OK. In any other state it reconnects, blocking, and returns ERR_Offline even if
        /// the reconnect worked, so success shows only on a later poll.
        /// </summary>
        public Result GetStatus(ref bool Online, ref bool SquelchOpen, ref byte Signal) {
            if (_State == 0x14 || _State == 0x64) {
                try {
                    _Writer.WriteLine("POLL");
                    string[] Reply = ReadReply();
                    if (Reply[0].Equals("OK", StringComparison.OrdinalIgnoreCase)) {
                        Online = (int.Parse(Reply[1]) != 0);
                        if (Online) {
                            _State = 0x64;
                        } else {
                            _State = 0x14;
                        }
                        Signal = byte.Parse(Reply[2]);
                        SquelchOpen = true;
                        return Result.OK;
                    } else {
                        return Result.ERR_Unknown;
                    }
                } catch (Exception ex) {
                    // Read timeouts (60 s), malformed numbers and a closed stream all land here.
                    // The state leaves 0x14 and 0x64 so the next GetStatus reconnects.
                    _State = 0x65;
                    Logger.LogA(ex);
                    return Result.ERR_Unknown;
                }
            } else {
                ReConnect();
                return Result.ERR_Offline;
            }
        }
        /// <summary>
        /// Sends "OPTION &lt;option number&gt; &lt;value&gt;", and the value in the reply is
        /// written back to Value. For example, a request for 5 answered "OK 3" leaves Value at 3.
        /// An OK with no second field throws inside the try and ends up as 0x65.
        /// </summary>
        public Result SetOption(ReceiverOptions Option, ref byte Value) {
            string[] Reply = null;
            if (_State == 0x64) {
                try {
                    _Writer.WriteLine("OPTION " + ((byte)Option).ToString() + " " + Value.ToString());
                    Reply = ReadReply();
                    if (Reply[0].Equals("OK", StringComparison.OrdinalIgnoreCase)) {
                        Value = byte.Parse(Reply[1]);
                        return Result.OK;
                    } else {
                        return Result.ERR_Unknown;
                    }
                } catch (Exception ex) {
                    _State = 0x65;
                    Logger.LogA(ex);
                    return Result.ERR_Unknown;
                }
            } else {
                return Result.ERR_Offline;
            }
        }
        /// <summary>
        /// The reply must have at least four fields. For example, "TUNE 7100000 1 2" answered "OK
        /// 7099000 1 2" moves frequency to 7099000. A shorter OK returns ERR_Unknown and leaves the
        /// ref arguments unchanged.
        /// </summary>
        public Result SetTuning(ref ulong frequency, ref byte mode, ref byte filter) {
            string[] Reply = null;
            if (_State == 0x64) {
                try {
                    _Writer.WriteLine("TUNE " + frequency.ToString() + " " + mode.ToString() + " " + filter.ToString());
                    Reply = ReadReply();
                    if (Reply.Length >= 4 && Reply[0].Equals("OK", StringComparison.OrdinalIgnoreCase)) {
                        frequency = ulong.Parse(Reply[1]);
                        mode = byte.Parse(Reply[2]);
                        filter = byte.Parse(Reply[3]);
                        return Result.OK;
                    } else {
                        return Result.ERR_Unknown;
                    }
                } catch (Exception ex) {
                    _State = 0x65;
                    Logger.LogA(ex);
                    return Result.ERR_Unknown;
                }
            } else {
                return Result.ERR_Offline;
            }
        }
        /// <summary>
        /// Timeouts are 60 s for reads and 1 s for writes. AutoFlush sends each WriteLine at once,
        /// and the newline is fixed to "\n" whatever the platform.
        /// </summary>
        private bool ReConnect() {
            string[] InitMessage = null;
            try {
                Close();
                _Stream = Connect();
                if (_Stream != null) {
                    _Stream.ReadTimeout = 60000;
                    _Stream.WriteTimeout = 1000;
                    _Reader = new StreamReader(_Stream, Encoding.ASCII);
                    _Writer = new StreamWriter(_Stream, Encoding.ASCII);
                    _Writer.AutoFlush = true;
                    _Writer.NewLine = "\n";
                    _State = 0x01;
                    // The password is percent-escaped so that a space in it cannot split the field
                    // list.
                    _Writer.WriteLine("RADIO CONTROL 1 " + Uri.EscapeDataString(Configuration.GetItem("Radio.External.Password", "default")));
                    // ReadMessage, not ReadReply, is used here: during login no line is dispatched
                    // to ProcessMessage, and the first line must start with OK.
                    InitMessage = ReadMessage();
                    if (!InitMessage[0].Equals("OK", StringComparison.OrdinalIgnoreCase)) {
                        Logger.LogA("Radio.External.Connect: " + InitMessage[0]);
                        _State = 0x00;
                        // These 5-second pauses throttle retries, because GetStatus calls
                        // ReConnect on every poll while offline.
                        System.Threading.Thread.Sleep(5000);
                        return false;
                    }
                    // Modes and filters are cleared so a new session does not inherit the last
                    // one's; bands are replaced as a whole when CAP BND arrives.
                    Capabilities.Modes.Clear();
                    Capabilities.Filters.Clear();
                    bool ready = false;
                    while (!ready) {
                        InitMessage = ReadMessage();
                        switch (InitMessage[0].ToUpperInvariant()) {
                            case "RDY":
                                ready = true;
                                break;
                            case "CAP":
                                switch (InitMessage[1].ToUpperInvariant()) {
                                    case "BND":
                                        // Fields after "CAP BND" are start/end pairs. "CAP BND 100
                                        // 200 300 400" has 6 fields, (6-2)/2 = 2 ranges, (100,200)
                                        // and (300,400); a lone trailing field is dropped by the
                                        // integer division.
                                        Capabilities.Bands = new FrequencyRange[(InitMessage.Length - 2) / 2];
                                        for (int i = 0; i < Capabilities.Bands.Length; i++) {
                                            Capabilities.Bands[i] = new FrequencyRange(ulong.Parse(InitMessage[2 * i + 2]), ulong.Parse(InitMessage[2 * i + 3]));
                                        }
                                        break;
                                    case "MOD":
                                        Capabilities.Modes.Add(byte.Parse(InitMessage[2]), Uri.UnescapeDataString(InitMessage[3]));
                                        break;
                                    case "FIL":
                                        Capabilities.Filters.Add(byte.Parse(InitMessage[2]), Uri.UnescapeDataString(InitMessage[3]));
                                        break;
                                    // CAP POLL and CAP TXT are accepted and ignored. An unknown
                                    // CAP sub-command gets ERR CMD without ending the handshake.
                                    case "POLL":
                                        break;
                                    case "TXT":
                                        break;
                                    default:
                                        _Writer.WriteLine("ERR CMD");
                                        break;
                                }
                                break;
                            case "CFG":
                                // The remote side reads configuration values by name: the reply is
                                // OK with the escaped value, or ERR NAME.
                                if (!Configuration.Contains(InitMessage[1])) {
                                    _Writer.WriteLine("ERR NAME");
                                    break;
                                } else {
                                    _Writer.WriteLine("OK " + Uri.EscapeDataString(Configuration[InitMessage[1]]));
                                    break;
                                }
                            default:
                                _Writer.WriteLine("ERR CMD");
                                break;
                        }
                    }
                    // The available lists are rebuilt from the capability keys, and the event
                    // fires once. The state becomes Connected (0x14); Ready follows only after a
                    // POLL or STATUS reports the radio online.
                    AvailableModes = new byte[Capabilities.Modes.Count];
                    Capabilities.Modes.Keys.CopyTo(AvailableModes, 0);
                    AvailableFilters = new byte[Capabilities.Filters.Count];
                    Capabilities.Filters.Keys.CopyTo(AvailableFilters, 0);
                    if (AvailableModesChanged != null) AvailableModesChanged(this, new AvailableModesChangedEventArgs(AvailableModes, AvailableFilters));
                    _State = 0x14;
                    return true;
                } else {
                    _State = 0;
                    System.Threading.Thread.Sleep(5000);
                    return false;
                }
            } catch (Exception) {
                _State = 0;
                System.Threading.Thread.Sleep(5000);
                return false;
            }
        }
        /// <summary>
        /// Splits on single spaces, so two spaces in a row give an empty field. At end of stream
        /// ReadLine returns null and Split then throws, which every caller catches.
        /// </summary>
        private string[] ReadMessage() {
            string s = _Reader.ReadLine();
            return s.Split(new char[] { ' ' });
        }
        /// <summary>
        /// Lines other than OK or ERR are handed to ProcessMessage, whose rethrow aborts the
        /// current command.
        /// </summary>
        private string[] ReadReply() {
            string[] Message;
            while (true) {
                Message = ReadMessage();
                if (Message[0].Equals("OK", StringComparison.OrdinalIgnoreCase) || Message[0].Equals("ERR", StringComparison.OrdinalIgnoreCase)) {
                    break;
                } else {
                    ProcessMessage(Message);
                }
            }
            return Message;
        }
        private void ProcessMessage(string[] Message) {
            try {
                switch (Message[0].ToUpperInvariant()) {
                    case "SIGNAL":
                        break;
                    case "STATUS":
                        // "STATUS 0" means Connected (0x14), and any other number means Ready
                        // (0x64).
                        if (int.Parse(Message[1]) == 0) {
                            _State = 0x14;
                        } else {
                            _State = 0x64;
                        }
                        break;
                    case "AVA":
                        switch (Message[1].ToUpperInvariant()) {
                            case "MOD":
                                // For example, "AVA MOD 1 3 4" replaces AvailableModes with
                                // {1,3,4}. The event below also fires after an unknown
                                // sub-command, with the lists unchanged.
                                AvailableModes = StringArrayToByteArray(Message, 2);
                                break;
                            case "FIL":
                                AvailableFilters = StringArrayToByteArray(Message, 2);
                                break;
                            default:
                                _Writer.WriteLine("ERR CMD");
                                break;
                        }
                        if (AvailableModesChanged != null) AvailableModesChanged(this, new AvailableModesChangedEventArgs(AvailableModes, AvailableFilters));
                        break;
                    case "TXT":
                        _RadioText = Uri.UnescapeDataString(Message[1]);
                        if (RadioTextChanged != null) RadioTextChanged(this, new RadioTextChangedEventArgs(_RadioText));
                        break;
                    case "LOG":
                        Logger.LogA("Radio.External: " + Uri.UnescapeDataString(Message[1]));
                        break;
                    default:
                        _Writer.WriteLine("ERR CMD");
                        break;
                }
            } catch (Exception ex) {
                // Logs the whole line for context, then rethrows so the command in progress fails.
                Logger.LogA("Radio.External.ProcessMessage: " + ex.Message + "; while processing message message \"" + String.Join(" ", Message) + "\"");
                throw;
            }
        }
        /// <summary>
        /// Parses every field from offset on, e.g. {"AVA","FIL","2","5"} with offset 2 gives {2,5}.
        /// When the array has exactly offset fields the result is empty.
        /// </summary>
        private byte[] StringArrayToByteArray(string[] sa, int offset) {
            int count = sa.Length - offset;
            byte[] ba = new byte[count];
            for (int i = 0; i < count; i++) {
                ba[i] = byte.Parse(sa[i + offset]);
            }
            return ba;
        }

        /// <summary>
        /// Only checks that a writer exists, not _State, and does not wait for a reply. A write
        /// failure propagates to the caller.
        /// </summary>
        public Result ChangeRadioText() {
            if (_Writer == null) return Result.ERR_Offline;
            _Writer.WriteLine("TXT CHG");
            return Result.OK;
        }
        public string RadioText { get { return _RadioText; } }
    }
}
