/*
 * Serves one connected control client of a radio receiver over an XML socket. ServeClient runs
 * init on the first message to detect the wire protocol, authenticate the session and pick a
 * receiver, then loops reading documents and dispatching each one through processMessage. Radio
 * and receiver events, the ping timer and other users' chat all write to the same socket from
 * other threads, so every multi-element write takes a lock on the socket object. Protocol 1
 * clients get packed legacy strings such as GETALL status lines, while protocol 2 and later get
 * structured elements such as TUNE, OPTION and USERS. Close tears down subscriptions, the timer
 * and the receiver registration, and the _closing flag turns later sends into no-ops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UCIS.Cci;
using System.Threading;
using UCIS.Net;
using URadioServer.Radio;
using System.Net;
using UCIS.Xml;
using System.Xml;
using System.IO;
using System.Net.Sockets;
using URadioServer.DraleTor;

namespace URadioServer
{
    /// <summary>
    /// Acts as the IRadioUser for a single control connection; one instance exists per socket and
    /// lives until Close.
    /// </summary>
    class GTController : IRadioUser
    {
        private ServerManager _server;
        private Timer _pingTimer;
        private ReceiverManager _receiver;
        /// <summary>
        /// Set once Close has passed its re-entry check; the reader loop, SendCommand and init all
        /// read it, so once it is true nothing more is written to the client.
        /// </summary>
        private bool _closing = false;
        /// <summary>
        /// Becomes true only near the end of a successful init and false again in Close; the status
        /// and tuning event handlers check it so they push nothing before the client has its
        /// initial state.
        /// </summary>
        private bool Authenticated = false;
        /// <summary>
        /// Stays 0 until init recognises the first message; 1 is the legacy MSG format, 2 the GT2
        /// format, and GTC clients state their own number, with higher values unlocking more
        /// structured output.
        /// </summary>
        private uint Protocol = 0;

        /// <summary>
        /// Set by /lock and cleared by /unlock in processChatCommand.
        /// </summary>
        public bool ExclusiveLock { get; private set; }

        public GTUser User { get; private set; }

        /// <summary>
        /// Assigned from outside; the /audiostream chat command acts on it only when it is not
        /// null.
        /// </summary>
        public HTTPAudioStream.Client AudioStream { get; set; }

        private XmlSocket Socket;
        private RadioManager Radio;

        public ReceiverManager Receiver { get { return _receiver; } }
        private ServerManager Server { get { return _server; } }
        public string UserName { get { if (User != null) return User.Name; else return null; } }
        string IRadioUser.Name { get { return UserName; } }

        /// <summary>
        /// Prefers the remote endpoint of a direct TCP stream, falls back to the address carried by
        /// a forwarded socket, and returns IPAddress.None when neither is available; init uses the
        /// result both for authentication and for the per-address connection limit.
        /// </summary>
        public IPAddress IP
        {
            get
            {
                if (Socket != null && Socket.BaseStream != null && Socket.BaseStream is TCPStream && ((TCPStream)Socket.BaseStream).Socket != null)
                    return ((IPEndPoint)((TCPStream)Socket.BaseStream).Socket.RemoteEndPoint).Address;

                if (Socket != null && Socket is ForwardedXmlSocket)
                    return (Socket as ForwardedXmlSocket).IP;

                return IPAddress.None;
            }
        }
        public string Session { get; private set; }

        /// <summary>
        /// Only stores the server and socket; nothing is sent or checked until ServeClient runs
        /// init.
        /// </summary>
        public GTController(ServerManager server, XmlSocket socket)
        {
            _server = server;
            Socket = socket;
            Radio = null;
        }
        /// <summary>
        /// Routes to the receiver's log once a receiver has been chosen, otherwise to the server
        /// logger; entries are labelled with the user name, or with the session key while the user
        /// is still unknown.
        /// </summary>
        public void Log(string text)
        {
            if (_receiver == null)
                _server.Logger.Log("Controller " + (UserName == null ? Session : UserName) + ": " + text);
            else
                _receiver.Log("Controller " + (UserName == null ? Session : UserName) + ": " + text);
        }

        /// <summary>
        /// Runs the whole handshake and returns false on any rejection, after sending the error the
        /// client's protocol expects: protocol 2 and later get ERROR with a reason, legacy clients
        /// only SETNAK. On success it has sent the initial state, subscribed to events, registered
        /// with the receiver and started pinging.
        /// </summary>
        private bool init(XmlDocument firstMessage)
        {
            TCPStream tcp = Socket.BaseStream as TCPStream;
            if (tcp != null)
            {
                tcp.Tag = this;
                tcp.NoDelay = true;
                // Two minutes without any incoming document makes a read time out, which
                // ServeClient turns into Close; the 100 ms write timeout limits how long a stalled
                // client can hold the socket lock during a write.
                tcp.ReadTimeout = 2 * 60 * 1000; // 2 min
                tcp.WriteTimeout = 100;
            }

            // The legacy MSG text carries the session after the first colon, so "x:abc" yields
            // session "abc"; GT2 puts it in a Session element, and GTC gives SID plus an explicit
            // PROTO number.
            if (firstMessage.FirstChild.Name == "MSG")
            {
                // Legacy protocol
                Session = firstMessage.FirstChild.FirstChild.Value.Split(new char[] { ':' }, 2)[1];
                Protocol = 1;
            }
            else if (firstMessage.FirstChild.Name == "GT2")
            {
                // Protocol 2
                Session = firstMessage.FirstChild["Session"].FirstChild.Value;
                Protocol = 2;
            }
            else if (firstMessage.FirstChild.Name == "GTC")
            {
                // Protocol 3
                Session = firstMessage.FirstChild["SID"].FirstChild.Value;
                Protocol = uint.Parse(firstMessage.FirstChild["PROTO"].FirstChild.Value);
            }
            else
            {
                SendCommand("ERROR", "PROTOCOL");
                SendCommand("SETNAK", "");
                Log("Rejected connection: could not detect protocol version");
                return false;
            }

            uint receiverId;
            // AuthUser resolves the session key and client address to a user and the receiver id
            // the key was issued for; a null user means the key was not accepted.
            User = _server.DraleTor.AuthUser(Session, IP, out receiverId);

            if (User == null)
            {
                Log("Rejected connection: invalid key");
                if (Protocol > 1)
                    SendCommand("ERROR", "EXPIRED");
                else
                    SendCommand("SETNAK", "");
                return false;
            }

            // Receiver id 0 means no specific receiver, so the first hosted receiver is used, or
            // none when the server hosts none, which the next check then rejects.
            if (receiverId == 0)
            {
                if (_server.Receivers.Count == 0)
                    _receiver = null;
                else
                    _receiver = _server.Receivers[0];
            }
            else
                _receiver = _server.GetReceiver(receiverId);

            if (_receiver == null)
            {
                if (Protocol > 1)
                    SendCommand("ERROR", "RECEIVER");
                else
                    SendCommand("SETNAK", "");
                Log("Rejected connection: receiver not hosted here: " + receiverId);
                return false;
            }

            // These limits are checked before this controller is added to the receiver at the end
            // of init, so the counts cover existing entries only: a session is refused once it
            // already has two, a user once it has three and an address once it has four. Users
            // above level 100 skip the user and address limits, and user ID 0 skips the per-user
            // limit.
            if (this.Receiver.GetUsersBySession(Session).Length > 1)
            {
                Log("Rejected connection: connection limit for this session has been reached");
                if (Protocol > 1)
                    SendCommand("ERROR", "USERLIMIT");
                else
                    SendCommand("SETNAK", "");
                return false;
            }

            if (User.ID != 0 && User.Level <= 100 && this.Receiver.GetUsersByUID(User.ID).Length > 2)
            {
                Log("Rejected connection: connection limit for this user has been reached");
                if (Protocol > 1)
                    SendCommand("ERROR", "USERLIMIT");
                else
                    SendCommand("SETNAK", "");
                return false;
            }

            if (User.Level <= 100 && this.Receiver.GetUsersByIP(IP).Length > 3)
            {
                Log("Rejected connection: connection limit for this IP address has been reached");
                if (Protocol > 1)
                    SendCommand("ERROR", "IPLIMIT");
                else
                    SendCommand("SETNAK", "");
                return false;
            }

            // Handshake replies differ by protocol: legacy clients get a SESSION reply, protocol 3
            // and above get PROTOCOL capped at 3 (a client announcing 5 is told 3), and protocol 2
            // and above get the server version.
            if (Protocol == 1)
                SendCommand("SESSION", "10000");
            if (Protocol > 2)
                SendCommand("PROTOCOL", Math.Min(Protocol, 3).ToString());
            if (Protocol > 1)
                SendCommand("VERSION", ServerManager.Version.ToString());

            Radio = _receiver.RadioManager;

            if (Protocol > 1)
            {
                // Without a radio manager the receiver cannot be tuned, so only a fixed TUNE
                // carrying the receiver's configured frequency with mode and filter 0 is sent.
                if (Radio == null)
                {
                    lock (Socket)
                    {
                        Socket.WriteStartDocument();
                        Socket.WriteStartElement("TUNE");
                        Socket.WriteElementString("F", Receiver.RadioFrequency.ToString());
                        Socket.WriteElementString("M", "0");
                        Socket.WriteElementString("B", "0");
                        Socket.WriteEndElement();
                        Socket.WriteEndDocument();
                    }
                }
                else
                {
                    // Sends the mode, filter and option catalogues as three separate documents,
                    // each item pairing a numeric ID with a name, and options also carrying their
                    // current value; holding one lock across all three keeps other writers from
                    // landing a document between them.
                    lock (Socket)
                    {
                        Socket.WriteStartDocument();
                        Socket.WriteStartElement("MODES");
                        foreach (KeyValuePair<byte, string> m in Radio.Capabilities.Modes)
                        {
                            Socket.WriteStartElement("Item");
                            Socket.WriteElementString("ID", m.Key.ToString());
                            Socket.WriteElementString("Name", m.Value);
                            Socket.WriteEndElement();
                        }
                        Socket.WriteEndElement();
                        Socket.WriteEndDocument();

                        Socket.WriteStartDocument();
                        Socket.WriteStartElement("FILTERS");
                        foreach (KeyValuePair<byte, string> f in Radio.Capabilities.Filters)
                        {
                            Socket.WriteStartElement("Item");
                            Socket.WriteElementString("ID", f.Key.ToString());
                            Socket.WriteElementString("Name", f.Value);
                            Socket.WriteEndElement();
                        }
                        Socket.WriteEndElement();
                        Socket.WriteEndDocument();

                        Socket.WriteStartDocument();
                        Socket.WriteStartElement("OPTIONS");
                        foreach (ReceiverOptions o in Radio.Capabilities.Options)
                        {
                            Socket.WriteStartElement("Item");
                            Socket.WriteElementString("ID", ((byte)o).ToString());
                            Socket.WriteElementString("Name", o.ToString());
                            Socket.WriteElementString("Value", Radio.GetOption(o).ToString());
                            Socket.WriteEndElement();
                        }
                        Socket.WriteEndElement();
                        Socket.WriteEndDocument();
                    }

                    // The live state follows the catalogues: the currently selectable modes and
                    // filters, the current tuning and the signal level.
                    SendAvailableModes(Radio.AvailableModes, Radio.AvailableFilters);
                    SendTuning();
                    SendSignal(Radio.Signal);
                }

                lock (Socket)
                {
                    Socket.WriteStartDocument();
                    Socket.WriteStartElement("STREAMS");

                    // Through a forwarding proxy in Files relay mode only the first encoder's
                    // mountpoint is sent; otherwise every encoder's mountpoint is listed, and the
                    // STREAMS element is left empty when there are no encoders.
                    if (Socket is ForwardedXmlSocket && _server.RelayMode == ServerManager.RelayModes.Files && Receiver.Audio.Encoders != null && Receiver.Audio.Encoders.Length > 0)
                    {
                        // In this case, the string does not matter, the proxy will discard it anyway
                        Socket.WriteElementString("STREAM", Receiver.Audio.Encoders[0].Mountpoint);
                    }
                    else if (Receiver.Audio.Encoders != null)
                    {
                        foreach (AudioEncoder e in Receiver.Audio.Encoders)
                        {
                            Socket.WriteElementString("STREAM", e.Mountpoint);
                        }
                    }
                    Socket.WriteEndElement();
                    Socket.WriteEndDocument();
                }

                ForceSendUserList();
            }

            // For protocol 2 and later SendStatusLine returns at once, so only legacy clients
            // receive a status line here.
            SendStatusLine();

            // Subscriptions are made before Authenticated is set; the status and tuning handlers
            // check that flag, so they stay silent until the band guide and node info lists below
            // have been sent.
            Receiver.UsersChanged += _receiver_UsersChanged;
            if (Radio != null)
            {
                Radio.OptionChanged += _radio_OptionChanged;
                Radio.AvailableModesChanged += _radio_AvailableModesChanged;
                Radio.RadioTextChanged += _radio_radioTextChanged;
                Radio.StatusChanged += _radio_StatusChangedA;
                Radio.TuningChanged += _radio_TuningChangedA;
            }
            // The band guide list is sent with empty lines dropped, while the node info list keeps
            // them as single spaces.
            SendListFile("GETBND", "bandguide/bandguides.txt", false);
            SendListFile("GETLST", "NodeInfo.txt", true);

            Authenticated = true;

            ChatMessage("----------------------");
            ChatMessage("* Welcome " + UserName);

            ChatMessage("----------------------");

            // Announces the join to everyone on the receiver, adding the location in parentheses
            // when it is known.
            Receiver.BroadcastMessage("* " + UserName + (User.Location != null ? " (" + User.Location + ")" : "") + " has joined");

            // Close can run during the handshake, for example when a send fails inside
            // SendCommand; in that case the controller is not registered with the receiver and no
            // ping timer is started.
            if (_closing)
            {
                Log("* Controller " + UserName + " has been closed before GTController.init()!");
                return false;
            }

            Receiver.AddController(this);
            // The first PING goes out after 15 seconds and then every 30 seconds on a timer
            // thread; processMessage ignores PONG replies, but they still count as incoming data
            // for the two-minute read timeout.
            _pingTimer = new Timer(sendPing, null, 15000, 30000);
            return true;
        }

        /// <summary>
        /// Timer callback; SendCommand turns any write failure into Close, so no exception leaves
        /// the callback.
        /// </summary>
        private void sendPing(object state)
        {
            SendCommand("PING", "");
        }

        /// <summary>
        /// Entry point for the connection's reader thread; it returns only when the connection
        /// ends, and every exception type ends in Close with a reason for the log.
        /// </summary>
        public void ServeClient(XmlDocument FirstMessage)
        {
            try
            {
                if (!init(FirstMessage))
                {
                    // Clearing the flag makes the following Close take its full path, including
                    // logging and closing the socket, even when init returned false because
                    // _closing was already set.
                    _closing = false;
                    this.Close("Error in initialization");
                    return;
                }

                while (!_closing)
                {
                    // A null document means the stream ended; EndOfStreamException is an
                    // IOException, so it is reported through the I/O branch below.
                    XmlDocument Doc = Socket.ReadDocument();
                    if (Doc == null) throw new EndOfStreamException();

                    string[] Arg;

                    // Legacy MSG text is split at the first colon into command and argument, and a
                    // leading "10000", the SESSION value init sends to legacy clients, is removed,
                    // so "10000SETQRG:7100000" becomes command "SETQRG" with argument "7100000".
                    // Other formats use the root element name as the command and its first child's
                    // value as the argument, which stays null for an empty element.
                    if (Doc.FirstChild.Name == "MSG")
                    {
                        Arg = Doc.FirstChild.FirstChild.Value.Split(new char[] { ':' }, 2);
                        if (Arg[0].StartsWith("10000"))
                            Arg[0] = Arg[0].Substring(5);
                    }
                    else
                    {
                        Arg = new string[2];
                        Arg[0] = Doc.FirstChild.Name;
                        if (Doc.FirstChild.HasChildNodes)
                            Arg[1] = Doc.FirstChild.FirstChild.Value;
                    }

                    processMessage(Arg, Doc);
                }
            }
            catch (SocketException ex)
            {
                Close("SocketException: " + ex.Message);
            }
            catch (TimeoutException ex)
            {
                Close("Timeout: " + ex.Message);
            }
            catch (IOException ex)
            {
                Close("I/O Exception: " + ex.Message);
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
                Close("Exception in ServeClient: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles chat text that starts with a slash; each command is gated by the user's level,
        /// and text that matches no allowed command, including one the user lacks the level for, is
        /// broadcast as ordinary chat. Any exception, such as a bad number, is reported back only
        /// to this user and logged.
        /// </summary>
        private void processChatCommand(string msg)
        {
            try
            {
                if (this.User.Level >= 75 && msg.StartsWith("/lock"))
                {
                    ExclusiveLock = true;
                    Radio.SetLockLevel(RadioManager.LockLevel.Owner);
                    this.Receiver.BroadcastMessage("* Receiver has been locked by " + UserName);
                    return;
                }
                if (this.User.Level >= 70 && msg.StartsWith("/unlock"))
                {
                    ExclusiveLock = false;
                    Radio.SetLockLevel(RadioManager.LockLevel.Guest);
                    this.Receiver.BroadcastMessage("* Receiver has been unlocked by " + UserName);
                    return;
                }
                if (this.User.Level >= 100 && msg.StartsWith("/admin"))
                {
                    // The parsed command is run by the server's command interpreter, and its
                    // result, or the lack of one, is echoed back to this user as chat.
                    CciCommand cmd = CciCommand.Parse(msg, true, true, true).Jump(1);
                    _server.ProcessCci(cmd);
                    if (cmd.Result == null)
                        ChatMessage("CCI: No result");
                    else
                        ChatMessage("CCI: " + cmd.Result.ToString());
                    return;
                }

                if (msg.StartsWith("/option"))
                {
                    // Expects "/option <id> <value>", so "/option 5 10" sets option 5 to 10;
                    // missing or non-numeric parts throw and end up in the catch below.
                    string[] args = msg.Split(' ');
                    trySetOption((ReceiverOptions)byte.Parse(args[1]), byte.Parse(args[2]));
                    return;
                }

                if (msg.StartsWith("/audiostream") && AudioStream != null)
                {
                    // Substring(13) skips "/audiostream " including the space, so "/audiostream 1"
                    // asks the stream to switch to encoder 1.
                    if (AudioStream.SwitchEncoder(int.Parse(msg.Substring(13))))
                        ChatMessage("AudioStream: switched stream");
                    else
                        ChatMessage("AudioStream: could not switch stream");
                    return;
                }
                // The offsets 15 and 14 skip "/audio downmix " and "/audio volume " including the
                // trailing space, so "/audio volume 80" sets the volume to 80.
                if (this.User.Level >= 70 && msg.StartsWith("/audio downmix"))
                {
                    Receiver.Audio.DownMix = int.Parse(msg.Substring(15));
                    return;
                }
                if (this.User.Level >= 70 && msg.StartsWith("/audio volume"))
                {
                    Receiver.Audio.Volume = int.Parse(msg.Substring(14));
                    return;
                }
                Receiver.BroadcastMessage("[" + UserName + "] " + msg);
            }
            catch (Exception e)
            {
                ChatMessage("* Command error: " + e.Message);
                Log(e.ToString());
            }
        }

        /// <summary>
        /// Dispatches one command; Arg[1] is the text argument, null for empty elements, and Msg is
        /// the whole document for formats whose fields are child elements. Tuning commands break
        /// out silently when there is no radio manager, while option commands go through
        /// trySetOption, which tells the user instead.
        /// </summary>
        private void processMessage(string[] Arg, XmlDocument Msg)
        {
            switch (Arg[0])
            {
                case "PING":
                    SendCommand("PONG", "");
                    break;
                case "GETUSR":
                case "GETUSERS":
                    ForceSendUserList();
                    break;
                case "SETCHT":
                case "CHAT":
                    // Chat without an argument is dropped; text starting with a slash is a
                    // command, and anything else is broadcast with the sender's name in brackets.
                    if (Arg[1] == null) break;
                    if (Arg[1][0] == '/')
                    {
                        processChatCommand(Arg[1]);
                    }
                    else
                    {
                        Receiver.BroadcastMessage("[" + UserName + "] " + Arg[1]);
                    }
                    break;
                case "SETQRG":
                    if (Radio == null) break;
                    {
                        // A non-numeric frequency is ignored; otherwise the new frequency is
                        // passed with mode and filter 0.
                        ulong NewF = 0;
                        if (!ulong.TryParse(Arg[1], out NewF))
                            break;
                        ChatSendError("Tune", Radio.SetTuning(this, NewF, 0, 0));
                    } break;

                case "TUNE":
                    if (Radio == null) break;
                    {
                        ulong NewF = 0;
                        byte NewM = 0, NewB = 0;
                        // FRel gives a signed offset from the current frequency instead of an
                        // absolute F; a negative offset such as -1000 becomes a very large ulong
                        // whose addition wraps around under unchecked arithmetic, so 7100000
                        // becomes 7099000. Fields that fail to parse stay 0, and when all three
                        // are 0 nothing is sent to the radio.
                        if (Msg.FirstChild["FRel"] == null)
                            ulong.TryParse(Msg.FirstChild["F"].FirstChild.Value, out NewF);
                        else
                            NewF = Radio.Frequency + (ulong)long.Parse(Msg.FirstChild["FRel"].FirstChild.Value);
                        byte.TryParse(Msg.FirstChild["M"].FirstChild.Value, out NewM);
                        byte.TryParse(Msg.FirstChild["B"].FirstChild.Value, out NewB);
                        if (NewF <= 0 && NewM <= 0 && NewB <= 0) break;
                        ChatSendError("Tune", Radio.SetTuning(this, NewF, NewM, NewB));
                    } break;

                case "SETMOD":
                    if (Radio == null) break;

                    // The legacy argument packs the mode digit at index 1 and the filter digit at
                    // index 3, so "0102" selects USB with filter value 15; mode code 4 and any
                    // unknown mode or filter code map to 0. Shorter arguments are ignored.
                    if (Arg[1].Length < 4)
                        return;
                    EModulation NewMode;
                    switch (byte.Parse(Arg[1].Substring(1, 1))) // mode
                    {
                        case 0: NewMode = EModulation.LSB; break;
                        case 1: NewMode = EModulation.USB; break;
                        case 2: NewMode = EModulation.AM; break;
                        case 3: NewMode = EModulation.CW; break;
                        case 5: NewMode = EModulation.NFM; break;
                        case 6: NewMode = EModulation.WFM; break;
                        default: NewMode = (EModulation)0; break;
                    }
                    byte NewFilter;
                    switch (byte.Parse(Arg[1].Substring(3, 1))) // filter
                    {
                        case 0: NewFilter = 3; break;
                        case 1: NewFilter = 6; break;
                        case 2: NewFilter = 15; break;
                        case 3: NewFilter = 50; break;
                        case 4: NewFilter = 230; break;
                        default: NewFilter = 0; break;
                    }
                    ChatSendError("Mode/Filter", Radio.SetTuning(this, 0, (byte)NewMode, NewFilter));
                    break;

                case "SETSTM":
                    // The legacy option commands take the value as a decimal byte; a non-numeric
                    // or out-of-range value throws here, and ServeClient's catch then closes the
                    // connection.
                    trySetOption(ReceiverOptions.StereoMono, byte.Parse(Arg[1]));
                    break;

                case "SETAGC":
                    trySetOption(ReceiverOptions.AGC, byte.Parse(Arg[1]));
                    break;

                case "SETATT":
                    trySetOption(ReceiverOptions.Attenuator, byte.Parse(Arg[1]));
                    break;

                case "SETSQL":
                    // SETSQL takes a percentage and scales it to 0..255: 50 becomes 128, and 100
                    // would give 256, which Math.Min caps at 255.
                    trySetOption(ReceiverOptions.Squelch, (byte)Math.Min(byte.Parse(Arg[1]) * 2.56, 255));
                    break;

                case "SQUELCH":
                    // SQUELCH takes the raw 0..255 value without scaling.
                    trySetOption(ReceiverOptions.Squelch, byte.Parse(Arg[1]));
                    break;

                case "OPTION":
                    // A Rel element adjusts the option relative to its current value, otherwise a
                    // Value element sets it absolutely; a message with neither is ignored.
                    if (Msg.FirstChild["Rel"] != null)
                    {
                        trySetOption((ReceiverOptions)byte.Parse(Msg.FirstChild["ID"].FirstChild.Value), int.Parse(Msg.FirstChild["Rel"].FirstChild.Value), true);
                    }
                    else
                        if (Msg.FirstChild["Value"] != null)
                        {
                            trySetOption((ReceiverOptions)byte.Parse(Msg.FirstChild["ID"].FirstChild.Value), int.Parse(Msg.FirstChild["Value"].FirstChild.Value), false);
                        }
                    break;

                case "DISP":
                    if (Radio == null) break;
                    Radio.ChangeRadioText(this);
                    break;

                case "GETLIST":
                    // GETLIST 0 sends the user log and any other number N sends bandguide/N.txt,
                    // so 3 sends bandguide/3.txt; both keep empty lines. Because the argument goes
                    // through int.Parse, only a number, never arbitrary text, reaches the path.
                    int OffsetList = int.Parse(Arg[1]);
                    if (OffsetList == 0)
                    {
                        SendListFile("ADDLIST", "bandguide/user.log");
                    }
                    else
                    {
                        SendListFile("ADDLIST", "bandguide/" + OffsetList.ToString() + ".txt");
                    }
                    break;

                case "GETLST":
                    int OffsetGetList = 0;
                    // An argument starting with "u" selects the user log; otherwise the digits
                    // before the first dot are used, so "12.txt" loads bandguide/12.txt and "0"
                    // loads NodeInfo.txt, while a value that does not parse sends nothing.
                    if (Arg[1][0] == 'u')
                    {
                        SendListFile("GETLST", "bandguide/user.log");
                        break;
                    }
                    if (!int.TryParse(Arg[1].Split(new char[] { '.' })[0], out OffsetGetList)) break;
                    if (OffsetGetList == 0)
                    {
                        SendListFile("GETLST", "NodeInfo.txt", true);
                        break;
                    }
                    SendListFile("GETLST", "bandguide/" + OffsetGetList.ToString() + ".txt");

                    break;

                case "SETLOG":
                    // Appends the entry to the shared user log under a header of user name plus
                    // UTC date and time, followed by a separator line; GETLIST 0 and GETLST u read
                    // the same file back.
                    File.AppendAllText("bandguide/user.log", "[" + UserName + " @ " + DateTime.UtcNow.ToShortDateString() + " " + DateTime.UtcNow.ToShortTimeString() + "]\n" + Arg[1] + "\n============================================\n", Encoding.UTF8);
                    break;

                case "AUDIO":
                    // The PLAY reply gives the client an audio URL built from this session and the
                    // requested quality; when the server relays, or the client arrives through a
                    // forwarding proxy, the configured relay URL is used as the prefix if one is
                    // set.
                    this.ChatMessage("* Starting audio: " + Arg[1] + " quality.");
                    if (Server.RelayMode != ServerManager.RelayModes.None || Socket is ForwardedXmlSocket)
                    {
                        if (Server.AudioRelayUrl != null)
                            SendCommand("PLAY", Server.AudioRelayUrl + "s/" + Session + "/" + Arg[1]);
                        else
                            SendCommand("PLAY", "/audio/s/" + Session + "/" + Arg[1]);
                    }
                    else
                    {
                        SendCommand("PLAY", "/audio/s/" + Session + "/" + Arg[1]);
                    }
                    break;

                case "SETSCN":
                    ChatMessage("* Scanning is not supported!");
                    break;

                case "CLOSE":
                    Close("Quit");
                    break;

                case "GLOBALCHAT":
                    // Global chat is forwarded to the hub only while the hub connection is up;
                    // otherwise it is dropped without notice.
                    if (Server.HubConnected)
                        Server.Hub.SendGlobalChatMessage(Receiver, this, Arg[1]);
                    break;

                case "EXT":
                    {
                        // Child elements make up the message: CMD and CTX are pulled out, SRC is
                        // discarded because ExtMessage writes its own on delivery, and every other
                        // element becomes an argument. A repeated element name makes
                        // Dictionary.Add throw, which ends the connection through ServeClient's
                        // catch.
                        Dictionary<string, string> args = new Dictionary<string, string>();
                        string cmd = null;
                        string ctx = null;
                        foreach (XmlNode n in Msg.FirstChild.ChildNodes)
                        {
                            switch (n.Name)
                            {
                                case "SRC":
                                    break;

                                case "CMD":
                                    cmd = n.FirstChild.Value;
                                    break;

                                case "CTX":
                                    ctx = n.FirstChild.Value;
                                    break;

                                default:
                                    args.Add(n.Name, n.FirstChild.Value);
                                    break;
                            }
                        }
                        Receiver.ProcessExtMessage(this, cmd, ctx, args);
                    }
                    break;

                case "PONG":
                case "SETUSR":
                    break; // silent ignore

                default:
                    // Unknown commands are answered in chat and logged but do not end the
                    // connection.
                    ChatMessage("* Invalid command!");
                    Log("GTController: unknown command received: " + Arg[0]);
                    break;
            }
        }

        private void trySetOption(ReceiverOptions option, byte value)
        {
            trySetOption(option, value, false);
        }
        /// <summary>
        /// With rel set, the value is added to the current option value and clamped to 0..255, so a
        /// current 250 plus 10 gives 255 and a current 5 minus 10 gives 0.
        /// </summary>
        private void trySetOption(ReceiverOptions option, int value, bool rel)
        {
            if (Radio == null)
            {
                ChatMessage("* This receiver can not be tuned");
                return;
            }

            if (rel)
                value = Math.Max(0, Math.Min(255, value + Radio.GetOption(option)));

            ChatSendError(option.ToString(), Radio.SetOption(this, option, (byte)value));
        }

        /// <summary>
        /// Turns a radio result into a chat line such as "* Tune: flood error."; OK produces
        /// nothing. Legacy clients also get a fresh status line, so after a failed change they see
        /// the radio's actual state again.
        /// </summary>
        private void ChatSendError(string Func, RadioManager.Result Code)
        {
            string Err;
            switch (Code)
            {
                case RadioManager.Result.OK:
                    return;
                case RadioManager.Result.ERR_Timeout: Err = "the request timed out"; break;
                case RadioManager.Result.ERR_Range: Err = "the requested value is out of range"; break;
                case RadioManager.Result.ERR_Offline: Err = "the receiver is off-line"; break;
                case RadioManager.Result.ERR_Locked: Err = "you can not tune this receiver because it is in use by someone else"; break;
                case RadioManager.Result.ERR_Func: Err = "the requested function is not supported by this receiver"; break;
                case RadioManager.Result.ERR_Flood: Err = "flood error"; break;
                case RadioManager.Result.ERR_Denied: Err = "administratively prohibited"; break;
                default: Err = "unknown error (" + Code.ToString() + ")"; break;
            }
            ChatMessage("* " + Func + ": " + Err + ".");

            if (Protocol < 2)
                SendStatusLine();
        }
        /// <summary>
        /// Sends a file line by line, one command per line, or a single "File not found" line when
        /// the file is missing. Empty lines are sent as a single space when EmptyLines is set and
        /// skipped otherwise; this two-argument overload keeps them.
        /// </summary>
        private void SendListFile(string Command, string FileName)
        {
            SendListFile(Command, FileName, true);
        }
        private void SendListFile(string Command, string FileName, Boolean EmptyLines)
        {
            if (File.Exists(FileName))
            {
                using (StreamReader ListFile = System.IO.File.OpenText(FileName))
                {
                    while (!ListFile.EndOfStream)
                    {
                        string line = ListFile.ReadLine();
                        if (line == null)
                        {
                            break;
                        }
                        if (line.Length == 0)
                        {
                            if (EmptyLines)
                            {
                                SendCommand(Command, " ");
                            }
                        }
                        else
                        {
                            SendCommand(Command, line);
                        }
                    }
                    ListFile.Close();
                }
            }
            else
            {
                SendCommand(Command, "File not found");
            }
        }
        /// <summary>
        /// Can run more than once: the unsubscribing, timer disposal, receiver removal and hub
        /// logout happen on every call, while the logging, the leave broadcast and closing the
        /// socket happen only on the first call that finds _closing clear.
        /// </summary>
        public void Close(string Reason)
        {
            try
            {
                if (Radio != null)
                {
                    Radio.OptionChanged -= _radio_OptionChanged;
                    Radio.AvailableModesChanged -= _radio_AvailableModesChanged;
                    Radio.RadioTextChanged -= _radio_radioTextChanged;
                    Radio.StatusChanged -= _radio_StatusChangedA;
                    Radio.TuningChanged -= _radio_TuningChangedA;
                }

                // Interlocked.Exchange hands the timer to exactly one caller, so concurrent Close
                // calls dispose it only once.
                Timer pingTimer = Interlocked.Exchange(ref _pingTimer, null);
                if (pingTimer != null)
                    pingTimer.Dispose();

                if (Receiver != null)
                {
                    Receiver.UsersChanged -= _receiver_UsersChanged;
                    Receiver.RemoveController(this);
                }

                // Clearing Authenticated before _closing is set stops the status and tuning
                // handlers from pushing updates while the rest of the teardown runs.
                Authenticated = false;
                HubLogout();

                if(_closing)
                {
                    Log("Close called, but connection is already closing: " + Reason);
                    return;
                }
                _closing = true;

                try
                {
                    if (User == null)
                    {
                        Log("Closed control session for unauthenticated user: " + Reason);
                    }
                    else
                    {
                        Log("Closed control session: " + Reason);
                        // Each average divides a byte count by the stream's age in seconds, so
                        // 60000 bytes written over 120 seconds logs 500 bytes/sec.
                        if (Socket != null && Socket.BaseStream != null && Socket.BaseStream is TCPStream)
                            Log("Closed control session, sent: " + ((TCPStream)Socket.BaseStream).BytesWritten + " bytes (average: " + Math.Round(((TCPStream)Socket.BaseStream).BytesWritten / ((TCPStream)Socket.BaseStream).Age.TotalSeconds) + " bytes/sec), received: " + ((TCPStream)Socket.BaseStream).BytesRead + " bytes (average: " + Math.Round(((TCPStream)Socket.BaseStream).BytesRead / ((TCPStream)Socket.BaseStream).Age.TotalSeconds) + " bytes/sec)");
                    }
                }
                catch(Exception e)
                {
                    Log(e.ToString());
                }

                try
                {
                    // The leave message goes out only for a named user with an assigned receiver,
                    // and any failure is ignored so the socket still gets closed.
                    if (UserName != null && Receiver != null)
                        Receiver.BroadcastMessage("* " + UserName + " has left");
                }
                catch{}

                try
                {
                    Socket.Close();
                }
                catch (Exception e)
                {
                    Log(e.ToString());
                }
            }
            catch (Exception ex)
            {
                this.Log("* Exception in GTController.Close: " + ex.ToString());
            }
        }

        /// <summary>
        /// Tells the hub that the session has ended, but only for an authenticated user; failures
        /// are logged rather than thrown so Close can continue.
        /// </summary>
        void HubLogout()
        {
            try
            {
                if (User != null && Session != null)
                    Server.Hub.NotifyUserLogout(Session);
            }
            catch (Exception e)
            {
                Log(e.ToString());
            }
        }

        void IRadioUser.ChatMessage(IRadioUser sender, string message)
        {
            ChatMessage(message);
        }

        /// <summary>
        /// Chat lines go out as GETCHT prefixed with the current UTC time as HH:mm in brackets; a
        /// null or empty text becomes a single space.
        /// </summary>
        public void ChatMessage(string Text)
        {
            if (Text == null || Text.Length == 0) Text = " ";
            SendCommand("GETCHT", "[" + DateTime.Now.ToUniversalTime().ToString("HH:mm") + "] " + Text);
        }
        /// <summary>
        /// Only protocol 3 and later understand GLOBALCHAT, so older clients receive nothing.
        /// </summary>
        public void GlobalChatMessage(string message)
        {
            if (Protocol >= 3)
                SendCommand("GLOBALCHAT", message);
        }

        /// <summary>
        /// Relays an extension message from another user or from the server; SRC is "USER:" plus
        /// the source ID, or "SERV" when the ID is 0, and a write failure closes this connection.
        /// </summary>
        public void ExtMessage(IRadioUser source, string command, string context, IDictionary<string, string> args)
        {
            try
            {
                lock (Socket)
                {
                    Socket.WriteStartDocument();
                    Socket.WriteStartElement("EXT");
                    Socket.WriteElementString("CMD", command);
                    Socket.WriteElementString("CTX", context);
                    if (source.ID != 0)
                        Socket.WriteElementString("SRC", "USER:" + source.ID);
                    else
                        Socket.WriteElementString("SRC", "SERV");
                    foreach (KeyValuePair<string, string> arg in args)
                        Socket.WriteElementString(arg.Key, arg.Value);
                    Socket.WriteEndElement();
                    Socket.WriteEndDocument();
                }
            }
            catch (Exception ex)
            {
                this.Close("Exception in ExtMessage: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes one document holding a single element named after the command with the text as
        /// its content; it does nothing once closing has begun, and a write failure closes the
        /// connection instead of throwing to the caller.
        /// </summary>
        private void SendCommand(string Command, string Text)
        {
            if (_closing)
                return;
            try
            {
                lock (Socket)
                {
                    Socket.WriteStartDocument();
                    Socket.WriteElementString(Command, Text);
                    Socket.WriteEndDocument();
                }
            }
            catch (Exception ex)
            {
                this.Close("Exception in SendCommand: " + ex.Message);
            }
        }

        /// <summary>
        /// The kick notice is sent before Close because SendCommand stops writing once _closing is
        /// set.
        /// </summary>
        public void Kick()
        {
            if (Protocol > 1)
                SendCommand("ERROR", "KICK");
            else
                SendCommand("SETKIC", "");
            Close("Kicked");
        }

        #region IUser Members

        /// <summary>
        /// Both read through User, so they are only usable after init has authenticated the user.
        /// </summary>
        public uint ID { get { return User.ID; } }
        public sbyte Level { get { return User.Level; } }

        #endregion


        /// <summary>
        /// Protocol 2 and later receive just the changed option as ID and value, while legacy
        /// clients get the whole status line again.
        /// </summary>
        private void _radio_OptionChanged(object sender, RadioManager.OptionChangedEventArgs e)
        {
            try
            {
                if (Protocol > 1)
                {
                    lock (Socket)
                    {
                        Socket.WriteStartDocument();
                        Socket.WriteStartElement("OPTION");
                        Socket.WriteElementString("ID", ((byte)e.Option).ToString());
                        Socket.WriteElementString("Value", e.Value.ToString());
                        Socket.WriteEndElement();
                        Socket.WriteEndDocument();
                    }
                }
                else
                {
                    SendStatusLine();
                }
            }
            catch (Exception ex)
            {
                Close("Exception in Radio.OptionChanged event handler: " + ex.Message);
            }
        }

        private string StrIif(bool Expression, string TruePart, string FalsePart)
        {
            if (Expression) return TruePart;
            return FalsePart;
        }

        /// <summary>
        /// Builds the legacy GETALL string: "K0", the frequency as 10 digits, two-digit mode and
        /// filter codes from the inverse of the SETMOD tables, squelch rescaled from 0..255 to
        /// 0..99, the AGC and attenuator flags, and the signal as two hex digits, padded with fixed
        /// runs of zeros. For example 7100000 in USB with filter 3 begins "K0000710000001" followed
        /// by "00".
        /// </summary>
        public void SendStatusLine()
        {
            if (Radio == null) return;

            if (Protocol > 1) return;

            // Filter values other than the five known ones report legacy code 3, and unknown modes
            // report code 5.
            byte qf;
            switch (Radio.Filter)
            {
                case 3: qf = 0; break;
                case 6: qf = 1; break;
                case 15: qf = 2; break;
                case 50: qf = 3; break;
                case 230: qf = 4; break;
                default: qf = 3; break;
            }

            byte qm;
            switch ((EModulation)Radio.Mode)
            {
                case EModulation.LSB: qm = 0; break;
                case EModulation.USB: qm = 1; break;
                case EModulation.AM: qm = 2; break;
                case EModulation.CW: qm = 3; break;
                case EModulation.NFM: qm = 5; break;
                case EModulation.WFM: qm = 6; break;
                default: qm = 5; break;
            }

            // A squelch of 128 divided by 2.56 prints "50", while 255 gives 99.6, which Math.Min
            // holds at 99 so the field stays two digits; a signal of 200 prints "c8".
            SendCommand("GETALL", "K0" + Radio.Frequency.ToString("0000000000")
                + qm.ToString("00") + qf.ToString("00")
                + "0000"
                + Math.Min((Radio.GetOption(ReceiverOptions.Squelch) / 2.56), 99).ToString("00")
                + "000" + StrIif((Radio.GetOption(ReceiverOptions.AGC) > 0), "1", "0")
                + "000" + StrIif((Radio.GetOption(ReceiverOptions.Attenuator) > 0), "1", "0")
                + "00" + Radio.Signal.ToString("x2")
                + "000000");
        }

        /// <summary>
        /// Lists the selectable modes as M elements followed by the filters as F elements in one
        /// AVAIL document; legacy clients get nothing.
        /// </summary>
        private void SendAvailableModes(byte[] Modes, byte[] Filters)
        {
            if (Protocol > 1)
            {
                lock (Socket)
                {
                    Socket.WriteStartDocument();
                    Socket.WriteStartElement("AVAIL");
                    foreach (byte v in Modes)
                        Socket.WriteElementString("M", v.ToString());
                    foreach (byte v in Filters)
                        Socket.WriteElementString("F", v.ToString());
                    Socket.WriteEndElement();
                    Socket.WriteEndDocument();
                }
            }
        }

        /// <summary>
        /// Reads Radio directly, so it needs a radio manager; init calls it only when one exists,
        /// and the tuning event that also calls it is only subscribed in that case.
        /// </summary>
        private void SendTuning()
        {
            if (Protocol > 1)
            {
                lock (Socket)
                {
                    Socket.WriteStartDocument();
                    Socket.WriteStartElement("TUNE");
                    Socket.WriteElementString("F", Radio.Frequency.ToString());
                    Socket.WriteElementString("M", Radio.Mode.ToString());
                    Socket.WriteElementString("B", Radio.Filter.ToString());
                    Socket.WriteEndElement();
                    Socket.WriteEndDocument();
                }
            }
        }

        private void SendSignal(byte Signal)
        {
            if (Protocol > 1)
            {
                SendCommand("SIGNAL", Signal.ToString());
            }
        }

        private void _radio_AvailableModesChanged(object sender, AvailableModesChangedEventArgs e)
        {
            try
            {
                SendAvailableModes(e.Modes, e.Filters);
            }
            catch (Exception ex)
            {
                Close("Exception in Radio.AvailableModesChanged event handler: " + ex.Message);
            }
        }

        /// <summary>
        /// Only structured clients receive radio text; the legacy status line has no field for it.
        /// </summary>
        private void _radio_radioTextChanged(object sender, RadioTextChangedEventArgs e)
        {
            if (Protocol > 1)
                SendCommand("TEXT", e.Text);
        }

        /// <summary>
        /// Only signal changes are forwarded, as SIGNAL for structured clients and as a status line
        /// for legacy ones; each helper returns early for the other protocol.
        /// </summary>
        private void _radio_StatusChangedA(object sender, RadioManager.StatusChangedEventArgs e)
        {
            if (Authenticated && e.SignalChanged)
            {
                SendSignal(e.Signal);
                SendStatusLine();
            }
        }

        private void _radio_TuningChangedA(object sender, RadioManager.TuningChangedEventArgs e)
        {
            if (Authenticated)
            {
                try
                {
                    SendTuning();
                    SendStatusLine();
                }
                catch (Exception ex)
                {
                    Close("Exception in Radio.TuningChangedA event handler: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Sends everyone controlling this receiver with a rank prefix: level 80 and above gets
        /// "@", 70 "%", 50 "+", and the Listener and Player levels get "[T]" and "[E]". Legacy
        /// clients get one GETUSR line per user with the location in brackets, later protocols a
        /// single USERS document that marks this connection with a This element. Users without a
        /// name are skipped.
        /// </summary>
        public void ForceSendUserList()
        {
            try
            {
                lock (Socket)
                {
                    if (Protocol > 1)
                    {
                        Socket.WriteStartDocument();
                        Socket.WriteStartElement("USERS");
                    }
                    foreach (IRadioUser User in Receiver.ControllersArray)
                    {
                        if (User.Name == null) continue;
                        string Prefix = string.Empty;
                        if (User.Level >= 80) Prefix = "@";
                        else if (User.Level >= 70) Prefix = "%";
                        else if (User.Level >= 50) Prefix = "+";
                        else if (User.Level == (int)GTLevels.Listener) Prefix = "[T]";
                        else if (User.Level == (int)GTLevels.Player) Prefix = "[E]";

                        if (Protocol < 2)
                        {
                            string u;
                            if (User.User != null && User.User.Location != null)
                                u = User.Name + " [" + User.User.Location + "]";
                            else
                                u = User.Name;
                            // SendCommand takes the same socket lock again, which works because a
                            // monitor lock is re-entrant for the thread already holding it.
                            SendCommand("GETUSR", Prefix + u);
                        }
                        else
                        {
                            Socket.WriteStartElement("USER");
                            if (User == this) Socket.WriteElementString("This", "");
                            Socket.WriteElementString("ID", User.ID.ToString());
                            Socket.WriteElementString("Level", User.Level.ToString());
                            Socket.WriteElementString("Prefix", Prefix);
                            Socket.WriteElementString("Name", User.Name);
                            if (User.User != null)
                                Socket.WriteElementString("Location", User.User.Location);
                            Socket.WriteEndElement();
                        }
                    }
                    if (Protocol > 1)
                    {
                        Socket.WriteEndElement();
                        Socket.WriteEndDocument();
                    }
                }
            }
            catch (Exception ex)
            {
                Close("Exception in ForceSendUserList: " + ex.Message);
            }
        }

        /// <summary>
        /// Structured clients get the full list again on every change, while legacy clients only
        /// get it when they send GETUSR.
        /// </summary>
        private void _receiver_UsersChanged(object sender, EventArgs e)
        {
            if (Protocol > 1)
                ForceSendUserList();
        }
    }
}
