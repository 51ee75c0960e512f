// Stand-in for the DraleTor hub, the server that commands the receiver nodes. It is not the real hub:
// it serves one node link at a time on port 9393 (first byte 0x32, then the AuthRequest and PML calls),
// answers from a plain data file, prints what the node sends, and passes the commands typed on its console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UCIS.Net;
using UCIS.Pml;

namespace HubStandIn
{
	public class Hub
	{
		public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
		public Action<string> Print = Console.WriteLine;
		public Guid NodeID { get; private set; }

		private readonly List<PmlElement> _messages = new List<PmlElement>();
		private PmlCommunicator _node;
		private TcpListener _listener;
		private TcpListener _relay;

		public Hub(string dataFile)
		{
			foreach (string line in File.ReadAllLines(dataFile))
			{
				int eq = line.IndexOf('=');
				if (line.StartsWith("#") || eq < 0) continue;
				Data[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
			}
		}

		string Get(string key, string def)
		{
			string value;
			return Data.TryGetValue(key, out value) ? value : def;
		}

		public void Start(int port)
		{
			_listener = new TcpListener(IPAddress.Any, port);
			_listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			_listener.Start();
			new Thread(AcceptNodes) { IsBackground = true }.Start();
			_relay = new TcpListener(IPAddress.Any, int.Parse(Get("Relay.Port", "9395")));
			_relay.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			_relay.Start();
			new Thread(AcceptRelays) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			_listener.Stop();
			_relay.Stop();
			if (_node != null) _node.Close();
			lock (_messages) _messages.Clear();
		}

		/// <summary>Sends a call to the linked node and returns its reply.</summary>
		public PmlElement Call(PmlElement request)
		{
			return _node.SyncRequest(request);
		}

		/// <summary>Opens a forwarded client channel (CTRL_FWD) to the node; null when refused.</summary>
		public IPmlChannel Forward(PmlDictionary data)
		{
			return _node.CreateChannel(data);
		}

		/// <summary>Waits for a message from the node that matches, among all received since the last Start.</summary>
		public PmlElement WaitMessage(Predicate<PmlElement> match, int timeout)
		{
			DateTime end = DateTime.UtcNow.AddMilliseconds(timeout);
			lock (_messages)
			{
				while (true)
				{
					PmlElement found = _messages.Find(match);
					int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
					if (found != null || left <= 0) return found;
					Monitor.Wait(_messages, left);
				}
			}
		}

		void Record(PmlElement message)
		{
			lock (_messages)
			{
				_messages.Add(message);
				Monitor.PulseAll(_messages);
			}
		}

		void AcceptNodes()
		{
			while (true)
			{
				Socket socket;
				try { socket = _listener.AcceptSocket(); }
				catch (Exception) { return; }
				new Thread(delegate () { ServeNode(socket); }) { IsBackground = true }.Start();
			}
		}

		void ServeNode(Socket socket)
		{
			try
			{
				TCPStream stream = new TCPStream(socket);
				if (stream.ReadByte() != 0x32) { stream.Close(); return; }
				TCPPmlChannel channel = new TCPPmlChannel(stream);
				PmlElement auth = channel.ReadMessage();
				Print("node: " + PmlJsonWriter.EncodeMessage(auth));
				Record(auth);
				NodeID = new Guid(((PmlBinary)auth.GetChild("Key")).ToByteArray());
				PmlCollection receivers = new PmlCollection();
				foreach (string id in Get("Node." + NodeID + ".Receivers", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
					receivers.Add(new PmlInteger(long.Parse(id)));
				channel.WriteMessage(new PmlDictionary { { "AutoStart", receivers.Count > 0 ? 1 : 0 }, { "Receivers", receivers } });

				PmlCommunicator node = new PmlCommunicator(channel, false);
				node.CallReceived += NodeCallReceived;
				node.Start();
				_node = node;
				Print("hub: node " + NodeID + " linked");
			}
			catch (Exception e)
			{
				Print("hub: node link failed: " + e.Message);
			}
		}

		bool OwnsReceiver(string id)
		{
			return Array.IndexOf(Get("Node." + NodeID + ".Receivers", "").Split(','), id) >= 0;
		}

		void NodeCallReceived(object sender, PmlCallReceivedEventArgs e)
		{
			PmlElement req = e.Request;
			Record(req);
			string cmd = req.GetChild("CMD") == null ? null : req.GetChild("CMD").ToString();
			if (cmd != "LOG") Print("node: " + PmlJsonWriter.EncodeMessage(req));
			switch (cmd)
			{
				case "RECV_CREATE":
					e.Reply = new PmlInteger(OwnsReceiver(req.GetChild("ID").ToString()) ? 1 : 0);
					break;
				case "RECV":
					PmlElement msg = req.GetChild("MSG");
					if (msg.GetChild("CMD") != null && msg.GetChild("CMD").ToString() == "Configuration")
					{
						string prefix = "Receiver." + req.GetChild("ID").ToString() + ".";
						PmlDictionary conf = new PmlDictionary();
						foreach (KeyValuePair<string, string> kv in Data)
							if (kv.Key.StartsWith(prefix)) conf.Add(kv.Key.Substring(prefix.Length), kv.Value);
						e.Reply = conf;
					}
					else if (msg.GetChild("CMD") != null && msg.GetChild("CMD").ToString() == "LOG")
						Print("receiver " + req.GetChild("ID") + " log: " + msg.GetChild("Message"));
					break;
				case "AuthUser":
					string session = Get("Session." + req.GetChild("SID"), null);
					if (session == null)
					{
						e.Reply = new PmlDictionary { { "Success", 0 } };
						break;
					}
					string[] f = session.Split(',');
					e.Reply = new PmlDictionary { { "Success", 1 }, { "UID", uint.Parse(f[0]) }, { "Login", f[1] }, { "Level", int.Parse(f[2]) }, { "Location", f[3] }, { "RID", uint.Parse(f[4]) } };
					break;
				case "LOG":
					Print("node log: " + req.GetChild("Message"));
					break;
			}
		}

		/// <summary>The relay peer: 'V', an int32 length, a binary PML header, answered with 1; the audio that follows is appended to Relay.File.</summary>
		void AcceptRelays()
		{
			while (true)
			{
				Socket socket;
				try { socket = _relay.AcceptSocket(); }
				catch (Exception) { return; }
				new Thread(delegate ()
				{
					try
					{
						using (NetworkStream stream = new NetworkStream(socket, true))
						{
							BinaryReader reader = new BinaryReader(stream);
							if (reader.ReadByte() != (byte)'V') return;
							byte[] header = reader.ReadBytes(reader.ReadInt32());
							Print("relay: " + PmlJsonWriter.EncodeMessage(new PmlBinaryReader(new MemoryStream(header)).ReadMessage()));
							stream.WriteByte(1);
							using (FileStream file = new FileStream(Get("Relay.File", "relay.mp3"), FileMode.Append, FileAccess.Write, FileShare.Read))
							{
								byte[] buffer = new byte[8192];
								int n;
								while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
								{
									file.Write(buffer, 0, n);
									file.Flush();
								}
							}
						}
					}
					catch (Exception e)
					{
						Print("relay: " + e.Message);
					}
				}) { IsBackground = true }.Start();
			}
		}

		/// <summary>
		/// Console: each line is one PML element as JSON, sent to the node as a call; the reply is printed as JSON.
		/// "fwd {json}" opens a forwarded client channel with that data and prints what arrives on it;
		/// "say text" writes a line of text on that channel.
		/// "upgrade file [file ...]" sends UPGRADE with the contents of those files.
		/// </summary>
		public static void Main(string[] args)
		{
			Hub hub = new Hub(args.Length > 0 ? args[0] : "hub.cfg");
			hub.Start(9393);
			WebApi.Start(hub, 443);
			Console.WriteLine("hub: listening on 9393, relay peer on " + hub.Get("Relay.Port", "9395"));
			IPmlChannel forwarded = null;
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				try
				{
					if (line.Trim().Length == 0) continue;
					if (line.StartsWith("fwd "))
					{
						IPmlChannel ch = forwarded = hub.Forward((PmlDictionary)PmlJsonReader.DecodeMessage(line.Substring(4)));
						if (ch == null) { Console.WriteLine("fwd: refused"); continue; }
						new Thread(delegate ()
						{
							PmlElement m;
							while ((m = ch.ReadMessage()) != null) Console.WriteLine("fwd: " + m);
							Console.WriteLine("fwd: closed");
						}) { IsBackground = true }.Start();
					}
					else if (line.StartsWith("say "))
						forwarded.WriteMessage(new PmlString(line.Substring(4)));
					else if (line.StartsWith("upgrade "))
					{
						PmlDictionary files = new PmlDictionary();
						foreach (string file in line.Substring(8).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
							files.Add(Path.GetFileName(file), new PmlBinary(File.ReadAllBytes(file)));
						Console.WriteLine("reply: " + PmlJsonWriter.EncodeMessage(hub.Call(new PmlDictionary { { "CMD", "UPGRADE" }, { "Files", files } })));
					}
					else
						Console.WriteLine("reply: " + PmlJsonWriter.EncodeMessage(hub.Call(PmlJsonReader.DecodeMessage(line))));
				}
				catch (Exception e)
				{
					Console.WriteLine("error: " + e.Message);
				}
			}
		}
	}
}
