/*
 * Routes all control of one receiver through a dedicated worker thread and passes the results to
 * listeners as events. Callers go through SetTuning or SetOption, which apply the access level and
 * the configured deny lists. ExecuteCommand then queues a command object and blocks until the
 * worker marks it processed or five seconds pass. The worker opens the radio and handles the queue
 * one command at a time. When the queue is idle it polls status, caches frequency, mode, filter,
 * option values and status here, and raises events only when values differ. The manager also acts
 * as a top-level IRadioUser so it can queue tuning commands of its own.
 */
using System;
using System.Net;
using System.Threading;
using System.Collections.Generic;
using URadioServer.Radio;
using URadioServer.DraleTor;

namespace URadioServer
{
	class RadioManager : IRadioUser, IDisposable
	{
		public interface ITuningInfo
		{
			ulong Frequency { get; }
			byte Mode { get; }
			byte Filter { get; }
		}
		public interface IStatusInfo
		{
			bool Online { get; }
			bool SquelchOpen { get; }
			byte Signal { get; }
		}
		/// <summary>
		/// Extends the radio-level tuning data with the user who caused the change and one flag per
		/// field, so listeners can tell which of frequency, mode and filter actually moved.
		/// </summary>
		public class TuningChangedEventArgs : URadioServer.Radio.TuningChangedEventArgs
		{
			public IRadioUser User { get; private set; }
			public bool FrequencyChanged { get; private set; }
			public bool ModeChanged { get; private set; }
			public bool FilterChanged { get; private set; }
			public TuningChangedEventArgs(IRadioUser User, ulong Frequency, byte Mode, byte Filter, bool FrequencyChanged, bool ModeChanged, bool FilterChanged)
				: base(Frequency, Mode, Filter)
			{
				this.User = User;
				this.FrequencyChanged = FrequencyChanged;
				this.ModeChanged = ModeChanged;
				this.FilterChanged = FilterChanged;
			}
		}
		/// <summary>
		/// Carries the new status plus one flag per field telling whether it differs from the
		/// previously cached value.
		/// </summary>
		public class StatusChangedEventArgs : EventArgs
		{
			public bool Online { get; private set; }
			public bool SquelchOpen { get; private set; }
			public byte Signal { get; private set; }
			public bool OnlineChanged { get; private set; }
			public bool SquelchOpenChanged { get; private set; }
			public bool SignalChanged { get; private set; }
			public StatusChangedEventArgs(bool Online, bool SquelchOpen, byte Signal, bool OnlineChanged, bool SquelchOpenChanged, bool SignalChanged)
			{
				this.Online = Online;
				this.SquelchOpen = SquelchOpen;
				this.Signal = Signal;
				this.OnlineChanged = OnlineChanged;
				this.SquelchOpenChanged = SquelchOpenChanged;
				this.SignalChanged = SignalChanged;
			}
		}
		public class OptionChangedEventArgs : EventArgs
		{
			public IRadioUser User { get; private set; }
			public ReceiverOptions Option { get; private set; }
			public byte Value { get; private set; }
			public OptionChangedEventArgs(IRadioUser User, ReceiverOptions Option, byte Value)
			{
				this.User = User;
				this.Option = Option;
				this.Value = Value;
			}
		}
		public event System.EventHandler<AvailableModesChangedEventArgs> AvailableModesChanged;
		public event System.EventHandler<TuningChangedEventArgs> TuningChanged;
		public event System.EventHandler<StatusChangedEventArgs> StatusChanged;
		public event System.EventHandler<OptionChangedEventArgs> OptionChanged;
		public event System.EventHandler<RadioTextChangedEventArgs> RadioTextChanged;

		private URadioServer.Radio.IReceiver _Radio;
		public URadioServer.Radio.IReceiver Radio { get { return _Radio; } }
		private URadioServer.Radio.ReceiverCapabilities _Capabilities;
		/// <summary>
		/// Current lock level; CheckAccess compares each user's level against it.
		/// </summary>
		private LockLevel _Lock;
		/// <summary>
		/// 0 while running, 1 once Dispose asks the worker to stop, 2 after the worker has left its
		/// loop and closed the radio.
		/// </summary>
		private int _Shutdown;
		private ReceiverManager _ReceiverManager;
		private ISettingsCollection _Configuration;
		private Thread _Thread;
		/// <summary>
		/// Pending commands shared between callers and the worker. It is also the monitor the
		/// worker waits on, and ExecuteCommand refuses new entries once it holds more than 20.
		/// </summary>
		private Queue<ReceiverCommand> _CommandQueue = new Queue<ReceiverCommand>();
		/// <summary>
		/// Last accepted value of each option, indexed by the option's numeric value; GetOption
		/// reads from here without querying the radio.
		/// </summary>
		private byte[] _Options = new byte[256];
		/// <summary>
		/// Set when the worker fails outside its per-command and per-poll handlers, for example
		/// while configuring or opening the radio; the worker has then exited.
		/// </summary>
		public bool FatalError { get; private set; }

		/// <summary>
		/// Base for queued requests. The worker fills Result and sets Processed, and the waiting
		/// caller sleeps on the command object itself until the worker pulses it.
		/// </summary>
		private class ReceiverCommand
		{
			public IRadioUser User;
			public Result Result;
			public bool Processed;
		}
		/// <summary>
		/// A zero field means leave it unchanged. After successful processing the fields hold the
		/// values the driver wrote back, with zeros replaced by the cached state.
		/// </summary>
		private class SetTuningCommand : ReceiverCommand
		{
			public ulong Frequency;
			public byte Mode;
			public byte Filter;
			public SetTuningCommand(IRadioUser User, ulong Frequency, byte Mode, byte Filter)
			{
				this.User = User;
				this.Frequency = Frequency;
				this.Mode = Mode;
				this.Filter = Filter;
			}
		}
		private class SetOptionCommand : ReceiverCommand
		{
			public ReceiverOptions Option;
			public byte Value;
			public SetOptionCommand(IRadioUser User, ReceiverOptions Option, ref byte Value)
			{
				this.User = User;
				this.Option = Option;
				this.Value = Value;
			}
		}
		/// <summary>
		/// Reads the deny lists from configuration and starts the worker immediately, so the radio
		/// is configured and opened on that thread, not here. A malformed deny entry makes the
		/// parse calls throw out of the constructor.
		/// </summary>
		internal RadioManager(URadioServer.Radio.IReceiver Radio, ISettingsCollection Configuration, ReceiverManager ReceiverManager)
		{
			_Radio = Radio;
			_ReceiverManager = ReceiverManager;

			_Radio.AvailableModesChanged += new EventHandler<AvailableModesChangedEventArgs>(_Radio_AvailableModesChanged);
			_Radio.RadioTextChanged += new System.EventHandler<URadioServer.Radio.RadioTextChangedEventArgs>(_Radio_RadioTextChanged);

			_Capabilities = _Radio.Capabilities;
			_Configuration = Configuration;

			// Deny.Frequency is a comma-separated list of single values or min-max ranges, both
			// ends inclusive: "7000000-7100000,14230000" yields [7000000..7100000] and
			// [14230000..14230000].
			string[] deny = _Configuration.GetItem("Deny.Frequency", string.Empty).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			_DenyFrequency = new ForbiddenRange<ulong>[deny.Length];
			for (int i = 0; i < deny.Length; i++)
			{
				string[] f = deny[i].Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
				ulong min = ulong.Parse(f[0]);
				ulong max = min;
				if(f.Length>=2)
					max = ulong.Parse(f[1]);
				_DenyFrequency[i] = new ForbiddenRange<ulong>(min, max);
			}
			deny = _Configuration.GetItem("Deny.Modulation", string.Empty).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			_DenyModulation = new byte[deny.Length];
			for (int i = 0; i < deny.Length; i++)
			{
				// Each modulation entry may be a number or an EModulation member name; the number
				// is tried first.
				if (!byte.TryParse(deny[i], out _DenyModulation[i]))
					_DenyModulation[i] = (byte)System.Enum.Parse(typeof(EModulation), deny[i]);
			}
			deny = _Configuration.GetItem("Deny.Filter", string.Empty).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			_DenyFilter = new ForbiddenRange<byte>[deny.Length];
			for (int i = 0; i < deny.Length; i++)
			{
				string[] f = deny[i].Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
				byte min = byte.Parse(f[0]);
				byte max = min;
				if (f.Length >= 2)
					max = byte.Parse(f[1]);
				_DenyFilter[i] = new ForbiddenRange<byte>(min, max);
			}
			// Option entries take the same form, either numbers or ReceiverOptions member names.
			deny = _Configuration.GetItem("Deny.Option", string.Empty).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			_DenyOption = new byte[deny.Length];
			for (int i = 0; i < deny.Length; i++)
			{
				if (!byte.TryParse(deny[i], out _DenyOption[i]))
					_DenyOption[i] = (byte)System.Enum.Parse(typeof(ReceiverOptions), deny[i]);
			}
			// IfShift starts at 128 in the cache; every other option reads 0 until a value is
			// accepted.
			_Options[(int)ReceiverOptions.IfShift] = 128;
			_Thread = new Thread(Worker);
			_Thread.Start();
		}
		/// <summary>
		/// Signals the worker through _Shutdown and gives it five seconds to finish its current
		/// step and close the radio before aborting the thread. Failures during the join are only
		/// logged.
		/// </summary>
		public void Dispose()
		{
			if (_Radio != null)
			{
				_Radio.AvailableModesChanged -= _Radio_AvailableModesChanged;
				_Radio.RadioTextChanged -= _Radio_RadioTextChanged;
			}
			_Shutdown = 1;
			if (_Thread != null)
			{
				try
				{
					if (!_Thread.Join(5000))
						_Thread.Abort();
				}
				catch (Exception ex)
				{
					_ReceiverManager.Log(ex.ToString());
				}
			}
		}
		/// <summary>
		/// Runs on the worker after Open, so Capabilities read before then still holds the
		/// receiver's own values. Modes and filters are copied into sorted dictionaries so they
		/// enumerate in key order. AntennaRotation and DRM are appended to the option list when the
		/// receiver manager has a rotator or a DRM recorder.
		/// </summary>
		private void PatchCapabilities()
		{
			_Capabilities.Modes = new System.Collections.Generic.SortedDictionary<byte,string>(_Capabilities.Modes);
			_Capabilities.Filters = new System.Collections.Generic.SortedDictionary<byte, string>(_Capabilities.Filters);
			if (_ReceiverManager._antennaRotator != null)
			{
				ReceiverOptions[] opt = new ReceiverOptions[_Capabilities.Options.Length + 1];
				_Capabilities.Options.CopyTo(opt, 0);
				opt[opt.Length - 1] = ReceiverOptions.AntennaRotation;
				_Capabilities.Options = opt;
			}
			if(_ReceiverManager.DRMRecorder!=null)
			{
				Logger.Log("RadioManager: enabling DRM option");
				ReceiverOptions[] opt = new ReceiverOptions[_Capabilities.Options.Length + 1];
				_Capabilities.Options.CopyTo(opt, 0);
				opt[opt.Length - 1] = ReceiverOptions.DRM;
				_Capabilities.Options = opt;
			}
		}
		/// <summary>
		/// Each lock level raises the minimum user level: Guest needs 37, Normal 40, Admin 75, and
		/// Owner needs 75 plus either an exclusive lock or level 127. For example, a level 50 user
		/// passes under Normal (50 &gt;= 40) but fails under Admin (50 &lt; 75).
		/// </summary>
		public bool CheckAccess(IRadioUser User)
		{
			if(_Lock == LockLevel.None) return true;
			if(User.Level < 37)
				return false;
			if(_Lock == LockLevel.Guest) return true;
			if (User.Level < 40)
				return false;
			if (_Lock == LockLevel.Normal) return true;
			if (User.Level < 75)
				return false;
			if (_Lock == LockLevel.Admin) return true;
			return User.ExclusiveLock || User.Level >= 127;
		}
		public void SetLockLevel(LockLevel Level)
		{
			_Lock = Level;
		}
		public LockLevel GetLockLevel()
		{
			return _Lock;
		}
		/// <summary>
		/// Driver return codes are cast straight to this type, so they must use the same numbers.
		/// </summary>
		public enum Result
		{
			OK = 0,
			ERR_Locked = -1,
			ERR_Offline = -2,
			ERR_Unknown = -3,
			ERR_Timeout = -4,
			ERR_Denied = -5,
			ERR_Flood = -6,
			ERR_Range = -10,
			ERR_Func = -11
		}
		public enum LockLevel : int
		{
			None = 0,
			Guest = 1,
			Normal = 2,
			Admin = 3,
			Owner = 4
		}
		/// <summary>
		/// Inclusive bounds checked by SetTuning; a single configured value has Min equal to Max.
		/// </summary>
		public struct ForbiddenRange<T>
		{
			public T Min { get; private set; }
			public T Max { get; private set; }
			public ForbiddenRange(T min, T max)
				: this()
			{
				Min = min;
				Max = max;
			}
		}
		private ForbiddenRange<ulong>[] _DenyFrequency;
		private byte[] _DenyModulation;
		private ForbiddenRange<byte>[] _DenyFilter;
		private byte[] _DenyOption;
		/// <summary>
		/// Convenience overload that drops the values the driver wrote back.
		/// </summary>
		public Result SetTuning(IRadioUser User, ulong Frequency, byte Mode, byte Filter)
		{
			return SetTuning(User, ref Frequency, ref Mode, ref Filter);
		}
		/// <summary>
		/// Users below 127, the top sbyte level, are checked against the deny lists first, and a
		/// zero field is not checked because it means unchanged. The ref arguments then receive
		/// whatever the worker left in the command, which on success are the applied settings.
		/// </summary>
		public Result SetTuning(IRadioUser User, ref ulong Frequency, ref byte Mode, ref byte Filter)
		{
			if(User.Level < 127)
			{
				if(Frequency > 0)
				{
					foreach (ForbiddenRange<ulong> range in _DenyFrequency)
					{
						if (range.Min <= Frequency && range.Max >= Frequency)
							return Result.ERR_Denied;
					}
				}
				if (Mode > 0)
				{
					foreach (byte mod in _DenyModulation)
					{
						if (Mode == mod)
							return Result.ERR_Denied;
					}
				}
				if (Filter > 0)
				{
					foreach (ForbiddenRange<byte> range in _DenyFilter)
					{
						if (range.Min <= Filter && range.Max >= Filter)
							return Result.ERR_Denied;
					}
				}
			}
			SetTuningCommand cmd = new SetTuningCommand(User, Frequency, Mode, Filter);
			Result res = ExecuteCommand(cmd);
			Frequency = cmd.Frequency;
			Mode = cmd.Mode;
			Filter = cmd.Filter;
			return res;
		}
		public Result SetOption(IRadioUser User, ReceiverOptions Option, byte Value)
		{
			return SetOption(User, Option, ref Value);
		}
		public Result SetOption(IRadioUser User, ReceiverOptions Option, ref byte Value)
		{
			// The deny list is checked before dispatch, so denying Frequency, Mode or Filter here
			// blocks them even though they are routed into SetTuning.
			if (User.Level < 127 && System.Array.IndexOf<byte>(_DenyOption, (byte)Option) != -1)
				return Result.ERR_Denied;
			SetOptionCommand cmd = new SetOptionCommand(User, Option, ref Value);
			Result res;
			// Frequency, Mode and Filter are forwarded to SetTuning with zero in the other two
			// fields, so only the requested one changes.
			switch(Option)
			{
				case ReceiverOptions.Frequency:
					return SetTuning(User, (ulong)Value, 0, 0);
				case ReceiverOptions.Mode:
					return SetTuning(User, 0, Value, 0);
				case ReceiverOptions.Filter:
					return SetTuning(User, 0, 0, Value);
				// These options reach the radio through the worker queue, and Value receives what
				// the driver stored back.
				case ReceiverOptions.Squelch:
				case ReceiverOptions.IfShift:
				case ReceiverOptions.RfGain:
				case ReceiverOptions.Attenuator:
				case ReceiverOptions.AGC:
				case ReceiverOptions.NoiseBlanker:
				case ReceiverOptions.VSC:
				case ReceiverOptions.StereoMono:
				case ReceiverOptions.AntennaSwitch:
				case ReceiverOptions.RadioText:
				case ReceiverOptions.CWOffset:
				case ReceiverOptions.AudioFilter:
				case ReceiverOptions.AudioSquelch:
					res = ExecuteCommand(cmd);
					Value = cmd.Value;
					return res;
				// Volume additionally requires user level 100.
				case ReceiverOptions.Volume:
					if (User.Level < 100)
						return Result.ERR_Denied;
					res = ExecuteCommand(cmd);
					Value = cmd.Value;
					return res;
				// DRM is handled here rather than by the radio. It swaps the audio recorder
				// between the normal and DRM recorders, caches 0 or 1, and raises OptionChanged on
				// the caller's thread without using the queue.
				case ReceiverOptions.DRM:
					if(_ReceiverManager.DRMRecorder==null)
					{
						Value = 0;
						return Result.ERR_Func;
					}
					if (!CheckAccess(User))
						return Result.ERR_Locked;
					if(Value==0)
					{
						//disable DRM
						_ReceiverManager.Audio.SetRecorder(_ReceiverManager.Recorder);
					}
					else
					{
						//enable DRM
						_ReceiverManager.Audio.SetRecorder(_ReceiverManager.DRMRecorder);
						Value = 1;
					}
					_Options[(int)Option] = Value;
					if (OptionChanged != null)
						OptionChanged(this, new OptionChangedEventArgs(User, Option, Value));
					return Result.OK;
				// The byte maps to whole degrees with integer arithmetic: 64 gives 64*360/256 =
				// 90, and 255 gives 358. The cache and event are updated only when the rotator
				// reports success.
				case ReceiverOptions.AntennaRotation:
					if (_ReceiverManager._antennaRotator == null)
						return Result.ERR_Func;
					if (!CheckAccess(User))
						return Result.ERR_Locked;
					if (_ReceiverManager._antennaRotator.Rotate(Value * 360 / 256))
					{
						_Options[(int)Option] = Value;
						if (OptionChanged != null)
							OptionChanged(this, new OptionChangedEventArgs(User, Option, Value));
						return Result.OK;
					}
					return Result.ERR_Unknown;
			}
			// Any option not listed above is refused.
			return Result.ERR_Denied;
		}
		/// <summary>
		/// Options never accepted read as 0, except IfShift, which starts at 128.
		/// </summary>
		public byte GetOption(ReceiverOptions Option)
		{
			return _Options[(int)Option];
		}
		/// <summary>
		/// Access is checked only at enqueue time. The queue takes up to 21 pending commands, and
		/// the caller then blocks on its command for at most five seconds.
		/// </summary>
		private Result ExecuteCommand(ReceiverCommand Command)
		{
			if (!CheckAccess(Command.User))
				return Result.ERR_Locked;
			lock (_CommandQueue)
			{
				if (_CommandQueue.Count > 20)
					return Result.ERR_Flood;
				_CommandQueue.Enqueue(Command);
				Monitor.PulseAll(_CommandQueue);
			}
			lock(Command)
			{
				// Processed is tested under the command's lock, the same lock the worker takes to
				// pulse, so a command finished before Wait begins is not missed.
				if (!Command.Processed)
					Monitor.Wait(Command, 5000);
			}
			// After a timeout the command stays queued and the worker may still apply it later;
			// the caller only stops waiting.
			if (!Command.Processed)
				return Result.ERR_Timeout;
			return Command.Result;
		}
		/// <summary>
		/// Cached state written only by the worker; Frequency, Mode and Filter are the last values
		/// from a successful tuning command.
		/// </summary>
		public bool Online { get; private set; }
		public byte Signal { get; private set; }
		public bool SquelchOpen { get; private set; }
		public ulong Frequency { get; private set; }
		public byte Mode { get; private set; }
		public byte Filter { get; private set; }
		public byte[] AvailableModes { get { return _Radio.AvailableModes; } }
		public byte[] AvailableFilters { get { return _Radio.AvailableFilters; } }
		public URadioServer.Radio.ReceiverCapabilities Capabilities { get { return _Capabilities; } }
		public string RadioText { get { return _Radio.RadioText; } }

		/// <summary>
		/// Forwards the driver's event unchanged, keeping the driver as sender.
		/// </summary>
		void _Radio_RadioTextChanged(object sender, RadioTextChangedEventArgs e)
		{
			if (RadioTextChanged != null)
				RadioTextChanged(sender, e);
		}
		void _Radio_AvailableModesChanged(object sender, AvailableModesChangedEventArgs e)
		{
			if (AvailableModesChanged != null)
				AvailableModesChanged(sender, e);
		}
		/// <summary>
		/// Runs on the caller's thread, bypassing the worker queue, and casts the driver's integer
		/// result straight to Result.
		/// </summary>
		public Result ChangeRadioText(IRadioUser user)
		{
			if (!CheckAccess(user))
				return Result.ERR_Locked;
			return (Result)_Radio.ChangeRadioText();
		}
		/// <summary>
		/// Commands take priority over polling. After a command the loop continues at once, and
		/// status is read only when the queue stayed empty through a wait of up to 100 ms.
		/// </summary>
		private void Worker()
		{
			try
			{
				try
				{
					// If Configure or Open throws, the outer handler sets FatalError and the loop
					// never runs.
					_Radio.Configure(_Configuration);
					_Radio.Open();
					PatchCapabilities();
					while (_Shutdown == 0)
					{
						ReceiverCommand cmd = null;
						lock (_CommandQueue)
						{
							if (_CommandQueue.Count == 0)
								Monitor.Wait(_CommandQueue, 100);
							if(_CommandQueue.Count > 0)
								cmd = _CommandQueue.Dequeue();
						}
						if(cmd!=null)
						{
							try
							{
								if (!cmd.Processed)
								{
									if (cmd is SetTuningCommand)
									{
										SetTuningCommand tcmd = (SetTuningCommand)cmd;
										cmd.Result = (Result)_Radio.SetTuning(ref tcmd.Frequency, ref tcmd.Mode, ref tcmd.Filter);
										if (cmd.Result == Result.OK)
										{
											// Any field the driver left at zero takes the cached
											// value before comparing. For example, a filter-only
											// request for 3 with cached 7100000/2/1 reports
											// 7100000/2/3 with only FilterChanged set.
											if (tcmd.Frequency == 0)
												tcmd.Frequency = Frequency;
											if (tcmd.Mode == 0)
												tcmd.Mode = Mode;
											if (tcmd.Filter == 0)
												tcmd.Filter = Filter;

											// The change flags are computed before the cached
											// fields are overwritten; doing it the other way round
											// would make every flag false.
											TuningChangedEventArgs args = new TuningChangedEventArgs(cmd.User, tcmd.Frequency, tcmd.Mode, tcmd.Filter, tcmd.Frequency != Frequency, tcmd.Mode != Mode, tcmd.Filter != Filter);
											Frequency = tcmd.Frequency;
											Mode = tcmd.Mode;
											Filter = tcmd.Filter;
											if (TuningChanged != null)
												TuningChanged(this, args);
										}
									}
									else if (cmd is SetOptionCommand)
									{
										SetOptionCommand ocmd = (SetOptionCommand)cmd;
										cmd.Result = (Result)_Radio.SetOption(ocmd.Option, ref ocmd.Value);
										if (cmd.Result == Result.OK)
										{
											_Options[(int)ocmd.Option] = ocmd.Value;
											if (OptionChanged != null)
												OptionChanged(this, new OptionChangedEventArgs(ocmd.User, ocmd.Option, ocmd.Value));
										}
									}
								}
							}
							catch (Exception ex)
							{
								// A throwing driver call becomes ERR_Unknown for the waiting
								// caller.
								cmd.Result = Result.ERR_Unknown;
								Logger.LogA(ex);
							}
							finally
							{
								// Runs for every dequeued command, so the waiting caller is
								// released even after an exception.
								cmd.Processed = true;
								lock(cmd) { Monitor.PulseAll(cmd); }
							}
							continue;
						}
						try
						{
							bool online = false;
							bool squelchOpen = false;
							byte signal = 0;
							_Radio.GetStatus(ref online, ref squelchOpen, ref signal);
							// When the online state flips and no frequency is cached yet, a 0/0/0
							// tuning command is queued on the manager's own behalf. No caller
							// waits on it, and on success its results refresh the cached tuning.
							if (online != Online && Frequency == 0)
								lock (_CommandQueue)
									_CommandQueue.Enqueue(new SetTuningCommand(this, 0, 0, 0));
							// StatusChanged fires only when at least one of the three values
							// differs from the cache.
							if (online != Online || squelchOpen != SquelchOpen || signal != Signal)
							{
								StatusChangedEventArgs args = new StatusChangedEventArgs(online, squelchOpen, signal, online != Online, squelchOpen != SquelchOpen, signal != Signal);
								Online = online;
								SquelchOpen = squelchOpen;
								Signal = signal;
								if (StatusChanged != null)
									StatusChanged(this, args);
							}
						}
						catch(Exception ex)
						{
							// A failed poll is logged and the loop sleeps for five seconds, during
							// which queued commands are not handled.
							Logger.LogA(ex);
							Thread.Sleep(5000);
						}
					}
				}
				catch (Exception ex)
				{
					// The final event reports the radio offline with OnlineChanged set.
					FatalError = true;
					Logger.LogA(ex);
					if (StatusChanged != null)
						StatusChanged(this, new StatusChangedEventArgs(false, false, 0, true, false, false));
				}
			}
			finally
			{
				// Reached after Dispose and after a fatal error alike; _Shutdown = 2 marks that
				// the radio has been closed.
				Online = false;
				try
				{
					_Radio.Close();
				}
				catch (Exception ex)
				{
					Logger.LogA(ex);
				}
				_Shutdown = 2;
			}
		}

		#region IRadioUser Members

		/// <summary>
		/// As a user the manager has ID 0 and level 127. Its own commands therefore skip the deny
		/// lists and pass CheckAccess at every lock level, since Owner accepts level 127 without an
		/// exclusive lock.
		/// </summary>
		public uint ID
		{
			get { return 0; }
		}

		public sbyte Level
		{
			get { return 127; }
		}

		public string Name
		{
			get { return "RadioManager"; }
		}

		public string Session
		{
			get { return null; }
		}

		public IPAddress IP
		{
			get { return IPAddress.None; }
		}

		public ReceiverManager Receiver
		{
			get { return null; }
		}

		/// <summary>
		/// Messages, kicks and close requests addressed to the manager as a user are ignored.
		/// </summary>
		void IRadioUser.ChatMessage(IRadioUser sender, string text)
		{
		}

		void IRadioUser.GlobalChatMessage(string text)
		{
		}

		void IRadioUser.Kick()
		{
		}

		void IRadioUser.ExtMessage(IRadioUser source, string command, string context, IDictionary<string, string> args)
		{
		}

		bool IRadioUser.ExclusiveLock
		{
			get { return false; }
		}

		void IRadioUser.Close(string reason)
		{
		}

		GTUser IRadioUser.User
		{
			get { return null; }
		}

		#endregion
	}
}
