/*
 * Keeps a PML link from this node to a hub alive. Worker loops through connecting, authenticating
 * in negotiate, and polling every half second until the channel closes or Close is called, then
 * reconnects after a growing delay. After negotiate starts the PmlCommunicator, hub calls go to
 * onRequestReceived and channel requests go to onSessionRequestReceived, while the public send
 * methods push messages out. The Connected flag gates most outgoing traffic: it is set at the end
 * of authentication and cleared first in closeInt. _communicator, _stream and _socket are rebuilt
 * on each connection and nulled by closeInt.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using UCIS;
using UCIS.Net;
using UCIS.Pml;

namespace URadioServer
{
	/// <summary>
	/// Uplinks this node to the hub and serves the requests coming from it.
	/// </summary>
	class GTHub
	{
		private const string hubAddress = "hub.receivernet.example";
		private const int hubPort = 9393;

		private ServerManager _server;
		private Socket _socket;
		private TCPStream _stream;
		private bool _closing;
		private PmlCommunicator _communicator;
		private IPmlChannel PmlChannel;
		/// <summary>
		/// Set by any incoming hub call and cleared at each health check. When it is true, the
		/// check skips its own ping, because traffic from the hub has already shown the link is
		/// alive.
		/// </summary>
		private bool beenPinged;

		public bool Connected { private set; get; }
		public DraleTor.GTManager DraleTor { get; private set; }

		public GTHub(ServerManager server)
		{
			_server = server;
			Connected = false;
			DraleTor = new DraleTor.GTManager(this);
		}

		/// <summary>
		/// Blocks until the hub replies. Unlike PmlMessage, it neither checks Connected nor catches
		/// errors, so callers see the communicator's exceptions. It needs negotiate to have created
		/// _communicator.
		/// </summary>
		internal PmlElement PmlCall(PmlElement cmd)
		{
			return _communicator.SyncRequest(cmd);
		}

		/// <summary>
		/// Sends without waiting for a reply. Failures are printed and swallowed, so callers never
		/// learn whether the message went out.
		/// </summary>
		internal void PmlMessage(PmlElement cmd)
		{
			try
			{
				_communicator.SendMessage(cmd);
			}
			catch (Exception err)
			{
				Console.WriteLine(err);
			}
		}

		public void NotifyUserLogout(string SID)
		{
			if (!Connected) return;

			PmlMessage(new PmlDictionary { { "CMD", "UserLogout" }, { "SID", SID } });
		}

		public void SendNodeStatus(DraleTor.GTReceiverStatus status)
		{
			if (!Connected) return;

			PmlMessage(new PmlDictionary { { "CMD", "Status" }, { "Status", (ulong)status } });
		}

		/// <summary>
		/// Wraps msg in a RECV envelope addressed to receiver rid. With wantReply the call blocks
		/// for the hub's answer; otherwise it returns null at once. There is no Connected check
		/// here.
		/// </summary>
		public PmlElement SendReceiverMessage(uint rid, PmlElement msg, bool wantReply)
		{
			PmlDictionary cmd=new PmlDictionary { { "CMD", "RECV" } , { "ID", rid}, {"MSG",msg} };
			if (wantReply)
				return PmlCall(cmd);
			else
			{
				PmlMessage(cmd);
				return null;
			}
		}

		public void SendGlobalChatMessage(ReceiverManager receiver, IRadioUser sender, string message)
		{
			if (!Connected) return;

			SendReceiverMessage(receiver.ID, new PmlDictionary { { "CMD", "GLOBALCHAT" }, { "SID", sender.Session }, { "UNAME", sender.Name },{"UID", sender.ID}, {"MSG",message} },false);
		}

		private void connect()
		{
			Console.WriteLine("Hub: Connecting to hub at " + hubAddress + ":" + hubPort + "...");

			_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			_socket.Connect(hubAddress, hubPort);
			if (!_socket.Connected)
			{
				throw new System.Net.Sockets.SocketException((int)SocketError.NotConnected);
			}
			_socket.NoDelay = true;
			// The 30 s receive timeout is longer than the roughly 15 s interval at which Worker
			// sends its own traffic.
			_socket.ReceiveTimeout = 30000;
			_socket.SendTimeout = 5000;
			Console.WriteLine("Hub: Connected, authenticating...");
			_stream = new TCPStream(_socket);
			// A single byte is written on the raw stream before PML framing starts, and the PML
			// channel then wraps the same stream.
			_stream.WriteByte(0x32);
			PmlChannel = new TCPPmlChannel(_stream);
		}

		/// <summary>
		/// Sends AuthRequest and then reads exactly one reply straight from the channel. No
		/// communicator exists yet, so no event handler can consume that reply. Only after this
		/// does it start the communicator, set Connected and resync the receivers.
		/// </summary>
		private void negotiate()
		{
			PmlDictionary cfgreply = new PmlDictionary();
			cfgreply.Add("CMD", "AuthRequest");
			cfgreply.Add("Key", new PmlBinary(_server.NodeID.ToByteArray()));
			cfgreply.Add("Protocol", (PmlString)"3.0.2");
			cfgreply.Add("Server", new PmlDictionary {
				{ "Software", "URadioServer" },
				{ "Version", ServerManager.Version },
				{ "Platform", Environment.OSVersion.Platform.ToString() },
				{ "OS", Environment.OSVersion.VersionString },
				{ "Time", DateTime.Now.ToUniversalTime().ToString() },
				{ "LocalTime", DateTime.Now.ToString() } });

			// resolve %LocalIP%
			if (_socket.LocalEndPoint.AddressFamily == AddressFamily.InterNetwork)
			{
				var addr = ((IPEndPoint)_socket.LocalEndPoint).Address.ToString();
				int second = int.Parse(addr.Split('.')[1]);
				if (addr.StartsWith("10.") || (addr.StartsWith("172.") && second >= 16 && second <= 31) || addr.StartsWith("192.168."))
				{
					// address is inside a local network
					URadioServer.UPnPHelper.IP = addr;
					URadioServer.UPnPHelper.NeedNat = true;
					cfgreply.Add("LocalIP", (PmlString)addr);
				}
			}

			// The result of Add is cast back so the collection can be filled after it has been
			// placed in the request.
			PmlCollection sessions = (PmlCollection)cfgreply.Add("Sessions", new PmlCollection());

			// Only controllers with a non-null Session are listed.
			foreach (ReceiverManager recv in _server.Receivers)
				foreach (IRadioUser user in recv.ControllersArray)
					if (user.Session != null)
						sessions.Add(new PmlString(user.Session));

			PmlChannel.WriteMessage(cfgreply);

			Console.WriteLine("Hub: Sent authentication, awaiting reply.");

			cfgreply = (PmlDictionary)PmlChannel.ReadMessage();
			if (cfgreply.ContainsKey("Config"))
				ServerManager.loadConfigurationFromPml(_server.Configuration, (PmlDictionary)cfgreply.GetChild("Config"));
			if (cfgreply.ContainsKey("AudioRelayBase"))
				_server.AudioRelayUrl = cfgreply["AudioRelayBase"].ToString();
			if (cfgreply.ContainsKey("ForceAudioRelay"))
				_server.RelayMode = (ServerManager.RelayModes)cfgreply["ForceAudioRelay"].ToByte();

			_communicator = new PmlCommunicator(PmlChannel, false);
			_communicator.ChannelRequestReceived += onSessionRequestReceived;
			_communicator.CallReceived += onRequestReceived;

			_communicator.Start();

			// Connected must be true before SendNodeStatus, which otherwise returns without
			// sending. CreateReceiver below also relies on the communicator having been started.
			Connected = true;

			SendNodeStatus(_server.NodeStatus);
			// Iterates over a snapshot array, so stopping a rejected receiver does not disturb the
			// loop. Each receiver is registered again, and a hub reply other than 1 stops it
			// locally.
			foreach (ReceiverManager recv in _server.Receivers.ToArray())
			{
				if (CreateReceiver(recv.ID))
					recv.UpdateStatus();
				else
				{
					Logger.Log("Hub resync: stopping receiver "+recv.ID+" because it was rejected");
					_server.StopReceiver(recv.ID);
				}
			}

			// AutoStart applies only when the server is not already running. Startup runs on the
			// thread pool with the hub's Receivers element, so negotiate returns without waiting
			// for it.
			if(!_server.ServerRunning && cfgreply.ContainsKey("AutoStart") && cfgreply.GetChild("AutoStart").ToBoolean())
			{
				UThreadPool.RunCall(new System.Threading.WaitCallback(_server.Startup),cfgreply.GetChild("Receivers"));
			}

			Console.WriteLine("Hub: Authenticated.");
		}

		public bool CreateReceiver(uint id)
		{
			// Only an integer reply of exactly 1 counts as accepted.
			return PmlCall(new PmlDictionary { { "CMD", "RECV_CREATE" }, { "ID", id } }).ToInt32() == 1;
		}

		/// <summary>
		/// Worker checks _closing at each half-second poll and again after cleanup, so it exits
		/// instead of reconnecting. Closing the stream also ends the open link.
		/// </summary>
		public void Close()
		{
			_closing = true;
			if (_stream != null)
				_stream.Close();
		}

		/// <summary>
		/// Clears Connected first so the guarded senders stop at once. It unhooks the handlers
		/// before closing the communicator, and it swallows each close error so the remaining
		/// resources are still released and nulled.
		/// </summary>
		private void closeInt()
		{
			Connected = false;

			Console.WriteLine("Hub: Closing connection");
			if (_communicator != null)
			{
				_communicator.ChannelRequestReceived -= onSessionRequestReceived;
				_communicator.CallReceived -= onRequestReceived;
				try { _communicator.Close(); }
				catch { }
				_communicator = null;
			}

			if (_stream != null)
			{
				try { _stream.Close(); }
				catch { }
				_stream = null;
			}

			if (_socket != null)
			{
				try { _socket.Close(); }
				catch { }
				_socket = null;
			}
		}

		public void SendLog(string Text)
		{
			if (!Connected || _communicator == null) return;
			PmlMessage(new PmlDictionary { { "CMD", "LOG" }, { "Message", Text } });
		}

		/// <summary>
		/// Returns the difference since the last reading and moves the stored baseline forward.
		/// Example: since = 1000 and now = 1500 returns 500 and leaves since at 1500.
		/// </summary>
		private static ulong BytesProcessedSince(ref ulong since, ulong now)
		{
			ulong value=now - since;
			since = now;
			return value;
		}

		public void Worker()
		{
			// The baselines come from the global TCPStream counters, so the first TRAFFICSTAT
			// reports only traffic since Worker started.
			ulong LocalBytesRead=TCPStream.TotalBytesRead;
			ulong LocalBytesWritten=TCPStream.TotalBytesWritten;
			int reconnectDelay=0;

			_closing = false;

			// 1. Connect
			// 2. Authenticate
			// 3. Listen until something happens.
			// 4. Goto 1.
			while (!_closing)
			{
				try
				{
					connect();
					negotiate();
					// A successful authentication resets the backoff to 1 s.
					reconnectDelay=1;

					int lastHealthCheck=0;
					while (!_closing)
					{
						if (!PmlChannel.IsOpen) break;

						// every 15s, see if link alive + send traffic stats
						lastHealthCheck++;
						// Each pass sleeps 500 ms, so the check runs when the counter reaches 31,
						// about every 15.5 s.
						if (lastHealthCheck > 30)
						{
							// A failing ping throws into the outer catch, which logs the error,
							// closes the link and reconnects.
							if (!beenPinged)
								_communicator.SyncRequest(new PmlNull());
							beenPinged = false;
							_communicator.SendMessage(new PmlDictionary { { "CMD", "TRAFFICSTAT" },
								{ "BytesRead", BytesProcessedSince(ref LocalBytesRead, TCPStream.TotalBytesRead) },
								{ "BytesWritten", BytesProcessedSince(ref LocalBytesWritten, TCPStream.TotalBytesWritten) } });
							lastHealthCheck = 0;
						}
						System.Threading.Thread.Sleep(500);
					}

					Console.WriteLine("Hub: Connection lost.");
				}
				catch (System.Threading.ThreadAbortException) { break; }
				catch (Exception err)
				{
					_server.Logger.Log(err.ToString());
				}
				finally
				{
					// Runs on every exit from the try, including a thread abort, so each attempt
					// is cleaned up before the next one starts.
					closeInt();
				}

				if (_closing) break;

				Console.WriteLine("Hub: Reconnecting in "+reconnectDelay+" seconds...");
				// The delay is clamped to 1–60 s and then doubled. Successive failures after a
				// connection wait 1, 2, 4, 8, 16 and 32 s, then 60 s (64 clamped) every time after
				// that.
				reconnectDelay = Math.Min(60,Math.Max(1,reconnectDelay));
				System.Threading.Thread.Sleep(1000*reconnectDelay);
				reconnectDelay *= 2;
			}
		}

		/// <summary>
		/// Any incoming call marks the link as alive. String requests are matched against the
		/// built-in names, and any other string goes to StringCommandReceived. Dictionary requests
		/// are dispatched on their CMD child, falling back to DictionaryCommandReceived. Requests
		/// of any other type get no reply set here.
		/// </summary>
		private void onRequestReceived(object sender, PmlCallReceivedEventArgs e)
		{
			beenPinged = true;
			PmlElement req=e.Request;
			if(req.Type==PmlType.String)
			{
				switch(req.ToString())
				{
					case "PING": e.Reply = new PmlNull();
						return;
					case "RESTART": _server.Restart();
						return;
					case "CONF_LIST": e.Reply = new PmlDictionary();
						foreach (var conf in _server.Configuration)
						{
							(e.Reply as PmlDictionary).Add(conf.Key, conf.Value);
						}
						return;
					case "CONF_SAVE": _server.Configuration.Save();
						return;
					case "TRAFFICSTAT": e.Reply = new PmlDictionary { { "BytesRead", TCPStream.TotalBytesRead }, { "BytesWritten", TCPStream.TotalBytesWritten } };
						return;
				}
				e.Reply = _server.StringCommandReceived(req.ToString());
				return;
			}
			if(req.Type==PmlType.Dictionary)
			{
				switch(req.GetChild("CMD").ToString())
				{
					case "CONF_UPDATE":
						{
							// Relay settings are applied before the configuration is loaded and
							// saved, and no reply is set.
							var newconf=(PmlDictionary)req.GetChild("Data");
							if(req.GetChild("AudioRelayBase")!=null)
								_server.AudioRelayUrl=req.GetChild("AudioRelayBase").ToString();
							if(req.GetChild("ForceAudioRelay")!=null)
								_server.RelayMode=(ServerManager.RelayModes)req.GetChild("ForceAudioRelay").ToByte();
							ServerManager.loadConfigurationFromPml(_server.Configuration,newconf);
							_server.Configuration.Save();
							return;
						}
					case "UPGRADE":
						e.Reply = new PmlInteger( UpgradeManager.Upgrade(_server,(PmlDictionary)req) );
						return;
					case "CCI":
						e.Reply = processCci((PmlCollection)req.GetChild("MSG"));
						return;

					case "REQUEST_AUDIO":
						{
							// Defaults to the first receiver and its first encoder; RID and Stream
							// override these.
							ReceiverManager recv=_server.Receivers[0];
							if(req.GetChild("RID")!=null) recv=_server.GetReceiver(req.GetChild("RID").ToUInt32());
							AudioEncoder enc=recv.Audio.Encoders[0];
							if(req.GetChild("Stream")!=null)
							{
								var streamName=req.GetChild("Stream").ToString();
								// Stream matches either Name or Mountpoint, and if several
								// encoders match, the last one wins.
								foreach(var candidate in recv.Audio.Encoders)
									if(candidate.Name==streamName||candidate.Mountpoint==streamName)
										enc=candidate;
							}

							new RelayAudioStream(recv, enc, req.GetChild("Host").ToString(), req.GetChild("Port").ToInt32());
							return;
						}
				}
				e.Reply = _server.DictionaryCommandReceived((PmlDictionary)req);
			}
		}

		private PmlElement processCci(IEnumerable<PmlElement> req)
		{
			var cmd = UCIS.Cci.CciCommand.FromPml(req);
			_server.ProcessCci(cmd);
			if (cmd.Result == null) return new PmlNull();
			return cmd.Result.ToPml();
		}

		/// <summary>
		/// Only CTRL_FWD is handled. It is rejected while the server is not running; otherwise the
		/// accepted channel and the request data go to ServeForwardedClient on the thread pool. A
		/// request with any other CMD, or none, is neither accepted nor rejected here.
		/// </summary>
		private void onSessionRequestReceived(object sender, PmlChannelRequestReceivedEventArgs e)
		{
			if(e.Data!=null && e.Data.GetChild("CMD")!=null)
				switch(e.Data.GetChild("CMD").ToString())
				{
					case "CTRL_FWD":
						if(!_server.ServerRunning)
						{
							e.Reject();
							return;
						}
						IPmlChannel chan=e.Accept();
						UThreadPool.RunTask(new System.Threading.WaitCallback(_server.ServeForwardedClient),new object[]{e.Data,chan});
						break;
				}
		}
	}
}
