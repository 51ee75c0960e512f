using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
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

		/// <summary>
		/// Interlocked.Increment returns the new value, so the first node gets 18101.
		/// </summary>
		static int _nextPort = 18100;

		/// <summary>Writes the node's and the hub's configuration, starts the hub, then the server (unless startServer is false), in process or as a program.</summary>
		public Node(Dictionary<string, string> receiver = null, string config = "", bool startHub = true, bool process = false, bool startServer = true)
		{
			Dir = Path.Combine(Path.GetTempPath(), "urs-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Dir);
			// Tests never run in parallel, but the increment still gives each node its own port.
			Port = Interlocked.Increment(ref _nextPort);
			string hubData = Path.Combine(Dir, "hub.cfg");
			// Two sessions, alice1 and bob1; the hub's relay listens on Port+1000 and uses
			// relay.mp3 in Dir.
			File.WriteAllText(hubData, "Session.alice1=1001,alice,100,Amsterdam,1\nSession.bob1=1002,bob,40,Berlin,1\nRelay.Port=" + (Port + 1000) + "\nRelay.File=" + Path.Combine(Dir, "relay.mp3") + "\n");
			Hub = new Hub(hubData) { Print = delegate { } };
			Hub.Data["Node." + NodeID + ".Receivers"] = "1";
			foreach (var kv in receiver ?? new Dictionary<string, string> { { "Radio.Driver", "Radio.Other.dll" }, { "Radio.Type", "Dummy" } })
				Hub.Data["Receiver.1." + kv.Key] = kv.Value;
			var cfg = new Dictionary<string, string> { { "NodeID", NodeID.ToString() }, { "Server.Port", Port.ToString() }, { "Server.UPnP", "0" }, { "Recorder.Driver", "Recorder.ALSA.dll" }, { "Recorder.ALSA.Device", "null" } };
			// Each line is key=value, split at the first '='. Later lines replace the defaults
			// above. A line without '=' makes Substring throw.
			foreach (string line in config.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
				cfg[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
			File.WriteAllLines(Path.Combine(Dir, "URadioServer.cfg"), cfg.Select(kv => kv.Key + "=" + kv.Value));
			// config may override Server.Port, so Port is read back from what was written.
			Port = int.Parse(cfg["Server.Port"]);
			// The in-process server shares this process, so the working directory is switched to
			// Dir here. Dispose restores the previous one.
			Environment.CurrentDirectory = Dir;
			// The hub always takes the fixed port 9393, which is why the assembly disables test
			// parallelization.
			if (startHub) Hub.Start(9393);
			if (process)
			{
				// Returns before _thread is assigned. Dispose tells the two modes apart by Process
				// being non-null.
				Process = StartProgram(Dir);
				return;
			}
			// The thread is created even when startServer is false. It is then never started, so
			// Dispose skips the join.
			_thread = new Thread(delegate () { Server.Run(this); });
			if (startServer) _thread.Start();
		}

		/// <summary>The console program, as users start it: mono URadioServer.exe in the working directory.</summary>
		public static Process StartProgram(string dir)
		{
			// UseShellExecute must be false so the working directory and the direct mono launch
			// apply as given.
			return System.Diagnostics.Process.Start(new ProcessStartInfo("mono", ProgramPath) { WorkingDirectory = dir, UseShellExecute = false });
		}

		/// <summary>URadioServer.exe in the build output (not xunit's shadow copy).</summary>
		public static readonly string ProgramPath = new Uri(typeof(ServerManager).Assembly.CodeBase).LocalPath;

		/// <summary>The process of the console program, when the node runs as one.</summary>
		public Process Process;

		/// <summary>The pid in URadioServer.pid, 0 when there is none.</summary>
		public int PidFile
		{
			get
			{
				// A missing, empty or unparsable pid file gives 0.
				try { return int.Parse(File.ReadAllLines(Path.Combine(Dir, "URadioServer.pid"))[0]); }
				catch (Exception) { return 0; }
			}
		}

		public static readonly Guid NodeID = new Guid("00000000-0000-0000-0000-000000000042");

		/// <summary>Waits until the receiver reports Online to the hub.</summary>
		public Node Online()
		{
			// Waits up to 20 s; status 1 is the Online report.
			Assert.NotNull(Hub.WaitMessage(m => IsReceiverMessage(m, "Status") && m.GetChild("MSG").GetChild("Status").ToInt32() == 1, 20000));
			return this;
		}

		public static bool IsReceiverMessage(PmlElement m, string cmd)
		{
			// The null checks make messages of other shapes return false instead of throwing.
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
			if (Process != null)
			{
				// Kills both the started mono process and the pid the pid file names. Failures,
				// such as pid 0 or a process that has already exited, are ignored.
				foreach (int pid in new[] { Process.Id, PidFile })
					try { System.Diagnostics.Process.GetProcessById(pid).Kill(); } catch { }
			}
			else
			{
				// Shutdown errors are ignored so the hub still stops and Dir is still removed. The
				// join is bounded to 10 s.
				try { Server.CompleteShutdown(); } catch { }
				if (_thread.IsAlive) _thread.Join(10000);
			}
			Hub.Stop();
			Environment.CurrentDirectory = _oldDir;
			try { Directory.Delete(Dir, true); } catch { }
		}

		ServerFrontendType IServerFrontend.Type { get { return ServerFrontendType.Console; } }
		void IServerFrontend.StatusChanged() { }
		/// <summary>
		/// Only counts restarts; CciCommandsConfigureRestartAndDebug checks the count.
		/// </summary>
		void IServerFrontend.Restart(bool emergency) { Restarts++; }
		void IServerFrontend.Exit() { }
	}
}
