/*
 * Runs one receiver. Init builds, in order, the tuner (internal, a compiled-in plugin or a plugin
 * loaded by file name), the audio recorders, the audio processor, an optional antenna rotator and
 * a RadioManager, and then applies configured defaults. Shutdown releases these again. Connected
 * users sit in a locked Controllers list with an array snapshot used for broadcasts. Each join or
 * leave recomputes the radio lock level and raises UsersChanged. RadioManager events become chat
 * broadcasts, status updates and hub messages, and PmlCall answers PML commands for status, users,
 * configuration, kicks, tuning and band-guide files.
 */
using System;
using System.Net;
using System.Threading;
using UCIS.Pml;
using System.Collections.Generic;
using System.IO;
using URadioServer.DraleTor;
using URadioServer.Radio;

namespace URadioServer
{
    /// <summary>
    /// The class also implements IRadioUser itself, through the explicit members near the end, so
    /// it can pass itself as the acting user to RadioManager.SetTuning and SetOption.
    /// </summary>
    internal class ReceiverManager : IRadioUser
    {
        /// <summary>
        /// This is the master list, guarded by locking on the list itself. Every change to it also
        /// rebuilds ControllersArray inside the same lock.
        /// </summary>
        private List<IRadioUser> Controllers = new List<IRadioUser>();
        internal IAntennaRotator _antennaRotator;
		/// <summary>
		/// Cleared by the first online report from the radio, so defaults are queued at most once
		/// by that path.
		/// </summary>
		private bool firstOnline = true;

        public ServerManager Server { get; private set; }
        public GTReceiverStatus Status { get; private set; }
        public uint ID { get; private set; }
        public ISettingsCollection Configuration { get; private set; }

        public AudioRecorder Recorder { get; private set; }
        public AudioRecorder DRMRecorder { get; private set; }
        private IReceiver Tuner { get; set; }
        public AudioProcessor Audio { get; private set; }
		public RadioManager RadioManager { get; private set; }

		/// <summary>
		/// The snapshot is replaced, never changed in place. Loops over it (broadcasts, kicks,
		/// shutdown) therefore run without the lock and are not disturbed when users join or leave
		/// during the loop.
		/// </summary>
		public IRadioUser[] ControllersArray { get; private set; }

		/// <summary>
		/// Updated by every tuning event, including ones without a user, so it follows the radio
		/// even when no announcement is made.
		/// </summary>
		public ulong RadioFrequency { get; private set; }

		/// <summary>
		/// Returns a new array built under the lock. Addresses are compared with IPAddress.Equals.
		/// </summary>
		public IRadioUser[] GetUsersByIP(System.Net.IPAddress IP) {
			lock (Controllers)
				return Controllers.FindAll((User) => User.IP.Equals(IP)).ToArray();
		}

		/// <summary>
		/// Sessions are compared case-insensitively.
		/// </summary>
		public IRadioUser[] GetUsersBySession(string Session) {
			lock (Controllers)
				return Controllers.FindAll((User) => User.Session.Equals(Session, StringComparison.OrdinalIgnoreCase)).ToArray();
		}

		public IRadioUser[] GetUsersByUID(uint UID) {
			lock (Controllers)
				return Controllers.FindAll((User) => User.ID == UID).ToArray();
		}

        /// <summary>
        /// The message is logged first. Once the status is Error, SetStatus then ignores every
        /// later status except Error and Stopped.
        /// </summary>
        private void SetErrorState(string message)
        {
            Log("Error: " + message);
            SetStatus(GTReceiverStatus.Error);
        }

		/// <summary>
		/// Only stores its arguments; nothing is created until Init runs.
		/// </summary>
		public ReceiverManager(ServerManager server, uint id, ISettingsCollection configuration)
        {
            this.Server = server;
            this.ID = id;
            this.Configuration = configuration;

			// Starts with an empty snapshot so Shutdown and BroadcastMessage work before any user
			// joins.
			ControllersArray = new IRadioUser[] { };
        }

		/// <summary>
		/// Any exception in the steps below is caught and turns into the Error state, leaving the
		/// later members unset. An empty driver, "None" or "Radio.None.dll" leaves Tuner null, and
		/// the receiver then runs without a radio at a fixed frequency.
		/// </summary>
		public void Init()
        {
            Log("Starting server...");
            SetStatus(GTReceiverStatus.Starting);

            try
            {
                //Create tuner
				if (Configuration["Radio.Driver"].Length > 0 && Configuration["Radio.Driver"] != "None" && Configuration["Radio.Driver"] != "Radio.None.dll")
                {
					// A null internal tuner ends Init here, before any recorder is created, so
					// Recorder and Audio stay null.
					if (Configuration["Radio.Driver"] == "Internal" || Configuration["Radio.Driver"] == "Radio.Internal.dll")
                    {
                        Tuner = Server.GetInternalTuner(this);
                        if (Tuner == null)
                        {
                            SetErrorState("Radio driver does not exist");
                            return;
                        }

                    }
                    else
                    {

						IPluginInfo PluginInfo;
						// Four known file names map to compiled-in PluginInfo classes. Any other
						// name is loaded through PluginLoader using the type name "PluginInfo".
						// The chosen plugin builds the tuner from Radio.Type and the whole
						// configuration.
						switch (Configuration["Radio.Driver"])
						{
							case "Radio.Yaesu.dll":
								PluginInfo = new global::Radio.Yaesu.PluginInfo();
								break;
							case "Radio.Icom.dll":
								PluginInfo = new global::Radio.Icom.PluginInfo();
								break;
							case "Radio.External.dll":
								PluginInfo = new global::Radio.External.PluginInfo();
								break;
							case "Radio.Other.dll":
								PluginInfo = new global::Radio.Other.PluginInfo();
								break;
							default:
								PluginInfo = (IPluginInfo)PluginLoader.LoadPlugin(Configuration["Radio.Driver"], "PluginInfo");
								break;
						}
						Tuner = (IReceiver)PluginInfo.GetModule(Configuration["Radio.Type"], Configuration);

                        if (Tuner == null)
                        {
                            SetErrorState("Radio driver does not exist");
                            return;
                        }
                    }
                }

				//Create recorder
				Recorder = null;
				// A recorder supplied by the tuner is preferred. Only without one does the server
				// create a recorder and open it from the configuration.
				if (Tuner is IHasAudioRecorder)
					Recorder = ((IHasAudioRecorder)Tuner).AudioRecorder;

				if (Recorder == null)
				{
					Recorder = Server.CreateAudioRecorderInstance();
					Recorder.Open(Configuration);
				}

				// The DRM recorder must come after the main recorder because it opens with the
				// same channel count and sample rate, on its own configured device.
				if (Configuration.Contains("Audio.DRM.Device"))
				{
					DRMRecorder = Server.CreateAudioRecorderInstance();
					DRMRecorder.Open(Recorder.Channels, Recorder.SampleRate, Configuration["Audio.DRM.Device"]);
				}

				Audio = new AudioProcessor(this, Recorder);

				// Load antenna rotator driver
				if (Configuration.Contains("Antenna.Rotator"))
				{
					// Any unrecognised rotator name, not just one specific value, falls through to
					// the Eltatix driver.
					switch (Configuration["Antenna.Rotator"])
					{
						case "arswin":
							_antennaRotator = new AntennaRotatorArsWin(this, Configuration);
							break;
						case "gs232":
							_antennaRotator = new AntennaRotatorYaesuGS232(this, Configuration);
							break;
						default:
							_antennaRotator = new AntennaRotatorEltatix(this, Configuration);
							break;
					}
				}

				//Enable radio
				if (Tuner != null)
                {
					// These three handlers are removed again in Shutdown before Dispose. With a
					// radio, the status stays Starting until StatusChanged reports it online.
					RadioManager = new RadioManager(Tuner, Configuration, this);
					RadioManager.StatusChanged += RadioManager_StatusChanged;
					RadioManager.OptionChanged += RadioManager_OptionChanged;
					RadioManager.TuningChanged += RadioManager_TuningChanged;
				}
                else
                {
					// Without a tuner, the receiver goes online at once. SetFixedFrequency then
					// announces the configured frequency through the tuning handler.
					RadioManager = null;
                    SetStatus(GTReceiverStatus.Online);
                    SetFixedFrequency();
                }

                // Does nothing when there is no RadioManager, so this only applies to the radio
                // path.
                SetDefaults();
            }
            catch (Exception e)
            {
                SetErrorState("Initialization failed: " + e.ToString());
            }
        }

        /// <summary>
        /// Stopped is set first; it is one of the two statuses accepted even after Error. Each user
        /// close has its own try/catch, so one failing close does not stop the others.
        /// </summary>
        public void Shutdown()
        {
            Log("Shutdown initiated...");
            SetStatus(GTReceiverStatus.Stopped);

            //Kick all connected users

            Log("Closing client connections");
            foreach (IRadioUser C in ControllersArray)
            {
                try { C.Close("Server shutdown"); }
                catch (Exception e) { Log(e.ToString()); }
            }

            //Stop tuner and audio
            Log("Closing radio");
            // The handlers are unhooked before disposal, so no further radio events reach this
            // object.
            if (RadioManager != null)
            {
				RadioManager.StatusChanged -= RadioManager_StatusChanged;
				RadioManager.OptionChanged -= RadioManager_OptionChanged;
				RadioManager.TuningChanged -= RadioManager_TuningChanged;
				RadioManager.Dispose();
            }

            Log("Stopping audio subsystem");
            // The three audio closes share a single try block, so an exception in one skips the
            // ones after it.
            try
            {
                if (Audio != null) Audio.Dispose();
                if (Recorder != null) Recorder.Close();
                if (DRMRecorder != null) DRMRecorder.Close();
            }
            catch (Exception e) { Log(e.ToString()); }

			if (_antennaRotator != null)
			{
				Log("Stopping rotator subsystem");
				try { _antennaRotator.Close(); }
				catch (Exception e) { Log(e.ToString()); }
			}

			//Cleanup
			Log("Final cleanup");
            // The list is cleared and the snapshot reset here, but UsersChanged is not raised and
            // the lock level is not recomputed.
            lock (Controllers)
                Controllers.Clear();

			ControllersArray = new IRadioUser[] {};
		}

        /// <summary>
        /// Writes to the local logger when one exists, and also sends the text as a LOG command
        /// when the hub is connected.
        /// </summary>
        public void Log(string text)
        {
            if (Server.Logger != null) Server.Logger.LogNoHub("Receiver " + ID + ": " + text);
            if (Server.HubConnected) Server.Hub.SendReceiverMessage(ID, new PmlDictionary() { { "CMD", "LOG" }, { "Message", text } }, false);
        }
        
        /// <summary>
        /// Error is sticky. For example, Error followed by Online is dropped, while Error followed
        /// by Stopped or Error passes. Every accepted status is pushed with UpdateStatus.
        /// </summary>
        private void SetStatus(GTReceiverStatus status)
		{
			if (Status == GTReceiverStatus.Error && status != GTReceiverStatus.Error && status != GTReceiverStatus.Stopped)
				return;

            Status = status;
            UpdateStatus();
        }

        public void UpdateStatus()
        {
            if (!Server.HubConnected) return;
            // The status enum is narrowed to a byte and then widened to ulong for the PML integer.
            PmlDictionary msg = new PmlDictionary() { { "CMD", "Status" }, { "Status", (ulong)(byte)Status } };
            Server.Hub.SendReceiverMessage(ID, msg, false);
        }

        /// <summary>
        /// Modulation accepts three forms, each tried only while Mode is still 0: a byte number, an
        /// EModulation name, then a case-insensitive match against the radio's mode names. Filter
        /// accepts a number or a filter name. Any exception is logged and skips all remaining
        /// defaults.
        /// </summary>
        private void SetDefaults()
        {
            if (RadioManager == null) return;

            try
            {
                ulong Frequency = ulong.Parse(Configuration.GetItem("Default.Frequency", "0"));
                byte Mode = 0;
                string Module = Configuration.GetItem("Default.Modulation", "0");
                // A failed TryParse leaves Mode at 0, which lets the name lookups below run.
                byte.TryParse(Module, out Mode);
                EModulation Modulation;
                if (Mode == 0 && System.Enum.TryParse(Module, out Modulation)) Mode = (byte)Modulation;
                if (Mode == 0)
                {
                    // The capability entries are copied into an array and scanned, and the first
                    // name that matches wins.
                    var pairs = new KeyValuePair<byte, string>[RadioManager.Capabilities.Modes.Count];
                    RadioManager.Capabilities.Modes.CopyTo(pairs, 0);
                    foreach (var P in pairs)
                        if (P.Value.Equals(Module, StringComparison.OrdinalIgnoreCase)) { Mode = P.Key; break; }
                }

                byte Filter = 0;
                Module = Configuration.GetItem("Default.Filter", "0");
                byte.TryParse(Module, out Filter);
                if (Filter == 0)
                {
                    var pairs = new KeyValuePair<byte, string>[RadioManager.Capabilities.Filters.Count];
                    RadioManager.Capabilities.Filters.CopyTo(pairs, 0);
                    foreach (var P in pairs)
                        if (P.Value.Equals(Module, StringComparison.OrdinalIgnoreCase)) { Filter = P.Key; break; }
                }

                // Tuning is sent when any of the three values is non-zero. Values still 0 are
                // passed to SetTuning unchanged.
                if (Frequency > 0 || Mode > 0 || Filter > 0) RadioManager.SetTuning(this, Frequency, Mode, Filter);
                // byte.Parse throws for values outside 0 to 255, which ends SetDefaults through
                // the catch.
                if (Configuration.Contains("Default.Volume")) RadioManager.SetOption(this, ReceiverOptions.Volume, byte.Parse(Configuration["Default.Volume"]));
                if (Configuration.Contains("Default.Squelch")) RadioManager.SetOption(this, ReceiverOptions.Squelch, byte.Parse(Configuration["Default.Squelch"]));
                if (Configuration.Contains("Default.Attenuator")) RadioManager.SetOption(this, ReceiverOptions.Attenuator, byte.Parse(Configuration["Default.Attenuator"]));
                // 128 is the middle of the 0 to 255 range, which the option handler shows as 0%.
                if (RadioManager.Capabilities[ReceiverOptions.IfShift] == true) RadioManager.SetOption(this, ReceiverOptions.IfShift, 128);
            }
            catch (Exception e)
            {
                Logger.LogA(e);
            }
        }

        /// <summary>
        /// Without a RadioManager, this calls the tuning handler directly with this object as the
        /// user. That sets RadioFrequency, sends the hub TUNE message and broadcasts the frequency.
        /// A non-numeric modulation goes through Enum.Parse, which throws on unknown names; the
        /// exception is logged. Filter accepts only numbers here.
        /// </summary>
        private void SetFixedFrequency()
        {
            try
            {
                ulong Frequency = ulong.Parse(Configuration.GetItem("Default.Frequency", "0"));
                byte Mode = 0;
                string Module = Configuration.GetItem("Default.Modulation", "0");
                byte.TryParse(Module, out Mode);
                if (Mode == 0) Mode = (byte)System.Enum.Parse(typeof(EModulation), Module);
                byte Filter = 0;
                Module = Configuration.GetItem("Default.Filter", "0");
                byte.TryParse(Module, out Filter);
                if (Frequency > 0 || Mode > 0 || Filter > 0)
                    RadioManager_TuningChanged(this, new RadioManager.TuningChangedEventArgs(this, Frequency, Mode, Filter, true, true, true));
            }
            catch (Exception e)
            {
                Logger.LogA(e);
            }
        }

        /// <summary>
        /// Logged once, then sent to each user in the snapshot as chat with a null sender.
        /// </summary>
        public void BroadcastMessage(string MessageText)
        {
            Log(MessageText);
            foreach (IRadioUser C in ControllersArray) C.ChatMessage(null, MessageText);
        }

		public event EventHandler UsersChanged;
		/// <summary>
		/// The lock level is recomputed and UsersChanged raised outside the list lock, after the
		/// snapshot is rebuilt.
		/// </summary>
		public void AddController(IRadioUser C) {
			lock (Controllers) {
				Controllers.Add(C);
				ControllersArray = Controllers.ToArray();
			}

			UpdateLock();
			if (UsersChanged != null) UsersChanged(this, new EventArgs());
		}

        /// <summary>
        /// Defaults are re-applied only when the last user leaves and Default.AutoSet is not "0".
        /// Removing an unknown user just logs a warning, but the lock is still recomputed and the
        /// event still raised.
        /// </summary>
        public void RemoveController(IRadioUser C)
        {
            bool bCheckDefaults = false;

            lock (Controllers)
                if (Controllers.Remove(C))
				{
                    ControllersArray = Controllers.ToArray();
                    bCheckDefaults = Controllers.Count == 0;
				}
                else Log("* Warning: Did not remove controller " + C.Name);

            if (bCheckDefaults && Configuration.GetItem("Default.AutoSet", "0") != "0") SetDefaults();
            UpdateLock();
			if (UsersChanged != null) UsersChanged(this, new EventArgs());
		}

        /// <summary>
        /// The strongest level across all users wins. Level 75 or above with ExclusiveLock gives
        /// Owner; 40 or above gives Normal; 37 or above gives Guest. For example, users at levels
        /// 50 and 38 give Normal, and a level-80 user without ExclusiveLock also gives Normal. The
        /// comparisons rely on the enum ordering None &lt; Guest &lt; Normal &lt; Owner. Users are
        /// announced only when the level actually changes.
        /// </summary>
        private void UpdateLock()
        {
            RadioManager.LockLevel Level = RadioManager.LockLevel.None;
            if (RadioManager == null) return;

            lock (Controllers)
            {
                foreach (IRadioUser C in Controllers)
                {
                    if (C.Level >= 75 && C.ExclusiveLock && Level < RadioManager.LockLevel.Owner)
                        Level = RadioManager.LockLevel.Owner;

                    else if (C.Level >= 40 && Level < RadioManager.LockLevel.Normal)
                        Level = RadioManager.LockLevel.Normal;

                    else if (C.Level >= 37 && Level < RadioManager.LockLevel.Guest)
                        Level = RadioManager.LockLevel.Guest;
                }
            }
            
            if (Level != RadioManager.GetLockLevel())
            {
                RadioManager.SetLockLevel(Level);
                BroadcastMessage("* Receiver locked to " + Level + " users.");
            }
        }

		/// <summary>
		/// Option values are bytes from 0 to 255. Volume 255 gives 255/2.55 = 100%, and 128 gives
		/// 50.2%. IfShift is centred on 128: 128 gives "0", 255 gives "+49.8%" and 0 gives
		/// "-50.2%". Rotation uses integer maths, so 64 gives 64*360/256 = 90deg. Antenna selection
		/// is shown one-based, so 0 gives "1".
		/// </summary>
		void RadioManager_OptionChanged(object sender, RadioManager.OptionChangedEventArgs e)
		{
			string ValueText;
			string OptionName = e.Option.ToString();

			switch (e.Option)
			{
				case ReceiverOptions.Volume:
				case ReceiverOptions.Squelch:
				case ReceiverOptions.RfGain:
					double Percent = Math.Round(e.Value / 2.55, 1);
					ValueText = Percent.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
					break;
				case ReceiverOptions.IfShift:
					Percent = Math.Round((((int)e.Value) - 128) / 2.55, 1);
					ValueText = Percent.ToString("+0.0;-0.0;0", System.Globalization.CultureInfo.InvariantCulture) + "%";
					break;
				case ReceiverOptions.Attenuator:
				case ReceiverOptions.AGC:
				case ReceiverOptions.NoiseBlanker:
				case ReceiverOptions.DRM:
				case ReceiverOptions.VSC:
					ValueText = (e.Value == 0 ? "Off" : "On");
					break;
				case ReceiverOptions.AntennaRotation:
					OptionName = "Antenna position";
					var Angle = e.Value * 360 / 256;
					ValueText = Angle.ToString(System.Globalization.CultureInfo.InvariantCulture) + "deg";
					break;
				case ReceiverOptions.StereoMono:
					OptionName = "Stereo/Mono";
					ValueText = (e.Value != 0 ? "Stereo" : "Mono");
					break;
				case ReceiverOptions.RadioText:
					ValueText = "next";
					break;
				case ReceiverOptions.AntennaSwitch:
					var ant = e.Value + 1;
					ValueText = ant.ToString();
					OptionName = "Antenna selection";
					break;
				default:
					ValueText = e.Value.ToString();
					break;
			}

			BroadcastMessage("* " + e.User.Name + " sets " + OptionName + ": " + ValueText);
		}

        /// <summary>
        /// Only changes of the online state are handled. A RadioManager fatal error forces Error
        /// regardless of the reported state.
        /// </summary>
        private void RadioManager_StatusChanged(object sender, RadioManager.StatusChangedEventArgs e)
        {
			if (e.OnlineChanged)
			{
				if (RadioManager != null && RadioManager.FatalError)
				{
					SetStatus(GTReceiverStatus.Error);
				}
				else
				{
					if (e.Online)
					{
						BroadcastMessage("* The radio is now online");
						SetStatus(GTReceiverStatus.Online);

						bool NoUsers = false;
						lock (Controllers) NoUsers = Controllers.Count == 0;

						// On the first online report, defaults are queued on the thread pool only
						// if nobody is connected. The flag is cleared even when users are present,
						// so this path never applies them later.
						if (firstOnline)
						{
							firstOnline = false;
							if (NoUsers)
							{
								ThreadPool.QueueUserWorkItem((state) => { SetDefaults(); });
							}
						}
					}
					else
					{
						BroadcastMessage("* The radio is now offline");
						SetStatus(GTReceiverStatus.ReceiverOffline);
					}
				}
			}
		}

		/// <summary>
		/// The frequency is stored before the user check, so changes without a user are tracked but
		/// not announced.
		/// </summary>
		void RadioManager_TuningChanged(object sender, RadioManager.TuningChangedEventArgs e)
        {
            RadioFrequency = e.Frequency;

            if (e.User == null) return;

            if (Server.HubConnected)
            {
                Server.Hub.SendReceiverMessage(ID, new PmlDictionary() 
                    { { "CMD", "TUNE" }, { "Frequency", e.Frequency }, { "Mode", e.Mode }, { "Filter", e.Filter }, { "User", e.User.ID }, {"UserSession", e.User.Session}},
                    false);
            }

            string FrequencyText;
            string ModeText;
            string FilterText;

            // Unit thresholds: 1500 gives "1500Hz", 145500 gives "145.5kHz", 7100000 gives
            // "7.1MHz", and values from 1000000000 up are shown in GHz.
            if (e.Frequency < 2000)
                FrequencyText = e.Frequency + "Hz";
            else if (e.Frequency < 2000000)
                FrequencyText = (((double)e.Frequency) / 1000).ToString(System.Globalization.CultureInfo.InvariantCulture) + "kHz";
            else if (e.Frequency < 1000000000)
                FrequencyText = (((double)e.Frequency) / 1000000).ToString(System.Globalization.CultureInfo.InvariantCulture) + "MHz";
            else
                FrequencyText = (((double)e.Frequency) / 1000000000).ToString(System.Globalization.CultureInfo.InvariantCulture) + "GHz";

			// Mode and filter names come from the radio's capabilities, so they are left out when
			// there is no RadioManager. Unknown codes are shown as Unknown(n).
			if (RadioManager == null)
				BroadcastMessage("* " + e.User.Name + ": " + FrequencyText);
			else
			{
				var Caps = RadioManager.Capabilities;

				if (!Caps.Modes.TryGetValue(e.Mode, out ModeText))
					ModeText = "Unknown(" + e.Mode.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
				if (!Caps.Filters.TryGetValue(e.Filter, out FilterText))
					FilterText = "Unknown(" + e.Filter.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";

                BroadcastMessage("* " + e.User.Name + ": " + FrequencyText + ", " + ModeText + ", " + FilterText);
			}
        }

		/// <summary>
		/// Every user in the snapshot receives the message, the source included.
		/// </summary>
		internal void BroadcastExtMessageUsers(IRadioUser source, string command, string context, IDictionary<string, string> args) {
			foreach (IRadioUser C in ControllersArray)
				C.ExtMessage(source, command, context, args);
		}

		/// <summary>
		/// TUNE_REQ and TUNE_ACK are relayed to all users. Commands starting with "_" are also
		/// relayed; any other command is only logged.
		/// </summary>
		public void ProcessExtMessage(IRadioUser source, string command, string context, IDictionary<string, string> args) {
			Log("EXT command from \"" + source.Name + "\": \"" + command + "\"");

			switch (command) {
				case "TUNE_REQ":
				case "TUNE_ACK":
					BroadcastExtMessageUsers(source, command, context, args);
					break;
				case "ANT_ROT":
					if (_antennaRotator != null && RadioManager != null) {
						decimal position;
						if (decimal.TryParse(args["VALUE"], System.Globalization.NumberStyles.Float, System.Globalization.NumberFormatInfo.InvariantInfo, out position)) {
							// Degrees are scaled to a byte and clamped. For example, 90 gives 64,
							// 45 gives 32, 360 gives 256 and is clamped to 255, and negative
							// values give 0. The cast truncates toward zero.
							var degreePosition = Math.Max(0, Math.Min(255, (int)(position * 256 / 360)));
							// Success returns silently. A rejection, a malformed value or a
							// missing rotator or radio each tell the source in chat.
							if (RadioManager.SetOption(source, ReceiverOptions.AntennaRotation, (byte)degreePosition) == RadioManager.Result.OK) {
								return;
							} else {
								source.ChatMessage(this, "* Rotator: rejected");
							}
						} else {
							source.ChatMessage(this, "* Rotator: malformed request " + args["VALUE"]);
						}
					} else {
						source.ChatMessage(this, "* Rotator: not available");
					}
					break;
				default:
					if (command.StartsWith("_")) {
						BroadcastExtMessageUsers(source, command, context, args);
					}
					break;
			}
		}

		#region IRadioUser implementation

		/// <summary>
		/// As a user, the receiver has ID 0, no session and IPAddress.None. Its chat, kick, close
		/// and ext-message members do nothing, so broadcasts that reach it are dropped.
		/// </summary>
		uint IRadioUser.ID { get { return 0; } }
		sbyte IRadioUser.Level { get { return System.SByte.MaxValue; } } //max security level. avoids moving to 0,0 at startup! 
		string IRadioUser.Name { get { return "RadioServer"; } }
		System.Net.IPAddress IRadioUser.IP { get { return System.Net.IPAddress.None; } }
		string IRadioUser.Session { get { return null; } }

		ReceiverManager IRadioUser.Receiver { get { return this; } }

		void IRadioUser.ChatMessage(IRadioUser sender, string text) { }
		void IRadioUser.GlobalChatMessage(string text) { }
		void IRadioUser.Kick() { }
		void IRadioUser.ExtMessage(IRadioUser source, string command, string context, IDictionary<string, string> args) { }
		bool IRadioUser.ExclusiveLock { get { return false; } }
		void IRadioUser.Close(string reason) { }
		URadioServer.DraleTor.GTUser IRadioUser.User { get { return null; } }

		#endregion

		/// <summary>
		/// A string command is matched by its text; a dictionary command by its CMD child. Unknown
		/// commands return null.
		/// </summary>
		internal PmlElement PmlCall(PmlElement cmd)
        {
            if (cmd.Type == PmlType.String)
            {
                switch (cmd.ToString())
                {
                    case "STOP":
                        Server.StopReceiver(this.ID);
                        return null;

                    // A failure while reading one user is stored as an Exception entry for that
                    // user instead of aborting the list.
                    case "USERS":
                        var UsersList = new PmlCollection();
                        lock (Controllers)
                        {
                            foreach (IRadioUser C in Controllers)
                            {
                                var U = new PmlDictionary();
                                try
                                {
                                    U.Add("ID", C.ID);
                                    U.Add("Login", C.Name);
                                    U.Add("IP", C.IP.ToString());
                                }
                                catch (Exception e)
                                {
                                    U.Add("Exception", e.ToString());
                                }
                                UsersList.Add(U);
                            }
                        }
                        return UsersList;

                    // Radio fields are present only with a RadioManager. Errors are reported under
                    // keys starting with "_Exception" rather than thrown.
                    case "STATUS":
                        var Status = new PmlDictionary();
                        if (RadioManager != null)
                        {
                            var Radio = (PmlDictionary)Status.Add("Radio", new PmlDictionary());
                            try
                            {
                                Radio.Add("Status", new PmlInteger(RadioManager.Online ? 1 : 0));
                                Radio.Add("Frequency", new PmlInteger(RadioManager.Frequency));
                                Radio.Add("Filter", new PmlInteger(RadioManager.Filter));
                                Radio.Add("Mode", new PmlInteger(RadioManager.Mode));
                                Radio.Add("Signal", new PmlInteger(RadioManager.Signal));
                            }
                            catch (Exception e)
                            {
                                Radio.Add("_Exception", new PmlString(e.ToString()));
                            }
                        }

                        try
                        {
                            lock (Controllers) Status.Add("UserCount", new PmlInteger(Controllers.Count));
                            if (Recorder != null) Status.Add("ActiveEncoders", Recorder.Count);
                        }
                        catch (Exception e)
                        {
                            Status.Add("_Exception:UCA", new PmlString(e.ToString()));
                        }
                        return Status;

                    // Returns null unless the tuner implements IPluginSettings; the recorder case
                    // below follows the same rule.
                    case "CONF_RADIO_CONFIG":
                        if (Tuner == null || !(Tuner is IPluginSettings)) return null;
                        return ServerManager.UserSettingsToPML(((IPluginSettings)Tuner).GetSettings());

                    case "CONF_RECORDER_CONFIG":
                        if (Recorder == null || !(Recorder is IPluginSettings)) return null;
                        return ServerManager.UserSettingsToPML(((IPluginSettings)Recorder).GetSettings());

                    case "CONF_LIST":
                        var CFG = new PmlDictionary();
                        foreach (var Element in Configuration) CFG.Add(Element.Key, Element.Value);
                        return CFG;

                    default:
                        break;
                }
            }
            else if (cmd.Type == PmlType.Dictionary)
			{
				switch(cmd.GetChild("CMD").ToString())
				{
					// Merges the Data dictionary into this receiver's configuration, then saves
					// the server's whole configuration.
					case "CONF_UPDATE":
						ServerManager.loadConfigurationFromPml(Configuration, (PmlDictionary)cmd.GetChild("Data"));
						Server.Configuration.Save();
						return null;

					// A user is kicked if its ID matches a non-zero ID, or if its IP text matches
					// the IP given. The result is the number of users kicked, for example 0 when
					// nothing matched.
					case "KICK":
						int Count = 0;
						uint ID = 0;
						string IP = null;
						if (cmd.GetChild("ID") != null) ID = cmd.GetChild("ID").ToUInt32();
						if (cmd.GetChild("IP") != null) IP = cmd.GetChild("IP").ToString();

						foreach (IRadioUser C in ControllersArray)
							if ((ID != 0 && C.ID == ID) || (IP != null && C.IP.ToString() == IP))
							{
								C.Kick();
								Count++;
							}
						return Count;

					// Returns -2 when there is no radio. Otherwise it returns the SetTuning result
					// cast to int; omitted fields are sent as 0.
					case "TUNE":
						if (RadioManager == null) return -2;
						ulong Frequency = 0;
						byte Mode = 0;
						byte Filter = 0;
						if (cmd.GetChild("F") != null) Frequency = cmd.GetChild("F").ToUInt64();
						if (cmd.GetChild("M") != null) Mode = cmd.GetChild("M").ToByte();
						if (cmd.GetChild("B") != null) Filter = cmd.GetChild("B").ToByte();
						return (int)RadioManager.SetTuning(this, Frequency, Mode, Filter);
						
					// "l", "u" and "0" map to fixed files. Any other ID must parse as an int, so
					// "007" becomes bandguide/7.txt, and int.Parse throws on non-numeric text.
					// Paths are relative to the working directory. A missing file gives null;
					// otherwise each line becomes one collection entry.
					case "BANDGUIDE":
						string file = cmd.GetChild("ID").ToString();
						if (file == "l") {
							file = "bandguide/bandguides.txt";
						} else {
							if (file == "u") {
								file = "bandguide/user.log";
							} else {
								if (file == "0") {
									file = "NodeInfo.txt";
								} else {
									file = "bandguide/" + int.Parse(file) + ".txt";
								}
							}
						}
						if (!File.Exists(file))
							return null;
						var expl_contents = File.ReadAllLines(file);
						var exp_contents = new PmlCollection();
						foreach (string line in expl_contents) {
							exp_contents.Add(line);
						}
						return exp_contents;
					// Uses the same ID-to-file mapping as BANDGUIDE. The bandguide directory is
					// created if absent, although NodeInfo.txt lies outside it, and the file is
					// overwritten with the DATA text.
					case "SAVEBANDGUIDE":
						var outfile = cmd.GetChild("ID").ToString();
						if (outfile == "l") {
							outfile = "bandguide/bandguides.txt";
						} else {
							if (outfile == "u") {
								outfile = "bandguide/user.log";
							} else {
								if (outfile == "0") {
									outfile = "NodeInfo.txt";
								} else {
									outfile = "bandguide/" + int.Parse(outfile) + ".txt";
								}
							}
						}
						if (!Directory.Exists("bandguide")) {
							Directory.CreateDirectory("bandguide");
						}
						File.WriteAllText(outfile, cmd.GetChild("DATA").ToString());
						return null;

					// EXTARGS values are converted to strings and sent to every user, with the
					// receiver as the source. Unlike ProcessExtMessage, the command name is not
					// filtered.
					case "GTCLIENTEXTBROADCAST":
						var extargs = new Dictionary<string, string>();
						foreach (var it in (IDictionary<string, PmlElement>)cmd.GetChild("EXTARGS")) {
							extargs.Add(it.Key, it.Value.ToString());
						}
						var extcmd = cmd.GetChild("EXTCMD").ToString();
						var extctx = cmd.GetChild("EXTCTX").ToString();
						foreach (IRadioUser C in ControllersArray)
							C.ExtMessage(this, extcmd, extctx, extargs);
						return null;

				}
            }

            return null;
        }

    }
}
