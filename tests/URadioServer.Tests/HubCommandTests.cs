/*
 * Tests call hub and receiver commands directly on a live node and check their replies, the saved
 * configuration file and what a connected client sees. node.Hub.Call sends a string or dictionary
 * command to the node. node.Recv addresses the receiver, and the Cci helper wraps words into a CCI
 * command. Most tests keep alice logged in through XmlClient so that user counts, kicks and
 * broadcasts can be observed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UCIS.Pml;
using Xunit;

namespace URadioServer.Tests
{
	public class HubCommandTests
	{
		static XmlClient Alice(Node node)
		{
			return XmlClient.Login(node.Port, "alice1");
		}

		/// <summary>
		/// Each word becomes one element of the MSG collection, so "conf set X 1" arrives as four
		/// separate strings.
		/// </summary>
		static PmlElement Cci(Node node, params string[] words)
		{
			var msg = new PmlCollection();
			foreach (string w in words) msg.Add(w);
			return node.Hub.Call(new PmlDictionary { { "CMD", "CCI" }, { "MSG", msg } });
		}

		static string Cfg(Node node)
		{
			return File.ReadAllText(Path.Combine(node.Dir, "URadioServer.cfg"));
		}

		[Fact]
		public void TextCommandsAnswerTheHub()
		{
			using (var node = new Node().Online())
			using (var client = Alice(node))
			{
				Assert.Equal(PmlType.Null, node.Hub.Call(new PmlString("PING")).Type);
				Assert.Equal("Dummy", ((PmlDictionary)node.Hub.Call(new PmlString("CONF_LIST")))["Receiver.1.Radio.Type"].ToString());
				node.Hub.Call(new PmlString("CONF_SAVE"));
				Assert.Contains("Receiver.1.Radio.Type=Dummy", Cfg(node));
				// alice's login has already moved bytes, so the traffic counter is above zero.
				Assert.True(((PmlDictionary)node.Hub.Call(new PmlString("TRAFFICSTAT")))["BytesRead"].ToUInt64() > 0);
				var status = (PmlDictionary)node.Hub.Call(new PmlString("STATUS"));
				Assert.Equal(1, status["ServerStatus"].ToInt32());
				// alice's XML login is the only connection, so exactly one shows up, handled by
				// GTController.
				Assert.Equal(1, status["Connections"].ToInt32());
				var connection = (PmlDictionary)((PmlCollection)node.Hub.Call(new PmlString("CONNECTIONS"))).Single();
				Assert.Equal("URadioServer.GTController", connection["Module"].ToString());
				Assert.Equal(node.Dir, ((PmlDictionary)node.Hub.Call(new PmlString("DEBUGSTATUS")))["Environment"].GetChild("CurrentDirectory").ToString());

				// STOP sets ServerStatus to 0 and closes alice's connection, so her next read
				// throws.
				node.Hub.Call(new PmlString("STOP"));
				Assert.Equal(0, ((PmlDictionary)node.Hub.Call(new PmlString("STATUS")))["ServerStatus"].ToInt32());
				Assert.Throws<EndOfStreamException>(() => client.ReadUntil("never"));
			}
		}

		[Fact]
		public void DictionaryCommandsReachConfigurationUsersAndReceivers()
		{
			using (var node = new Node().Online())
			using (var client = Alice(node))
			{
				// A PmlNull value removes the key from the saved configuration, while Foo is
				// added.
				node.Hub.Call(new PmlDictionary { { "CMD", "CONF_UPDATE" }, { "Data", new PmlDictionary { { "Foo", "bar" }, { "Server.UPnP", new PmlNull() } } } });
				Assert.Contains("Foo=bar", Cfg(node));
				Assert.DoesNotContain("Server.UPnP", Cfg(node));

				node.Hub.Call(new PmlDictionary { { "CMD", "GLOBALCHAT" }, { "MSG", "hello all" } });
				client.ReadUntil("GLOBALCHAT", "hello all");
				node.Hub.Call(new PmlDictionary { { "CMD", "GTCLIENTEXTBROADCAST" }, { "EXTCMD", "_NOTE" }, { "EXTCTX", "c" }, { "EXTARGS", new PmlDictionary { { "VALUE", "1" } } } });
				client.ReadUntil("EXT", "_NOTE");

				// KICK, TUNE, BANDGUIDE and SAVEBANDGUIDE go to the first receiver
				Assert.Equal(0, node.Hub.Call(new PmlDictionary { { "CMD", "TUNE" }, { "F", 7050000 } }).ToInt32());
				client.ReadUntil("TUNE", "7050000");

				// The second receiver is added to the node's list and configured before
				// RECV_START. Its Status message with value 1 is then awaited for up to 10 s.
				node.Hub.Data["Node." + Node.NodeID + ".Receivers"] = "1,2";
				node.Hub.Data["Receiver.2.Radio.Driver"] = "Radio.Other.dll";
				node.Hub.Data["Receiver.2.Radio.Type"] = "Dummy";
				node.Hub.Call(new PmlDictionary { { "CMD", "RECV_START" }, { "ID", 2 } });
				Assert.NotNull(node.Hub.WaitMessage(m => Node.IsReceiverMessage(m, "Status") && m.GetChild("ID").ToInt32() == 2 && m.GetChild("MSG").GetChild("Status").ToInt32() == 1, 10000));
			}
		}

		[Fact]
		public void ReceiverCommandsReportConfigureAndControlTheReceiver()
		{
			using (var node = new Node().Online())
			using (var client = Alice(node))
			{
				Assert.Equal("alice", ((PmlCollection)node.Recv(new PmlString("USERS"))).Single().GetChild("Login").ToString());
				Assert.Equal(0, node.Recv(new PmlDictionary { { "CMD", "TUNE" }, { "F", 7050000 }, { "M", 2 }, { "B", 15 } }).ToInt32());
				var radio = ((PmlDictionary)node.Recv(new PmlString("STATUS")))["Radio"];
				Assert.Equal(7050000UL, radio.GetChild("Frequency").ToUInt64());
				Assert.Equal(2, radio.GetChild("Mode").ToInt32());
				Assert.Equal("Dummy", ((PmlDictionary)node.Recv(new PmlString("CONF_LIST")))["Radio.Type"].ToString());
				Assert.NotNull(node.Recv(new PmlString("CONF_RECORDER_CONFIG")).GetChild("Recorder.ALSA.Device"));
				node.Recv(new PmlDictionary { { "CMD", "CONF_UPDATE" }, { "Data", new PmlDictionary { { "Default.Volume", "10" } } } });
				Assert.Contains("Receiver.1.Default.Volume=10", Cfg(node));

				// The saved band guide text comes back split into one element per line. An id with
				// nothing saved doesn't yield a collection.
				node.Recv(new PmlDictionary { { "CMD", "SAVEBANDGUIDE" }, { "ID", "3" }, { "DATA", "7050 ham\n9500 broadcast" } });
				Assert.Equal(new[] { "7050 ham", "9500 broadcast" }, ((PmlCollection)node.Recv(new PmlDictionary { { "CMD", "BANDGUIDE" }, { "ID", "3" } })).Select(e => e.ToString()));
				Assert.Null(node.Recv(new PmlDictionary { { "CMD", "BANDGUIDE" }, { "ID", "4" } }) as PmlCollection);

				node.Recv(new PmlDictionary { { "CMD", "GTCLIENTEXTBROADCAST" }, { "EXTCMD", "_NOTE" }, { "EXTCTX", "c" }, { "EXTARGS", new PmlDictionary() } });
				client.ReadUntil("EXT", "_NOTE");
				Assert.Equal(1, node.Recv(new PmlDictionary { { "CMD", "KICK" }, { "ID", 1001 } }).ToInt32());
				client.ReadUntil("ERROR", "KICK");

				// Stopping the receiver is observed through a hub Status message, awaited for up
				// to 10 s.
				node.Recv(new PmlString("STOP"));
				Assert.NotNull(node.Hub.WaitMessage(m => m.GetChild("CMD").ToString() == "Status" && m.GetChild("Status").ToInt32() == 11, 10000));
			}
		}

		[Fact]
		public void CciCommandsConfigureRestartAndDebug()
		{
			using (var node = new Node().Online())
			using (var pty = new Pty())
			{
				Assert.Equal(PmlType.Null, Cci(node, "ping").Type);
				Assert.Equal(10, ((PmlCollection)Cci(node, "help")).Count());
				// X is saved as 1, then set to 2 and reloaded, which restores 1. The second save
				// still leaves a single X= line, so saving replaces entries rather than appending
				// them.
				Cci(node, "conf", "set", "X", "1");
				Assert.Equal("1", Cci(node, "conf", "get", "X").ToString());
				Cci(node, "conf", "save");
				Cci(node, "conf", "set", "X", "2");
				Cci(node, "conf", "load");
				Assert.Contains("X=1", Cci(node, "conf", "list").ToString());
				Cci(node, "conf", "save");
				Assert.Single(File.ReadAllLines(Path.Combine(node.Dir, "URadioServer.cfg")), l => l.StartsWith("X="));

				Assert.Equal("hi", Cci(node, "diag", "echo", "hi").ToString());
				Assert.True(Cci(node, "diag", "gcmem").ToInt32() > 0);
				Assert.StartsWith("Alive: ", Cci(node, "diag", "threads").ToString());

				// The serial port is set up in order: init, then port, baud and open, before the
				// write that the pty must see.
				foreach (var words in new[] { new[] { "init" }, new[] { "port", pty.Port }, new[] { "baud", "9600" }, new[] { "open" }, new[] { "write", "hello" } })
					Cci(node, new[] { "serialport" }.Concat(words).ToArray());
				pty.Expect("hello");
				pty.Send("world");
				// The short sleep lets the pty's bytes arrive before the read.
				System.Threading.Thread.Sleep(300);
				Assert.Equal("world", Cci(node, "serialport", "read").ToString());
				Cci(node, "serialport", "close");

				// After reconfigure the server listens on the new port, which the XmlClient
				// connect there shows.
				int port = node.Port + 500;
				Cci(node, "conf", "set", "Server.Port", port.ToString());
				Cci(node, "reconfigure");
				using (var client = new XmlClient(port)) { }

				// the node closes the hub link to restart, so the call gets no reply
				Assert.Throws<IOException>(() => Cci(node, "restart"));
				// Up to 50 polls at 100 ms wait for the node to report exactly one restart.
				for (int i = 0; i < 50 && node.Restarts == 0; i++) System.Threading.Thread.Sleep(100);
				Assert.Equal(1, node.Restarts);
			}
		}
	}
}
