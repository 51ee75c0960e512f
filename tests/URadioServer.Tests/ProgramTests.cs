using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UCIS.Pml;
using Xunit;

namespace URadioServer.Tests
{
	/// <summary>The console program as a process: mono URadioServer.exe in its working directory.</summary>
	public class ProgramTests
	{
		/// <summary>
		/// Sends a CCI hub command whose MSG is the given words as a list, such as die and
		/// YesIAmVerySure.
		/// </summary>
		static PmlElement Cci(Node node, params string[] words)
		{
			var msg = new PmlCollection();
			foreach (string w in words) msg.Add(w);
			return node.Hub.Call(new PmlDictionary { { "CMD", "CCI" }, { "MSG", msg } });
		}

		static void WaitRelink(Node node)
		{
			// Restarting the hub drops every link, so the next AuthRequest can only come from a
			// program that has connected anew.
			node.Hub.Stop();
			node.Hub.Start(9393);
			Assert.NotNull(node.Hub.WaitMessage(m => m.GetChild("CMD") != null && m.GetChild("CMD").ToString() == "AuthRequest", 20000));
		}

		[Fact]
		public void RefusesToRunTwiceInOneFolder()
		{
			using (var node = new Node(process: true).Online())
			{
				var second = Node.StartProgram(node.Dir);
				// The second instance must exit with code 1 within 30 s and leave the first one's
				// pid in the file.
				Assert.True(second.WaitForExit(30000));
				Assert.Equal(1, second.ExitCode);
				Assert.Equal(node.Process.Id, node.PidFile);
			}
		}

		[Fact]
		public void HubRestartStartsANewProcessThatTakesOverThePidFile()
		{
			using (var node = new Node(process: true).Online())
			{
				Assert.Equal(node.Process.Id, node.PidFile);
				// The call throws IOException because the link closes as the program exits,
				// instead of replying.
				Assert.Throws<IOException>(() => node.Hub.Call(new PmlString("RESTART")));
				Assert.True(node.Process.WaitForExit(20000));
				WaitRelink(node);
				Assert.NotEqual(0, node.PidFile);
				Assert.NotEqual(node.Process.Id, node.PidFile);
				Assert.False(System.Diagnostics.Process.GetProcessById(node.PidFile).HasExited);
			}
		}

		[Fact]
		public void DieEndsTheProgramOnlyWhenSure()
		{
			using (var node = new Node(process: true).Online())
			{
				Cci(node, "die");
				// Without the confirmation word the program is still running half a second later.
				Assert.False(node.Process.WaitForExit(500));
				Assert.Throws<IOException>(() => Cci(node, "die", "YesIAmVerySure"));
				Assert.True(node.Process.WaitForExit(10000));
				Assert.Equal(0, node.Process.ExitCode);
			}
		}

		[Fact]
		public void UpgradeWritesTheFilesBesideTheProgramThenRestarts()
		{
			using (var node = new Node(process: true).Online())
			{
				// upgrade once the receiver has started (its first tuning is logged): a restart in the middle of the start
				// sometimes leaves Mono hanging in Environment.Exit while the starting receiver's threads come up
				Assert.NotNull(node.Hub.WaitMessage(m => Node.IsReceiverMessage(m, "LOG") && m.GetChild("MSG").GetChild("Message").ToString().StartsWith("* RadioManager:"), 20000));
				// An UPGRADE with no files is answered -1, and the program goes on running.
				Assert.Equal(-1, node.Hub.Call(new PmlDictionary { { "CMD", "UPGRADE" }, { "Files", new PmlDictionary() } }).ToInt32());
				string name = "upgrade-" + Guid.NewGuid().ToString("N") + ".txt";
				// The files go beside URadioServer.exe in the build output, not into the node's
				// folder.
				string path = Path.Combine(Path.GetDirectoryName(Node.ProgramPath), name);
				try
				{
					var files = new PmlDictionary { { name, new PmlBinary(Encoding.ASCII.GetBytes("new version")) } };
					Assert.Equal(1, node.Hub.Call(new PmlDictionary { { "CMD", "UPGRADE" }, { "Files", files } }).ToInt32());
					Assert.Equal("new version", File.ReadAllText(path));
					// Once the files are written the program exits, and it must then link to the
					// restarted hub again.
					Assert.True(node.Process.WaitForExit(20000));
					WaitRelink(node);
				}
				finally
				{
					File.Delete(path);
				}
			}
		}

		[Fact]
		public void UPnPAsksTheGatewayToForwardTheServerPortAndRemovesItAtShutdown()
		{
			// the Internet gateway, played on loopback: SSDP answer, device description and SOAP control URL
			var soap = new StringBuilder();
			// Plays SSDP discovery: every datagram is answered with the location of the
			// description.
			var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
			var http = new TcpListener(IPAddress.Loopback, 0);
			http.Start();
			string location = "http://127.0.0.1:" + ((IPEndPoint)http.LocalEndpoint).Port + "/";
			new Thread(delegate ()
			{
				try
				{
					while (true)
					{
						IPEndPoint from = null;
						udp.Receive(ref from);
						byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nLOCATION: " + location + "desc.xml\r\n\r\n");
						udp.Send(answer, answer.Length, from);
					}
				}
				catch (Exception) { }
			}) { IsBackground = true }.Start();
			new Thread(delegate ()
			{
				try
				{
					while (true)
						using (var c = http.AcceptTcpClient())
						{
							var s = c.GetStream();
							var reader = new StreamReader(s);
							string request = reader.ReadLine(), line;
							int length = 0;
							// Headers end at the blank line. Content-Length, if present, gives the
							// body length; 15 is the length of "Content-Length:".
							while ((line = reader.ReadLine()) != "")
								if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line.Substring(15));
							char[] body = new char[length];
							reader.ReadBlock(body, 0, length);
							lock (soap) soap.Append(body);
							// A GET fetches the description naming the control URL. Any other
							// request is a SOAP call, answered <ok/>, whose body has already been
							// added to soap.
							string reply = request.StartsWith("GET") ? "<root><device><serviceList><service><serviceType>urn:schemas-upnp-org:service:WANIPConnection:1</serviceType><controlURL>/ctl</controlURL></service></serviceList></device></root>" : "<ok/>";
							byte[] r = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: " + reply.Length + "\r\nConnection: close\r\n\r\n" + reply);
							s.Write(r, 0, r.Length);
						}
				}
				catch (Exception) { }
			}) { IsBackground = true }.Start();

			var discovery = UPnPHelper.DiscoveryEndPoint;
			// UPnPHelper's settings are static, so they are set before the node starts and
			// restored in finally for later tests.
			UPnPHelper.DiscoveryEndPoint = (IPEndPoint)udp.Client.LocalEndPoint;
			UPnPHelper.NeedNat = true;
			// With NeedNat set, the helper maps the port to this IP as the internal client.
			UPnPHelper.IP = "10.1.2.3";
			int port;
			try
			{
				using (var node = new Node(config: "Server.UPnP=1\n").Online())
				{
					port = node.Port;
					for (int i = 0; i < 100 && !soap.ToString().Contains("AddPortMapping"); i++) Thread.Sleep(100);
					Assert.Contains("<NewExternalPort>" + port + "</NewExternalPort><NewProtocol>TCP</NewProtocol><NewInternalPort>" + port + "</NewInternalPort><NewInternalClient>10.1.2.3</NewInternalClient>", soap.ToString());
				}
				// DeletePortMapping is sent at shutdown, so it is awaited only after the node has
				// been disposed.
				for (int i = 0; i < 100 && !soap.ToString().Contains("DeletePortMapping"); i++) Thread.Sleep(100);
				Assert.Contains("<u:DeletePortMapping", soap.ToString());
			}
			finally
			{
				UPnPHelper.DiscoveryEndPoint = discovery;
				UPnPHelper.NeedNat = false;
				udp.Close();
				http.Stop();
			}
		}
	}
}
