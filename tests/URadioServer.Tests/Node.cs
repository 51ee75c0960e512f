using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using HubStandIn;
using UCIS.Pml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace URadioServer.Tests
{
	/// <summary>
	/// One node as the console program runs it: a ServerManager in a temporary working directory,
	/// linked to the hub stand-in on 9393 (hub.receivernet.example points at this machine).
	/// </summary>
	sealed class Node : IDisposable, IServerFrontend
	{
		public readonly string Dir;
		public readonly Hub Hub;
		public readonly ServerManager Server = new ServerManager();
		public int Port;
		public int Restarts;
		readonly string _oldDir = Environment.CurrentDirectory;
		readonly Thread _thread;

		static int _nextPort = 18100;

		/// <summary>Writes the node's and the hub's configuration, starts the hub, then the server.</summary>
		public Node(Dictionary<string, string> receiver = null, string config = "", bool startHub = true)
		{
			Dir = Path.Combine(Path.GetTempPath(), "urs-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Dir);
			Port = Interlocked.Increment(ref _nextPort);
			string hubData = Path.Combine(Dir, "hub.cfg");
			File.WriteAllText(hubData, "Session.alice1=1001,alice,100,Amsterdam,1\nSession.bob1=1002,bob,40,Berlin,1\nRelay.Port=" + (Port + 1000) + "\nRelay.File=" + Path.Combine(Dir, "relay.mp3") + "\n");
			Hub = new Hub(hubData) { Print = delegate { } };
			Hub.Data["Node." + NodeID + ".Receivers"] = "1";
			foreach (var kv in receiver ?? new Dictionary<string, string> { { "Radio.Driver", "Radio.Other.dll" }, { "Radio.Type", "Dummy" } })
				Hub.Data["Receiver.1." + kv.Key] = kv.Value;
			// The first line of a key wins, so the test's own lines come before the defaults.
			File.WriteAllText(Path.Combine(Dir, "URadioServer.cfg"), (config.Contains("NodeID=") ? "" : "NodeID=" + NodeID + "\n") + config +
				"\nServer.Port=" + Port + "\nServer.UPnP=0\nRecorder.Driver=Recorder.ALSA.dll\nRecorder.ALSA.Device=null\n");
			Environment.CurrentDirectory = Dir;
			if (startHub) Hub.Start(9393);
			_thread = new Thread(delegate () { Server.Run(this); });
			_thread.Start();
		}

		public static readonly Guid NodeID = new Guid("00000000-0000-0000-0000-000000000042");

		/// <summary>Waits until the receiver reports Online to the hub.</summary>
		public Node Online()
		{
			Assert.NotNull(Hub.WaitMessage(m => IsReceiverMessage(m, "Status") && m.GetChild("MSG").GetChild("Status").ToInt32() == 1, 20000));
			return this;
		}

		public static bool IsReceiverMessage(PmlElement m, string cmd)
		{
			return m.GetChild("CMD") != null && m.GetChild("CMD").ToString() == "RECV" && m.GetChild("MSG").GetChild("CMD") != null && m.GetChild("MSG").GetChild("CMD").ToString() == cmd;
		}

		public PmlElement Recv(PmlElement msg)
		{
			return Hub.Call(new PmlDictionary { { "CMD", "RECV" }, { "ID", 1 }, { "MSG", msg } });
		}

		public TcpClient Connect()
		{
			return new TcpClient("127.0.0.1", Port);
		}

		public void Dispose()
		{
			try { Server.CompleteShutdown(); } catch { }
			_thread.Join(10000);
			Hub.Stop();
			Environment.CurrentDirectory = _oldDir;
			try { Directory.Delete(Dir, true); } catch { }
		}

		ServerFrontendType IServerFrontend.Type { get { return ServerFrontendType.Console; } }
		void IServerFrontend.StatusChanged() { }
		void IServerFrontend.Restart(bool emergency) { Restarts++; }
		void IServerFrontend.Exit() { }
	}
}
