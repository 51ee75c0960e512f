/*
 * End-to-end tests drive a live node through its client protocols and check what each client sees.
 * Each test starts a node with Node().Online() and logs in through one of the small helpers below.
 * XML clients send tagged messages and match replies by tag and substring. GT4 clients use JSON
 * over a flash socket, a WebSocket or a channel the hub forwards. Hub-side effects are checked
 * with node.Hub.WaitMessage, and receiver state with node.Recv. Sessions such as alice1 and bob1
 * resolve to users alice and bob; other sessions are seeded into node.Hub.Data before they log in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UCIS.Pml;
using Xunit;

namespace URadioServer.Tests
{
	public class ClientTests
	{
		/// <summary>
		/// Opens a raw XML connection and sends its first message, so refusal paths can be tested
		/// without waiting for a successful login.
		/// </summary>
		static XmlClient Xml(Node node, string first)
		{
			XmlClient c = new XmlClient(node.Port);
			c.Send(first);
			return c;
		}

		static XmlClient Gtc(Node node, string session)
		{
			return XmlClient.Login(node.Port, session);
		}

		/// <summary>
		/// Gt4Client.Flash only writes the session, so this waits for the users push marked self:1,
		/// which shows the login completed before the test goes on.
		/// </summary>
		static Gt4Client Flash(Node node, string session)
		{
			Gt4Client c = Gt4Client.Flash(node.Port, session);
			c.ReadUntil("'cmd':'users'", "'self':1");
			return c;
		}

		static bool IsCmd(PmlElement m, string cmd)
		{
			// Messages without a CMD child are rejected by the null check first, so matching any
			// hub message never throws.
			return m.GetChild("CMD") != null && m.GetChild("CMD").ToString() == cmd;
		}

		/// <summary>A chat line as GT4 sends it, after its "[HH:mm]" stamp.</summary>
		static string Chat(string text)
		{
			return "] " + text;
		}

		[Fact]
		public void XmlClientsGetTheWelcomeAndSeeEachOthersTunesJoinsAndLeaves()
		{
			using (var node = new Node().Online())
			{
				// The file is written before alice logs in, so the GETLST reply in her welcome
				// sequence carries its text.
				File.WriteAllText(Path.Combine(node.Dir, "NodeInfo.txt"), "Node info\n");
				using (var alice = Xml(node, "<GTC><SID>alice1</SID><PROTO>3</PROTO></GTC>"))
				{
					alice.ReadUntil("PROTOCOL", ">3<");
					alice.ReadUntil("VERSION", "3225");
					alice.ReadUntil("MODES", "<ID>2</ID><Name>Mode B</Name>");
					alice.ReadUntil("FILTERS", "<ID>50</ID><Name>Filter 3</Name>");
					alice.ReadUntil("OPTIONS", "<Name>Squelch</Name>");
					alice.ReadUntil("AVAIL", "<M>1</M><M>2</M><F>6</F><F>15</F>");
					alice.ReadUntil("TUNE");
					alice.ReadUntil("SIGNAL");
					alice.ReadUntil("STREAMS", "<STREAM>low</STREAM>");
					alice.ReadUntil("USERS");
					// No bandguide file exists in this test, so the band guide part of the welcome
					// reports a missing file.
					alice.ReadUntil("GETBND", "File not found");
					alice.ReadUntil("GETLST", "Node info");
					alice.ReadUntil("GETCHT", "* Welcome alice");
					// bob logs in with the GT2 <Session> form rather than GTC <SID>, and both
					// forms reach the same user list.
					using (var bob = Xml(node, "<GT2><Session>bob1</Session></GT2>"))
					{
						bob.ReadUntil("GETCHT", "* Welcome bob");
						alice.ReadUntil("USERS", "<Name>bob</Name><Location>Berlin</Location>");
						bob.Send("<TUNE><F>7050000</F><M>2</M><B>15</B></TUNE>");
						alice.ReadUntil("GETCHT", "* bob: 7.05MHz, Mode B, Filter 2");
						alice.ReadUntil("TUNE", "<F>7050000</F><M>2</M><B>15</B>");
					}
					// Leaving bob's using block closes his socket, and alice then gets a user list
					// without him and a leave notice.
					Assert.DoesNotContain("bob", alice.ReadUntil("USERS").OuterXml);
					alice.ReadUntil("GETCHT", "* bob has left");
				}
				// The MSG-wrapped login reuses alice1 after her connection closed. GETALL still
				// reports 7050000 from bob's tune, so the receiver's tuning outlives the client
				// that set it.
				using (var old = Xml(node, "<MSG>10000SESSION:alice1</MSG>"))
				{
					old.ReadUntil("SESSION", "10000");
					old.ReadUntil("GETALL", "K00007050000");
					old.Send("<MSG>10000SETQRG:7060000</MSG>");
					old.ReadUntil("GETALL", "K00007060000");
				}
			}
		}

		[Fact]
		public void XmlCommandsGetTheirAnswers()
		{
			using (var node = new Node().Online())
			using (var alice = Gtc(node, "alice1"))
			{
				Directory.CreateDirectory(Path.Combine(node.Dir, "bandguide"));
				File.WriteAllText(Path.Combine(node.Dir, "bandguide", "1.txt"), "Band one\n");
				// Each step is the command to send, the tag of the expected reply and a substring
				// of it. A null tag sends without waiting, as SETLOG does, and its effect is
				// checked by the GETLST u step after it. The steps run in order and build on each
				// other: SETQRG sets 7060000, so FRel -100 yields 7059900, and Rel 5 after Value
				// 30 yields 35.
				string[][] steps = {
					new[] { "<PING/>", "PONG", "" },
					new[] { "<GETUSR/>", "USERS", "<Name>alice</Name>" },
					new[] { "<SETCHT>hello</SETCHT>", "GETCHT", "[alice] hello" },
					new[] { "<SETQRG>7060000</SETQRG>", "TUNE", "<F>7060000</F>" },
					new[] { "<TUNE><FRel>-100</FRel><M>2</M><B>0</B></TUNE>", "TUNE", "<F>7059900</F><M>2</M>" },
					new[] { "<SETMOD>K1K2</SETMOD>", "TUNE", "<M>1</M><B>15</B>" },
					new[] { "<SETAGC>1</SETAGC>", "GETCHT", "* AGC: the requested function is not supported by this receiver." },
					new[] { "<SETSTM>1</SETSTM>", "GETCHT", "* StereoMono: the requested function is not supported" },
					new[] { "<SETATT>1</SETATT>", "OPTION", "<ID>100</ID><Value>1</Value>" },
					new[] { "<SETSQL>50</SETSQL>", "OPTION", "<ID>2</ID><Value>128</Value>" },
					new[] { "<SQUELCH>20</SQUELCH>", "OPTION", "<ID>2</ID><Value>20</Value>" },
					new[] { "<OPTION><ID>2</ID><Value>30</Value></OPTION>", "OPTION", "<ID>2</ID><Value>30</Value>" },
					new[] { "<OPTION><ID>2</ID><Rel>5</Rel></OPTION>", "OPTION", "<ID>2</ID><Value>35</Value>" },
					new[] { "<DISP/>", "TEXT", "First radio text" },
					new[] { "<GETLIST>1</GETLIST>", "ADDLIST", "Band one" },
					new[] { "<SETLOG>heard a beacon</SETLOG>", null, null },
					new[] { "<GETLST>u</GETLST>", "GETLST", "heard a beacon" },
					new[] { "<GETLST>1.txt</GETLST>", "GETLST", "Band one" },
					new[] { "<AUDIO>low</AUDIO>", "PLAY", "/audio/s/alice1/low" },
					new[] { "<SETSCN>1</SETSCN>", "GETCHT", "* Scanning is not supported!" },
					new[] { "<EXT><CMD>_note</CMD><CTX>c1</CTX><TEXT>hi</TEXT></EXT>", "EXT", "<CMD>_note</CMD><CTX>c1</CTX><SRC>USER:1001</SRC><TEXT>hi</TEXT>" },
					new[] { "<BOGUS/>", "GETCHT", "* Invalid command!" },
				};
				foreach (string[] s in steps)
				{
					alice.Send(s[0]);
					if (s[1] != null) alice.ReadUntil(s[1], s[2]);
				}
				alice.Send("<GLOBALCHAT>hello world</GLOBALCHAT>");
				// GLOBALCHAT reaches the hub rather than alice, so the hub's message log is
				// searched for up to 10 s.
				Assert.NotNull(node.Hub.WaitMessage(m => Node.IsReceiverMessage(m, "GLOBALCHAT") && m.GetChild("MSG").GetChild("MSG").ToString() == "hello world", 10000));
				alice.Send("<CLOSE/>");
				// After CLOSE the server drops the connection, so the next read throws instead of
				// returning a message.
				Assert.Throws<EndOfStreamException>(() => alice.ReadUntil("none"));
			}
		}

		[Fact]
		public void XmlClientsAreRefused()
		{
			using (var node = new Node().Online())
			{
				// Sessions are seeded in hub data before login. With i from 3 to 5 the ids are
				// 1013 to 1015, so u3, u4 and u5 are distinct users on the same address.
				node.Hub.Data["Session.far1"] = "1005,far,50,Oslo,2";
				for (int i = 3; i <= 5; i++) node.Hub.Data["Session.u" + i] = (1010 + i) + ",u" + i + ",50,Rome,1";
				string[][] refusals = {
					new[] { "<MSG>10000SESSION:nobody</MSG>", "SETNAK", "" },
					new[] { "<GTC><SID>nobody</SID><PROTO>3</PROTO></GTC>", "ERROR", "EXPIRED" },
					new[] { "<GT2><Session>far1</Session></GT2>", "ERROR", "RECEIVER" },
				};
				// Each refused login gets its error reply, and then Read returns null because the
				// server closed the socket.
				foreach (string[] r in refusals)
					using (var c = Xml(node, r[0]))
					{
						c.ReadUntil(r[1], r[2]);
						Assert.Null(c.Read());
					}
				// Two alice1 logins are kept open, and a third one for the same session is refused
				// with USERLIMIT. Inside that block, with both alice connections and u3 and u4
				// open from the loopback address, the fifth login is refused with IPLIMIT.
				using (Gtc(node, "alice1"))
				using (Gtc(node, "alice1"))
				using (var third = Xml(node, "<GTC><SID>alice1</SID><PROTO>3</PROTO></GTC>"))
				{
					third.ReadUntil("ERROR", "USERLIMIT");
					using (Gtc(node, "u3"))
					using (Gtc(node, "u4"))
					using (var fifth = Xml(node, "<GTC><SID>u5</SID><PROTO>3</PROTO></GTC>"))
						fifth.ReadUntil("ERROR", "IPLIMIT");
				}
			}
		}

		[Fact]
		public void PolicyFileRequestGetsThePolicy()
		{
			using (var node = new Node().Online())
			using (var c = Xml(node, "<policy-file-request/>"))
			{
				var policy = c.Read();
				Assert.Equal("cross-domain-policy", policy.DocumentElement.Name);
				// The policy answer names the node's own port, so it depends on which port the
				// test node bound.
				Assert.Contains("domain=\"*\" to-ports=\"" + node.Port + "\"", policy.OuterXml);
			}
		}

		[Fact]
		public void XmlChatCommandsFollowTheUsersLevel()
		{
			using (var node = new Node().Online())
			using (var alice = Gtc(node, "alice1"))
			using (var bob = Gtc(node, "bob1"))
			{
				// bob's /lock is not acted on and comes back to alice as plain chat, while alice's
				// /lock locks the receiver for the others.
				bob.Send("<CHAT>/lock</CHAT>");
				alice.ReadUntil("GETCHT", "[bob] /lock");
				alice.Send("<CHAT>/lock</CHAT>");
				bob.ReadUntil("GETCHT", "* Receiver has been locked by alice");
				bob.Send("<SETQRG>7070000</SETQRG>");
				bob.ReadUntil("GETCHT", "* Tune: you can not tune this receiver because it is in use by someone else.");
				// dave is seeded as a separate session and is also refused while alice holds the
				// lock.
				node.Hub.Data["Session.dave1"] = "1004,dave,80,Dublin,1";
				using (var dave = Gtc(node, "dave1"))
				{
					dave.Send("<SETQRG>7070000</SETQRG>");
					dave.ReadUntil("GETCHT", "* Tune: you can not tune this receiver because it is in use by someone else.");
				}
				alice.Send("<CHAT>/unlock</CHAT>");
				bob.ReadUntil("GETCHT", "* Receiver has been unlocked by alice");
				bob.Send("<SETQRG>7070000</SETQRG>");
				bob.ReadUntil("TUNE", "<F>7070000</F>");

				// Only alice's /admin is answered, with the configured port. bob's is relayed as
				// chat, but bob may still use /option and relative OPTION steps. A step of Rel -50
				// after 40 is expected to show 0%.
				alice.Send("<CHAT>/admin conf get Server.Port</CHAT>");
				alice.ReadUntil("GETCHT", "CCI: " + node.Port);
				bob.Send("<CHAT>/admin conf get Server.Port</CHAT>");
				alice.ReadUntil("GETCHT", "[bob] /admin conf get Server.Port");
				bob.Send("<CHAT>/option 2 40</CHAT>");
				alice.ReadUntil("GETCHT", "* bob sets Squelch: 15.7%");
				bob.Send("<OPTION><ID>2</ID><Rel>-50</Rel></OPTION>");
				alice.ReadUntil("GETCHT", "* bob sets Squelch: 0%");
				bob.Send("<CHAT>/audio volume 50</CHAT>");
				alice.ReadUntil("GETCHT", "[bob] /audio volume 50");
				alice.Send("<CHAT>/audio downmix 9</CHAT>");
				alice.ReadUntil("GETCHT", "* Command error:");

				// Before any audio connection exists, /audiostream from alice is relayed to others
				// as chat text.
				alice.Send("<CHAT>/audiostream 1</CHAT>");
				bob.ReadUntil("GETCHT", "[alice] /audiostream 1");
				using (var audio = node.Connect())
				{
					var s = audio.GetStream();
					byte[] get = Encoding.ASCII.GetBytes("GET /audio/s/alice1/low HTTP/1.0\r\n\r\n");
					s.Write(get, 0, get.Length);
					var head = new StringBuilder();
					while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)s.ReadByte());
					int active = 0;
					// STATUS is polled up to 100 times at 100 ms, about 10 s, until exactly one
					// encoder is active. Only then are /audiostream switches expected to apply,
					// with 1 switching and 7 failing.
					for (int i = 0; i < 100 && (active = node.Recv(new PmlString("STATUS")).GetChild("ActiveEncoders").ToInt32()) != 1; i++) Thread.Sleep(100);
					Assert.Equal(1, active);
					alice.Send("<CHAT>/audiostream 1</CHAT>");
					alice.ReadUntil("GETCHT", "AudioStream: switched stream");
					alice.Send("<CHAT>/audiostream 7</CHAT>");
					alice.ReadUntil("GETCHT", "AudioStream: could not switch stream");
				}
			}
		}

		[Fact]
		public void HubKickClosesTheUser()
		{
			using (var node = new Node().Online())
			using (var alice = Gtc(node, "alice1"))
			using (var bob = Flash(node, "bob1"))
			{
				// A hub KICK of id 1001 reports 1 and closes alice's connection after an ERROR
				// with KICK. The same command through node.Recv kicks bob (1002), and the hub then
				// logs a UserLogout for bob1.
				Assert.Equal(1, node.Hub.Call(new PmlDictionary { { "CMD", "KICK" }, { "ID", 1001 } }).ToInt32());
				alice.ReadUntil("ERROR", "KICK");
				Assert.Null(alice.Read());
				Assert.Equal(1, node.Recv(new PmlDictionary { { "CMD", "KICK" }, { "ID", 1002 } }).ToInt32());
				bob.ReadUntil("'cmd':'error','error':'KICKED'");
				Assert.Throws<EndOfStreamException>(() => bob.ReadUntil("none"));
				Assert.NotNull(node.Hub.WaitMessage(m => IsCmd(m, "UserLogout") && m.GetChild("SID").ToString() == "bob1", 10000));
			}
		}

		[Fact]
		public void Gt4FlashClientsTuneChatAndGetPushes()
		{
			using (var node = new Node().Online())
			using (var alice = Gt4Client.Flash(node.Port, "alice1"))
			{
				// All the listed fragments must appear in the single init message: protocol and
				// version, modes, filters, options, tune, signal and the stream names.
				alice.ReadUntil("'cmd':'init','protocol':4,'version':3225", "'2':{'name':'Mode B','available':1}", "'50':{'name':'Filter 3','available':0}",
					"'2':{'name':'Squelch','value':0}", "'tune':{'f':", "'signal':", "'streams':['low','medium','high']");
				alice.ReadUntil(Chat("* Welcome alice"));
				alice.Send("{'cmd':'ping'}");
				alice.ReadUntil("{'cmd':'pong'}");
				alice.ReadUntil("{'cmd':'signal','value':");
				using (var bob = Flash(node, "bob1"))
				{
					alice.ReadUntil("'cmd':'users'", "'name':'bob'");
					bob.Send("{'cmd':'chatmessage','message':'hello'}");
					alice.ReadUntil(Chat("[bob] hello"));
					bob.Send("{'cmd':'tune','f':7050000,'m':2,'b':15}");
					// After bob's tune the availability push comes before the chat notice and the
					// tune echo, and the reads follow that order.
					alice.ReadUntil("{'cmd':'availablemodes','modes':[1,2],'filters':[15,50]}");
					alice.ReadUntil(Chat("* bob: 7.05MHz, Mode B, Filter 2"));
					alice.ReadUntil("{'cmd':'tune','f':7050000,'m':2,'b':15}");
					// A relative step of -50 from bob's 7050000 gives the 7049950 that bob reads
					// back.
					alice.Send("{'cmd':'tune','frel':-50}");
					bob.ReadUntil("{'cmd':'tune','f':7049950,");
					alice.Send("{'cmd':'option','id':2,'value':30}");
					bob.ReadUntil("{'cmd':'option','id':2,'value':30}");
					alice.Send("{'cmd':'option','id':2,'rel':5}");
					bob.ReadUntil("{'cmd':'option','id':2,'value':35}");
					alice.Send("{'cmd':'disp'}");
					bob.ReadUntil("{'cmd':'radiotext','value':'First radio text'}");
					alice.Send("{'cmd':'ext','extcmd':'_note','extctx':'c1','extargs':{'TEXT':'hi'}}");
					bob.ReadUntil("{'cmd':'ext','extcmd':'_note','extctx':'c1','extargs':{'TEXT':'hi'}}");
					alice.Send("{'cmd':'chatmessage','message':'/lock'}");
					bob.ReadUntil(Chat("* Receiver has been locked by alice"));
					bob.Send("{'cmd':'tune','f':7000000}");
					bob.ReadUntil(Chat("* Tune: you can not tune this receiver because it is in use by someone else."));
					alice.Send("{'cmd':'chatmessage','message':'/admin conf get Server.Port'}");
					alice.ReadUntil(Chat("CCI: " + node.Port));
				}
				alice.ReadUntil(Chat("* bob has left"));
				alice.Send("{'cmd':'audio','stream':'low'}");
				alice.ReadUntil("{'cmd':'play','url':'/audio/s/alice1/low'}");
				// The hub's CONF_UPDATE sets a relay base and forces its use, so the next audio
				// request gets a play URL under that base instead of the node's own /audio path.
				node.Hub.Call(new PmlDictionary { { "CMD", "CONF_UPDATE" }, { "Data", new PmlDictionary() }, { "AudioRelayBase", "http://relay.example/" }, { "ForceAudioRelay", 1 } });
				alice.Send("{'cmd':'audio','stream':'low'}");
				alice.ReadUntil("{'cmd':'play','url':'http://relay.example/s/alice1/low'}");
				alice.Send("{'cmd':'globalchat','message':'hello world'}");
				// A GT4 global chat reaches the hub carrying alice's user id 1001.
				Assert.NotNull(node.Hub.WaitMessage(m => Node.IsReceiverMessage(m, "GLOBALCHAT") && m.GetChild("MSG").GetChild("UID").ToInt32() == 1001, 10000));
				alice.Send("{'cmd':'bogus'}");
				alice.ReadUntil(Chat("* Invalid command!"));
				alice.Send("{'cmd':'close'}");
				Assert.Throws<EndOfStreamException>(() => alice.ReadUntil("none"));
				// An unknown session over the flash socket gets an EXPIRED error and then a closed
				// connection.
				using (var nobody = Gt4Client.Flash(node.Port, "nobody"))
				{
					nobody.ReadUntil("{'cmd':'error','error':'EXPIRED'");
					Assert.Null(nobody.Read());
				}
			}
		}

		[Fact]
		public void Gt4ClientThatStaysSilentIsClosedByThePingTimeout()
		{
			using (var node = new Node().Online())
			using (var alice = Flash(node, "alice1"))
			{
				DateTime start = DateTime.UtcNow;
				// A silent client still receives server pings and signal pushes, and Read returns
				// null only once the server closes.
				while (alice.Read() != null) { } // pings and signal pushes, until the server closes
				// The close is expected between 45 and 70 s after login, and the hub then logs a
				// UserLogout.
				Assert.InRange((DateTime.UtcNow - start).TotalSeconds, 45, 70);
				Assert.NotNull(node.Hub.WaitMessage(m => IsCmd(m, "UserLogout"), 10000));
			}
		}

		[Fact]
		public void Gt4OverWebSocket()
		{
			using (var node = new Node().Online())
			{
				string head;
				using (var alice = Gt4Client.WebSocket(node.Port, "/gtws4/alice1", out head))
				{
					Assert.Equal("HTTP/1.1 101 Switching Protocols", head);
					alice.ReadUntil("'cmd':'init','protocol':4");
					alice.ReadUntil("'cmd':'users'", "'name':'alice','self':1");
					alice.Send("{'cmd':'chatmessage','message':'over websocket'}");
					alice.ReadUntil(Chat("[alice] over websocket"));
				}
				using (var nobody = Gt4Client.WebSocket(node.Port, "/gtws4/nobody", out head))
				{
					nobody.ReadUntil("{'cmd':'error','error':'EXPIRED'");
					Assert.Null(nobody.Read());
				}
			}
		}

		[Fact]
		public void HubForwardedClientsAreServedUnlessTheServerIsStopped()
		{
			using (var node = new Node().Online())
			{
				// The hub forwards a channel with CTRL_FWD. VERSION 4 plus SESSION gives a GT4
				// client, and the AuthUser check shows the node uses the forwarded IP.
				using (var bob = Gt4Client.Forwarded(node.Hub.Forward(new PmlDictionary { { "CMD", "CTRL_FWD" }, { "VERSION", 4 }, { "SESSION", "bob1" }, { "IP", "10.1.2.3" } })))
				{
					bob.ReadUntil("'cmd':'init','protocol':4");
					bob.ReadUntil("'cmd':'users'", "'name':'bob','self':1");
					Assert.NotNull(node.Hub.WaitMessage(m => IsCmd(m, "AuthUser") && m.GetChild("IP").ToString() == "10.1.2.3", 1000));
					// A CTRL_FWD carrying MSG with a GTC login gives an XML client on the same
					// kind of channel, and it shares chat, tuning and user lists with the GT4
					// client.
					using (var alice = Gt4Client.Forwarded(node.Hub.Forward(new PmlDictionary { { "CMD", "CTRL_FWD" }, { "IP", "10.1.2.4" }, { "MSG", "<GTC><SID>alice1</SID><PROTO>3</PROTO></GTC>" } })))
					{
						alice.ReadUntil("<VERSION>3225</VERSION>");
						alice.ReadUntil("<GETCHT>", "* Welcome alice");
						bob.ReadUntil("'cmd':'users'", "'name':'alice'");
						alice.Send("<CHAT>forwarded hello</CHAT>");
						bob.ReadUntil(Chat("[alice] forwarded hello"));
						bob.Send("{'cmd':'tune','f':7001000,'m':1,'b':6}");
						alice.ReadUntil("<TUNE><F>7001000</F><M>1</M><B>6</B></TUNE>");
						alice.Send("<AUDIO>low</AUDIO>");
						alice.ReadUntil("<PLAY>/audio/s/alice1/low</PLAY>");
					}
					bob.ReadUntil(Chat("* alice has left"));
				}
				// Once the server is stopped, a further forward gets null instead of a channel.
				node.Hub.Call(new PmlString("STOP"));
				Assert.Null(node.Hub.Forward(new PmlDictionary { { "CMD", "CTRL_FWD" }, { "VERSION", 4 }, { "SESSION", "bob1" }, { "IP", "10.1.2.3" } }));
			}
		}

		[Fact]
		public void TuningFollowsLockLevelsDenyRulesAndVolumeLevel()
		{
			// The receiver denies 7000000 to 7100000 and 9000000, mode 2, filters 40 to 60 and the
			// Attenuator option. The steps below hit each rule: 7050000 is inside the range,
			// 9000000 matches exactly, M 2 and B 50 fall under the mode and filter rules.
			var receiver = new Dictionary<string, string> { { "Radio.Driver", "Radio.Other.dll" }, { "Radio.Type", "Dummy" },
				{ "Deny.Frequency", "7000000-7100000,9000000" }, { "Deny.Modulation", "2" }, { "Deny.Filter", "40-60" }, { "Deny.Option", "Attenuator" } };
			using (var node = new Node(receiver).Online())
			{
				node.Hub.Data["Session.carol1"] = "1003,carol,37,Paris,1";
				node.Hub.Data["Session.root1"] = "1,root,127,Here,1";
				using (var carol = Gtc(node, "carol1"))
				{
					using (var alice = Gtc(node, "alice1"))
					{
						// While alice is connected carol sees a lock to Normal users and can't
						// tune. After alice leaves, the lock drops to Guest users and carol's
						// 8000000 tune passes.
						carol.ReadUntil("GETCHT", "* Receiver locked to Normal users.");
						carol.Send("<SETQRG>8000000</SETQRG>");
						carol.ReadUntil("GETCHT", "* Tune: you can not tune this receiver because it is in use by someone else.");
					}
					carol.ReadUntil("GETCHT", "* Receiver locked to Guest users.");
					string[][] steps = {
						new[] { "<SETQRG>8000000</SETQRG>", "TUNE", "<F>8000000</F>" },
						new[] { "<SETQRG>7050000</SETQRG>", "GETCHT", "* Tune: administratively prohibited." },
						new[] { "<SETQRG>9000000</SETQRG>", "GETCHT", "* Tune: administratively prohibited." },
						new[] { "<TUNE><F>0</F><M>2</M><B>0</B></TUNE>", "GETCHT", "* Tune: administratively prohibited." },
						new[] { "<TUNE><F>0</F><M>0</M><B>50</B></TUNE>", "GETCHT", "* Tune: administratively prohibited." },
						new[] { "<SETATT>1</SETATT>", "GETCHT", "* Attenuator: administratively prohibited." },
						new[] { "<OPTION><ID>1</ID><Value>200</Value></OPTION>", "GETCHT", "* Volume: administratively prohibited." },
					};
					foreach (string[] s in steps)
					{
						carol.Send(s[0]);
						carol.ReadUntil(s[1], s[2]);
					}
					// root tunes inside the denied range and sets option 1 to 200, both of which
					// were refused to carol.
					using (var root = Gtc(node, "root1"))
					{
						root.Send("<SETQRG>7050000</SETQRG>");
						root.ReadUntil("TUNE", "<F>7050000</F>");
						root.Send("<OPTION><ID>1</ID><Value>200</Value></OPTION>");
						root.ReadUntil("OPTION", "<ID>1</ID><Value>200</Value>");
					}
				}
			}
		}
	}
}
