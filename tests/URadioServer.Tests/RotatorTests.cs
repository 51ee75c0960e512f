using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace URadioServer.Tests
{
	/// <summary>Issue 8: a user's request turns the antenna rotator (the test plays the rotator).</summary>
	public class RotatorTests
	{
		/// <summary>A Dummy radio with the given Antenna.Rotator keys (suffix, value pairs), online.</summary>
		static Node Start(params string[] rotator)
		{
			var cfg = new Dictionary<string, string> { { "Radio.Driver", "Radio.Other.dll" }, { "Radio.Type", "Dummy" } };
			// Keys come in pairs, and an empty suffix names the rotator type itself. Start("",
			// "gs232", ".ComPort", p) sets Antenna.Rotator=gs232 and Antenna.Rotator.ComPort=p.
			for (int i = 0; i < rotator.Length; i += 2) cfg["Antenna.Rotator" + rotator[i]] = rotator[i + 1];
			return new Node(cfg).Online();
		}

		/// <summary>A GTC client, returned once it is among the receiver's users.</summary>
		static XmlClient Login(Node node, string sid = "alice1")
		{
			return XmlClient.Login(node.Port, sid);
		}

		static void Turn(XmlClient c, string value)
		{
			c.Send("<EXT><CMD>ANT_ROT</CMD><CTX>USER</CTX><VALUE>" + value + "</VALUE></EXT>");
		}

		/// <summary>ReadUntil with a deadline (the server sends SIGNAL all the time, so the socket never times out).</summary>
		static void See(XmlClient c, string root, string contains)
		{
			Assert.True(Task.Run(() => c.ReadUntil(root, contains)).Wait(10000), "no <" + root + "> " + contains);
		}

		[Fact]
		public void ArsWinTurnsPeerOnUserRequest()
		{
			var peer = new TcpListener(IPAddress.Loopback, 0);
			peer.Start();
			try
			{
				using (var node = Start("", "arswin", ".Host", "127.0.0.1", ".Port", ((IPEndPoint)peer.LocalEndpoint).Port.ToString()))
				using (var c = Login(node))
				{
					Turn(c, "90");
					// The server connects to the peer only after the turn request.
					var accept = peer.AcceptTcpClientAsync();
					Assert.True(accept.Wait(10000));
					using (var conn = accept.Result)
					{
						conn.ReceiveTimeout = 10000;
						Assert.Equal("GA:90", new StreamReader(conn.GetStream()).ReadLine());
					}
					See(c, "GETCHT", "* alice sets Antenna position: 90deg");
				}
			}
			finally { peer.Stop(); }
		}

		[Fact]
		public void YaesuGS232TurnsWithElevation()
		{
			using (var pty = new Pty())
			using (var node = Start("", "gs232", ".ComPort", pty.Port, ".Elevation", "30"))
			using (var c = Login(node))
			{
				Turn(c, "90");
				pty.Expect("W090 030\r\n");
				See(c, "GETCHT", "Antenna position: 90deg");
				// After alice locks the receiver, bob's turn is rejected.
				c.Send("<CHAT>/lock</CHAT>");
				using (var bob = Login(node, "bob1"))
				{
					Turn(bob, "180");
					See(bob, "GETCHT", "* Rotator: rejected");
				}
			}
		}

		[Fact]
		public void EltatixReportsProgressRefusesSecondTurnAndReportsFailure()
		{
			using (var pty = new Pty())
			using (var node = Start("", "eltatix", ".ComPort", pty.Port))
			using (var alice = Login(node))
			using (var bob = Login(node, "bob1"))
			{
				Turn(alice, "90");
				pty.Expect("T=090\r");
				// A progress report from the rotator is passed on to other users with SRC SERV.
				pty.Send("D=45\r");
				See(bob, "EXT", "<CMD>ANT_ROT</CMD><CTX>USER</CTX><SRC>SERV</SRC><VALUE>45</VALUE>");
				// While a turn is under way, a second request is refused.
				Turn(bob, "180");
				See(bob, "GETCHT", "* Rotator: rejected");
				// Ending the turn reports the target value, 90, to the requester.
				pty.Send("D!\r");
				See(alice, "EXT", "<VALUE>90</VALUE>");

				Turn(bob, "180");
				pty.Expect("T=180\r");
				// An unknown reply makes the turn fail with a message to the user.
				pty.Send("?\r");
				See(alice, "GETCHT", "* Rotator: could not rotate the antenns: Received unexpected reply");
			}
		}

		[Fact]
		public void OptionTurnsAndBadRequestsAreAnswered()
		{
			using (var pty = new Pty())
			using (var node = Start("", "gs232", ".ComPort", pty.Port))
			using (var c = Login(node))
			{
				c.Send("<OPTION><ID>151</ID><Value>128</Value></OPTION>");
				pty.Expect("W180 000\r\n");
				Turn(c, "east");
				See(c, "GETCHT", "* Rotator: malformed request east");
			}
			// With no Antenna.Rotator keys at all, a turn is answered with "not available".
			using (var node = Start())
			using (var c = Login(node))
			{
				Turn(c, "90");
				See(c, "GETCHT", "* Rotator: not available");
			}
		}
	}
}
