/*
 * Serves one connected client over a message socket. ServeClient runs init, which authenticates
 * the session through the hub, picks a receiver and enforces per-session, per-user and per-IP
 * connection limits. It then sends a welcome dictionary describing the radio, subscribes to radio
 * and receiver events and starts a ping timer. After that, ReadMessageCallback loops
 * asynchronously, decoding each JSON message into a PmlDictionary and dispatching it through
 * processMessage, while events are pushed back as small command dictionaries through SendCommand.
 * Close undoes the subscriptions, timer, controller registration and hub session in turn, then
 * closes the socket.
 */
using System;
using System.Collections.Generic;
using UCIS.Pml;
using UCIS.Cci;
using URadioServer.DraleTor;

namespace URadioServer
{
	internal class GTController4 : IRadioUser
	{
		/// <summary>
		/// Fires sendPing every 5 seconds once init succeeds; Close swaps it to null with
		/// Interlocked.Exchange so only one caller disposes it.
		/// </summary>
		private System.Threading.Timer _pingTimer;
		/// <summary>
		/// Set first thing in Close; SendCommand checks it to drop outgoing pushes, and ServeClient
		/// checks it after init so a session closed during init never starts reading.
		/// </summary>
		private bool _closing;
		/// <summary>
		/// Set only after the join broadcast, so Close announces a departure only for users whose
		/// arrival was announced.
		/// </summary>
		private bool _joined;
		/// <summary>
		/// Number of pings sent since the client last sent anything; ReadMessageCallback resets it
		/// to 0 on every message and sendPing closes the session once it passes 10.
		/// </summary>
		private int waitPong;

		private RadioManager Radio;
		private ServerManager Server;
		private IStringSocket Socket;

		/// <summary>
		/// Null until init authenticates the session; Log and EncodeUserList use the null to fall
		/// back to the IP address or to skip the entry.
		/// </summary>
		public string UserName
		{
			get
			{
				if (User != null)
					return User.Name;
				else
					return null;
			}
		}

		string IRadioUser.Name { get { return UserName; } }
		/// <summary>
		/// ID and Level read User directly, so they are only valid after authentication;
		/// EncodeUserList reaches them only for controllers with a non-null name.
		/// </summary>
		public uint ID { get { return User.ID; } }
		public sbyte Level { get { return User.Level; } }
		public System.Net.IPAddress IP { get { return Socket.IPAddress; } }
		/// <summary>
		/// Assigned only after AuthUser succeeds and cleared again by HubLogout; Log uses a null
		/// Session to choose its pre-authentication prefix, and the value is embedded in audio
		/// URLs.
		/// </summary>
		public string Session { get; private set; }
		public GTUser User { get; private set; }
		/// <summary>
		/// Set by the /lock chat command and cleared by /unlock.
		/// </summary>
		public bool ExclusiveLock { get; private set; }
		public ReceiverManager Receiver { get; private set; }

		/// <summary>
		/// Only stores references; nothing is sent or read until ServeClient is called.
		/// </summary>
		public GTController4(ServerManager server, IStringSocket socket)
		{
			Server = server;
			Socket = socket;
		}

		/// <summary>
		/// Chooses sink and prefix by how far the session got: without a Session only the IP is
		/// known and the server log is used; with a Session but no Receiver, the server log gets
		/// the user name; once a receiver is chosen, that receiver's log is used.
		/// </summary>
		private void Log(string text)
		{
			if (Session == null)
				Server.Logger.Log("Controller " + IP.ToString() + ": " + text);
			else if (Receiver == null)
				Server.Logger.Log("Controller " + (UserName == null ? IP.ToString() : UserName) + ": " + text);
			else
				Receiver.Log("Controller " + (UserName == null ? IP.ToString() : UserName) + ": " + text);
		}

		/// <summary>
		/// Returns false after already sending an error message to the client, and ServeClient then
		/// calls Close; the checks run in order, so the first failing one decides the error code
		/// the client sees.
		/// </summary>
		private bool init(string session)
		{
			uint RestrictReceiver;
			// Besides the user, AuthUser yields a receiver ID: a nonzero value pins the session to
			// that receiver, while zero falls back to the first hosted receiver below.
			User = Server.DraleTor.AuthUser(session, IP, out RestrictReceiver);
			if (User == null)
			{
				Log("Rejected connection: invalid key");
				SendError("EXPIRED", "Session is invalid or has expired");
				return false;
			}
			Session = session;

			//find receiver
			if (RestrictReceiver != 0)
				Receiver = Server.GetReceiver(RestrictReceiver);
			else
				if (Server.Receivers.Count > 0)
					Receiver = Server.Receivers[0];
				else
					Receiver = null;

			if (Receiver == null)
			{
				Log("Rejected connection: receiver not hosted here: " + RestrictReceiver.ToString());
				SendError("NORECEIVER", "Receiver not hosted here");
				return false;
			}
			if (Receiver.Status != GTReceiverStatus.Online)
			{
				Log("Rejected connection: receiver is not online");
				SendError("OFFLINE", "Receiver is not online");
				return false;
			}
			// This controller is not yet registered with the receiver (AddController comes later),
			// so the count excludes it: a third connection on one session is rejected when two
			// already exist.
			if (Receiver.GetUsersBySession(Session).Length > 1)
			{
				Log("Rejected connection: connection limit for this session has been reached");
				SendError("USERLIMIT", "Connection limit for your session has been reached");
				return false;
			}
			// Users above level 100 skip this and the IP limit, and user ID 0 skips only this one;
			// otherwise a fourth connection is refused when three exist for the same user ID.
			if (User.ID != 0 && User.Level <= 100 && Receiver.GetUsersByUID(User.ID).Length > 2)
			{
				Log("Rejected connection: connection limit for this user has been reached");
				SendError("USERLIMIT", "Connection limit for your user has been reached");
				return false;
			}
			// Allows four connections per address; the check is skipped when the address is
			// IPAddress.None or IPAddress.Any, so connections without a real remote address are
			// not pooled under one limit.
			if (User.Level <= 100 && !System.Net.IPAddress.None.Equals(IP) && !System.Net.IPAddress.Any.Equals(IP) && Receiver.GetUsersByIP(IP).Length > 3)
			{
				Log("Rejected connection: connection limit for this IP address has been reached");
				SendError("IPLIMIT", "Connection limit for your IP address has been reached");
				return false;
			}

			// Radio may be null; then the welcome carries only the receiver's default frequency
			// with zero modes and bandwidths, and the tune, disp and option commands are refused.
			Radio = Receiver.RadioManager;

			//send data
			PmlDictionary welcome = new PmlDictionary()
			{
				{ "cmd", "init" },
				{ "protocol", 4 },
				{ "version", ServerManager.Version },
			};
			if (Radio == null)
				welcome.Add("tune", new PmlDictionary()
				{
					{ "f", Receiver.RadioFrequency }, //default frequency
					{ "m", 0 }, //no modes
					{ "b", 0 }, //no bandwidths
				});
			else
			{
				PmlDictionary modesdict = new PmlDictionary();

				byte[] available = Radio.AvailableModes;
				// Every mode the radio knows is listed, flagged by whether it is in the current
				// AvailableModes; for example capabilities {1:AM, 5:USB} with available [1] give
				// "1" with available 1 and "5" with available 0.
				foreach (KeyValuePair<byte, string> ap in Radio.Capabilities.Modes)
					modesdict.Add(ap.Key.ToString(), new PmlDictionary()
					{
						{ "name", ap.Value },
						{ "available", Array.IndexOf(available, ap.Key) == -1 ? 0 : 1 }
					});

				welcome.Add("modes", modesdict);

				PmlDictionary filtersdict = new PmlDictionary();

				available = Radio.AvailableFilters;
				foreach (KeyValuePair<byte, string> ap in Radio.Capabilities.Filters)
					filtersdict.Add(ap.Key.ToString(), new PmlDictionary()
					{
						{ "name", ap.Value },
						{ "available", Array.IndexOf(available, ap.Key) == -1 ? 0 : 1 }
					});

				welcome.Add("filters", filtersdict);


				PmlDictionary optionsdict = new PmlDictionary();

				// Options are keyed by their numeric byte value as a string, carry the enum name,
				// and report the radio's current value.
				foreach (URadioServer.Radio.ReceiverOptions op in Radio.Capabilities.Options)
					optionsdict.Add(((byte)op).ToString(), new PmlDictionary()
					{
						{ "name", op.ToString() },
						{ "value", Radio.GetOption(op) }
					});

				welcome.Add("options", optionsdict);

				welcome.Add("tune", new PmlDictionary()
				{
					{ "f", Radio.Frequency },
					{ "m", Radio.Mode },
					{ "b", Radio.Filter },
				});

				welcome.Add("signal", Radio.Signal);
			}
			{
				PmlCollection streamlist = new PmlCollection();
				if (Receiver.Audio.Encoders != null && Receiver.Audio.Encoders.Length > 0)
				{
					// In Files relay mode only the first encoder's mountpoint is offered;
					// otherwise every encoder's mountpoint is listed.
					if (Server.RelayMode == ServerManager.RelayModes.Files)
						streamlist.Add(Receiver.Audio.Encoders[0].Mountpoint);
					else
						foreach (var pr in Receiver.Audio.Encoders)
							streamlist.Add(pr.Mountpoint);
				}
				welcome.Add("streams", streamlist);
				welcome.Add("users", EncodeUserList());

				// Sent with SendCommandUnsafe, so a write failure throws out to ServeClient's
				// handlers instead of being turned into a Close by SendCommand.
				SendCommandUnsafe(welcome);

				// Subscriptions come after the welcome, so no event update reaches the client
				// before its initial state; Close removes exactly these six handlers.
				Receiver.UsersChanged += _receiver_UsersChanged;
				if (Radio != null)
				{
					Radio.OptionChanged += _radio_OptionChanged;
					Radio.AvailableModesChanged += _radio_AvailableModesChanged;
					Radio.RadioTextChanged += _radio_radioTextChanged;
					Radio.StatusChanged += _radio_StatusChangedA;
					Radio.TuningChanged += _radio_TuningChangedA;
				}

				ChatMessage("----------------------");
				ChatMessage("* Welcome " + UserName);
				ChatMessage("----------------------");
				Receiver.BroadcastMessage("* " + UserName + (User.Location != null ? " (" + User.Location + ")" : "") + " has joined");
				_joined = true;

				// Registering here makes this controller count towards the connection limits of
				// later connections and appear in other users' lists.
				Receiver.AddController(this);

				_pingTimer = new System.Threading.Timer(sendPing, null, 5000, 5000);

				return true;
			}
		}

		/// <summary>
		/// With a 5 second period the counter goes 1, 2 … 11 on the first eleven unanswered ticks
		/// and the twelfth tick closes the session, roughly one minute after the client last sent
		/// anything.
		/// </summary>
		private void sendPing(object state)
		{
			if (waitPong > 10)
			{
				Close("Ping timeout");
				return;
			}
			waitPong++;
			SendCommand(new PmlDictionary()
			{
				{ "cmd", "ping" },
			});
		}

		/// <summary>
		/// Entry point with the session key as ctx. Every exception ends in Close, so the caller
		/// never sees one; on success it returns as soon as the first asynchronous read is started.
		/// </summary>
		public void ServeClient(string ctx)
		{
			try
			{
				// The _closing check catches a Close that ran while init was in progress, for
				// instance from a Kick or a failed SendCommand.
				if (!init(ctx) || _closing)
				{
					Close("Error in initialization");
					return;
				}

				Socket.BeginReadMessage(ReadMessageCallback, null);
			}
			catch (System.Net.Sockets.SocketException e)
			{
				Close("SocketException: " + e.Message);
				return;
			}
			catch (TimeoutException e)
			{
				Close("Timeout: " + e.Message);
				return;
			}
			catch (System.IO.IOException e)
			{
				Close("I/O Exception: " + e.Message);
				return;
			}
			catch (Exception e)
			{
				Log(e.ToString());
				Close("Exception in ServeClient: " + e.Message);
				return;
			}
		}

		/// <summary>
		/// Each callback reads one message, processes it synchronously and only then starts the
		/// next read, so one client's messages are handled one at a time and in order; a null
		/// message means the peer closed the connection.
		/// </summary>
		private void ReadMessageCallback(IAsyncResult ar)
		{
			try
			{
				//read incoming message
				string msg = Socket.EndReadMessage(ar);
				if (msg == null)
				{
					Close("Client disconnected");
					return;
				}
				// Any incoming message, not only a pong, counts as proof that the client is alive.
				waitPong = 0;

				// A message that is not a dictionary fails the cast and lands in the general
				// catch, which logs it and closes the session.
				processMessage((PmlDictionary)PmlJsonReader.DecodeMessage(msg));

				Socket.BeginReadMessage(ReadMessageCallback, null);
			}
			catch (System.Net.Sockets.SocketException e)
			{
				Close("SocketException: " + e.Message);
				return;
			}
			catch (TimeoutException e)
			{
				Close("Timeout: " + e.Message);
				return;
			}
			catch (System.IO.IOException e)
			{
				Close("I/O Exception: " + e.Message);
				return;
			}
			catch (Exception e)
			{
				Log(e.ToString());
				Close("Exception in ServeClient: " + e.Message);
				return;
			}
		}

		/// <summary>
		/// Commands are matched by prefix in order, each with a minimum level; text that matches
		/// none, including a command the user lacks the level for, is broadcast as ordinary chat.
		/// Parse and runtime errors are reported only to the sender and logged, and the session
		/// stays open.
		/// </summary>
		private void processChatCommand(string msg)
		{
			try
			{
				// /lock needs level 75 and sets the radio lock to Owner; /unlock needs only 70 and
				// returns it to Guest.
				if (User.Level >= 75 && msg.StartsWith("/lock"))
				{
					ExclusiveLock = true;
					Radio.SetLockLevel(RadioManager.LockLevel.Owner);
					Receiver.BroadcastMessage("* Receiver has been locked by " + UserName);
				}
				else if (User.Level >= 70 && msg.StartsWith("/unlock"))
				{
					ExclusiveLock = false;
					Radio.SetLockLevel(RadioManager.LockLevel.Guest);
					Receiver.BroadcastMessage("* Receiver has been unlocked by " + UserName);
				}
				else if (User.Level >= 100 && msg.StartsWith("/admin"))
				{
					// Jump(1) drops the leading /admin word so the server's CCI handler sees the
					// rest as the command.
					CciCommand cmd = CciCommand.Parse(msg, true, true, true).Jump(1);
					Server.ProcessCci(cmd);
					if (cmd.Result == null)
						ChatMessage("CCI: No result");
					else
						ChatMessage("CCI: " + cmd.Result.ToString());
				}
				else if (msg.StartsWith("/option"))
				{
					string[] args = msg.Split(' ');
					// For example "/option 3 10" sets option 3 to 10; missing or non-numeric
					// arguments throw and are caught below.
					trySetOption((URadioServer.Radio.ReceiverOptions)byte.Parse(args[1]), int.Parse(args[2]), false);
				}
				else if (User.Level >= 70 && msg.StartsWith("/audio downmix"))
				{
					// Substring(15) skips "/audio downmix " (15 characters), and the volume branch
					// skips "/audio volume " (14 characters).
					Receiver.Audio.DownMix = int.Parse(msg.Substring(15));
				}
				else if (User.Level >= 70 && msg.StartsWith("/audio volume"))
				{
					Receiver.Audio.Volume = int.Parse(msg.Substring(14));
				}
				else
				{
					Receiver.BroadcastMessage("[" + UserName + "] " + msg);
				}
			}
			catch (Exception ex)
			{
				ChatMessage("* Command error: " + ex.Message);
				Log(ex.ToString());
			}
		}

		/// <summary>
		/// Every message must carry "cmd"; unknown commands produce a chat notice and a log line
		/// but keep the session open.
		/// </summary>
		private void processMessage(PmlDictionary msg)
		{
			string cmd = (string)msg["cmd"];
			switch (cmd)
			{
				case "ping":
					SendCommandUnsafe(new PmlDictionary()
					{
						{ "cmd", "pong" },
					});
					break;
				case "chatmessage":
					string txt = (string)msg["message"];
					//interpret command if any
					if (txt.StartsWith("/"))
					{
						processChatCommand(txt);
					}
					else
					{
						Receiver.BroadcastMessage("[" + UserName + "] " + txt);
					}
					break;
				case "tune":
					if (Radio == null)
						break; //can't tune
					ulong f = 0;
					// With "frel" the new frequency is the current one plus a signed offset,
					// computed as long so negative offsets work; current 7100000 with frel -5000
					// gives 7095000.
					if (msg["frel"] == null)
						f = (ulong)msg["f"];
					else
						f = (ulong)((long)Radio.Frequency + (long)msg["frel"]);

					byte m = 0;
					if (msg["m"] != null)
						m = (byte)msg["m"];

					byte b = 0;
					if (msg["b"] != null)
						b = (byte)msg["b"];

					// All three values zero means the message carried nothing to change, so no
					// tuning request is made.
					if (f <= 0 && m <= 0 && b <= 0)
						break; //nothing to do

					// A non-OK result is reported to the sender and followed by a tune message
					// carrying the radio's actual state.
					ChatSendError("Tune", Radio.SetTuning(this, f, m, b));
					break;
				case "option":
					// With "rel" the value is an offset from the option's current value, clamped
					// in trySetOption.
					if (msg["rel"] == null)
						trySetOption((URadioServer.Radio.ReceiverOptions)(byte)msg["id"], (int)msg["value"], false);
					else
						trySetOption((URadioServer.Radio.ReceiverOptions)(byte)msg["id"], (int)msg["rel"], true);
					break;
				case "disp":
					if (Radio == null)
						break; //skip
					Radio.ChangeRadioText(this);
					break;
				case "audio":
					// A missing stream name falls back to "low" quality.
					string quality = (string)msg["stream"] ?? "low";
					ChatMessage("* Starting audio: " + quality + " quality.");
					// The relay URL is used when the server relays or the client asks for relay,
					// but only if a relay URL is configured; otherwise the client gets the local
					// /audio/ path served by the HTTP server.
					if ((Server.RelayMode != ServerManager.RelayModes.None || (msg["relay"] != null && (bool)msg["relay"])) && (Server.AudioRelayUrl != null))
					{
						SendCommandUnsafe(new PmlDictionary()
						{
							{ "cmd", "play" },
							{ "url", Server.AudioRelayUrl + "s/" + Session + "/" + quality }
						});
					}
					else
					{
						SendCommandUnsafe(new PmlDictionary()
						{
							{ "cmd", "play" },
							{ "url", "/audio/s/" + Session + "/" + quality }
						});
					}
					break;
				case "close":
					Close("Quit");
					break;
				case "globalchat":
					// Dropped without notice when the hub is not connected.
					if (Server.HubConnected)
						Server.Hub.SendGlobalChatMessage(Receiver, this, (string)msg["message"]);
					break;
				case "ext":
					Dictionary<string, string> extargs = new Dictionary<string, string>();
					foreach (var pair in (IDictionary<string, PmlElement>)msg["extargs"])
						extargs.Add(pair.Key, pair.Value.ToString());
					Receiver.ProcessExtMessage(this, (string)msg["extcmd"], (string)msg["extctx"], extargs);
					break;
				// Nothing to do: receiving the message already reset waitPong.
				case "pong":
					break;

				default:
					ChatMessage("* Invalid command!");
					Log("GTController: unknown command received: " + (string)msg["cmd"]);
					break;
			}
		}

		/// <summary>
		/// Relative changes are clamped to 0–255: current 250 with +10 gives 255, and current 3
		/// with -5 gives 0. Without a radio the sender gets a chat notice instead.
		/// </summary>
		private void trySetOption(URadioServer.Radio.ReceiverOptions option, int value, bool rel)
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
		/// OK returns without output; any other code becomes a line such as "* Tune: the request
		/// timed out." followed by SendTuning, so the client's controls snap back to the radio's
		/// real state.
		/// </summary>
		private void ChatSendError(string Func, RadioManager.Result Code)
		{
			string txt;
			switch (Code)
			{
				case RadioManager.Result.OK:
					return;
				case RadioManager.Result.ERR_Timeout:
					txt = "the request timed out";
					break;
				case RadioManager.Result.ERR_Range:
					txt = "the requested value is out of range";
					break;
				case RadioManager.Result.ERR_Offline:
					txt = "the receiver is off-line";
					break;
				case RadioManager.Result.ERR_Locked:
					txt = "you can not tune this receiver because it is in use by someone else";
					break;
				case RadioManager.Result.ERR_Func:
					txt = "the requested function is not supported by this receiver";
					break;
				case RadioManager.Result.ERR_Flood:
					txt = "flood error";
					break;
				case RadioManager.Result.ERR_Denied:
					txt = "administratively prohibited";
					break;
				default:
					txt = "unknown error (" + Code.ToString() + ")";
					break;
			}
			ChatMessage("* " + Func + ": " + txt + ".");
			SendTuning();
		}

		/// <summary>
		/// Can be reached from the reader, the ping timer, a Kick or a failed send, possibly on
		/// different threads; Interlocked.Exchange ensures only one of them disposes the timer.
		/// </summary>
		public void Close(string Reason)
		{
			// Set before any teardown so concurrent SendCommand calls stop writing while the
			// subscriptions and socket are being taken down.
			_closing = true;
			if (Radio != null)
			{
				Radio.OptionChanged -= _radio_OptionChanged;
				Radio.AvailableModesChanged -= _radio_AvailableModesChanged;
				Radio.RadioTextChanged -= _radio_radioTextChanged;
				Radio.StatusChanged -= _radio_StatusChangedA;
				Radio.TuningChanged -= _radio_TuningChangedA;
			}
			var p = System.Threading.Interlocked.Exchange(ref _pingTimer, null);
			if (p != null)
				p.Dispose();
			if (Receiver != null)
			{
				// The UsersChanged handler is removed before RemoveController, so this controller
				// does not try to send itself the updated list.
				Receiver.UsersChanged -= _receiver_UsersChanged;
				Receiver.RemoveController(this);
			}
			// HubLogout clears Session, so the log lines below take Log's pre-session branch and
			// are prefixed with the IP address.
			HubLogout();
			if (User == null)
				Log("Closed control session for unauthenticated user: " + Reason);
			else
				Log("Closed control session: " + Reason);

			if (_joined && UserName != null && Receiver != null)
				Receiver.BroadcastMessage("* " + UserName + " has left");

			try
			{
				Socket.Close();
			}
			catch (Exception e)
			{
				Log(e.ToString());
			}
		}

		/// <summary>
		/// Notifies the hub once per session: clearing Session turns repeated calls into no-ops,
		/// and failures are only logged.
		/// </summary>
		private void HubLogout()
		{
			try
			{
				if (User != null && Session != null)
				{
					Server.Hub.NotifyUserLogout(Session);
					Session = null;
				}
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
		/// Messages are prefixed with the current UTC time as HH:mm, e.g. "[14:05] * Welcome …".
		/// </summary>
		public void ChatMessage(string message)
		{
			SendCommand(new PmlDictionary()
			{
				{ "cmd", "chat" },
				{ "message", "[" + DateTime.Now.ToUniversalTime().ToString("HH:mm") + "] " + message },
			});
		}

		public void GlobalChatMessage(string message)
		{
			SendCommand(new PmlDictionary()
			{
				{ "cmd", "globalchat" },
				{ "message", message },
			});
		}

		/// <summary>
		/// The string arguments are copied into a PmlDictionary and sent as one "ext" command.
		/// </summary>
		public void ExtMessage(IRadioUser source, string command, string context, IDictionary<string, string> args)
		{
			PmlDictionary targs = new PmlDictionary();
			foreach (var ar in args)
				targs.Add(ar.Key, ar.Value);

			SendCommand(new PmlDictionary()
			{
				{ "cmd", "ext" },
				{ "extcmd", command },
				{ "extctx", context },
				{ "extargs", targs },
			});
		}

		/// <summary>
		/// Used for pushes from the timer and event threads: any write failure closes the session
		/// instead of propagating to the event source.
		/// </summary>
		private void SendCommand(PmlElement message)
		{
			if (_closing)
				return;
			try
			{
				SendCommandUnsafe(message);
			}
			catch (Exception e)
			{
				Close("Exception in SendCommand: " + e.Message);
			}
		}

		/// <summary>
		/// Locking on Socket serializes writers from the reader, the timer and radio events so
		/// encoded messages never interleave; write errors propagate to the caller.
		/// </summary>
		private void SendCommandUnsafe(PmlElement message)
		{
			lock (Socket)
			{
				Socket.WriteMessage(PmlJsonWriter.EncodeMessage(message));
			}
		}

		private void SendError(string code, string message)
		{
			SendCommand(new PmlDictionary()
			{
				{ "cmd", "error" },
				{ "error", code },
				{ "message", message },
			});
		}
		
		public void Kick()
		{
			// The error goes out first so the client learns the reason before the socket closes.
			SendError("KICKED", "Your session has been kicked");
			Close("Kicked");
		}

		#region "Radio callbacks"

		private void _radio_OptionChanged(object sender, RadioManager.OptionChangedEventArgs e)
		{
			SendCommand(new PmlDictionary()
			{
				{ "cmd", "option" },
				{ "id", (int)(byte)e.Option },
				{ "value", e.Value },
			});
		}

		private void SendTuning()
		{
			SendCommand(new PmlDictionary()
			{
				{ "cmd", "tune" },
				{ "f", Radio.Frequency },
				{ "m", Radio.Mode },
				{ "b", Radio.Filter },
			});
		}

		/// <summary>
		/// Sends the complete current mode and filter lists read from the radio, not the event
		/// arguments.
		/// </summary>
		private void _radio_AvailableModesChanged(object sender, URadioServer.Radio.AvailableModesChangedEventArgs e)
		{
			var vm = new PmlCollection();
			var vf = new PmlCollection();
			foreach (byte vx in Radio.AvailableModes)
				vm.Add(vx);
			foreach (byte vx in Radio.AvailableFilters)
				vf.Add(vx);

			SendCommand(new PmlDictionary()
			{
				{ "cmd", "availablemodes" },
				{ "modes", vm },
				{ "filters", vf },
			});
		}

		private void _radio_radioTextChanged(object sender, URadioServer.Radio.RadioTextChangedEventArgs e)
		{
			SendCommand(new PmlDictionary()
			{
				{ "cmd", "radiotext" },
				{ "value", e.Text },
			});
		}

		private void _radio_StatusChangedA(object sender, RadioManager.StatusChangedEventArgs e)
		{
			// Only signal changes are forwarded; other status changes send nothing.
			if (e.SignalChanged)
				SendCommand(new PmlDictionary()
				{
					{ "cmd", "signal" },
					{ "value", e.Signal },
				});
		}

		private void _radio_TuningChangedA(object sender, RadioManager.TuningChangedEventArgs e)
		{
			SendTuning();
		}

		#endregion

		#region "Receiver callback"

		/// <summary>
		/// The whole user list is resent on each change.
		/// </summary>
		private void _receiver_UsersChanged(object sender, EventArgs e)
		{
			SendCommand(new PmlDictionary()
			{
				{ "cmd", "users" },
				{ "users", EncodeUserList() },
			});
		}

		/// <summary>
		/// Skips controllers without a name (not yet authenticated). Prefixes go by level: 80 and
		/// up "@", 70–79 "%", 50–69 "+", exactly 37 "[T]" and exactly 36 "[E]", so level 75 gets
		/// "%" and level 10 gets none.
		/// </summary>
		private PmlCollection EncodeUserList()
		{
			PmlCollection users = new PmlCollection();
			foreach (IRadioUser u in Receiver.ControllersArray)
			{
				if (u.Name == null) continue;

				string prefix = string.Empty;
				if (u.Level >= 80)
					prefix = "@";
				else if (u.Level >= 70)
					prefix = "%";
				else if (u.Level >= 50)
					prefix = "+";
				else if (u.Level == (int)GTLevels.Listener)
					prefix = "[T]";
				else if (u.Level == (int)GTLevels.Player)
					prefix  = "[E]";

				PmlDictionary cur = new PmlDictionary()
				{
					{ "id", u.ID },
					{ "level", (short)u.Level },
					{ "prefix", prefix },
					{ "name", u.Name },
				};
				// Marks the entry of the client receiving the list.
				if (ReferenceEquals(u, this))
					cur.Add("self", 1);
				if (u.User != null)
					cur.Add("location", u.User.Location);
				users.Add(cur);
			}
			return users;
		}

		#endregion
	}
}
