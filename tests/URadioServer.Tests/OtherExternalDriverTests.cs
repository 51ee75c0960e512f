using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.CSharp;
using UCIS.Pml;
using URadioServer.Radio;
using Xunit;

namespace URadioServer.Tests
{
	/// <summary>The Radio.Other.dll and Radio.External.dll drivers, each run by the server and tuned from the hub.</summary>
	public class OtherExternalDriverTests
	{
		/// <summary>
		/// Code page 28591 maps each byte 0–255 to the char with the same code, so bytes to and
		/// from the pty pass through strings unchanged, control bytes and bytes above 0x7F
		/// included.
		/// </summary>
		static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

		/// <summary>A serial radio on the far end of a pty: answers each query it sees with the reply paired with it.</summary>
		sealed class Device : IDisposable
		{
			public readonly Pty Pty = new Pty();
			/// <summary>Query, reply, query, reply...; a test may change a reply while the device runs.</summary>
			public readonly string[] Answers;
			/// <summary>
			/// Offset into the text Answer searches, just past the last query it matched. It is
			/// kept between calls and only grows, so no occurrence is answered twice.
			/// </summary>
			int _pos;
			/// <summary>
			/// A test sets this while the driver runs. When it is true, queries are still consumed
			/// but get no reply.
			/// </summary>
			public volatile bool Mute;

			public Device(params string[] answers)
			{
				Answers = answers;
				// Answer is installed as the pty's reply callback, so every write the driver makes
				// is matched against the query/reply pairs.
				Pty.Answer = Answer;
			}

			/// <summary>The replies to the queries written since the last call, in the order they were written.</summary>
			byte[] Answer(byte[] written)
			{
				string all = Latin1.GetString(written), reply = "";
				// Each round picks the earliest query at or after _pos. On equal positions the
				// pair listed first wins, because only a strictly smaller index replaces it.
				// Example: with the pair SM; → SM0120;, text MD01;SM; and _pos 0, SM; is found at
				// 5, _pos becomes 8 and SM0120; is added to the reply. The next round finds
				// nothing, so that reply is returned.
				while (true)
				{
					int at = -1, k = 0;
					for (int i = 0; i < Answers.Length; i += 2)
					{
						int j = all.IndexOf(Answers[i], _pos, StringComparison.Ordinal);
						if (j >= 0 && (at < 0 || j < at)) { at = j; k = i; }
					}
					// Returns null rather than an empty array when no query matched or the device
					// is muted.
					if (at < 0) return reply.Length == 0 ? null : Latin1.GetBytes(reply);
					// The match is passed over even while muted, so queries asked during silence
					// are never answered later.
					_pos = at + Answers[k].Length;
					if (!Mute) reply += Answers[k + 1];
				}
			}

			/// <summary>Waits until the driver has written this.</summary>
			public void Sees(string text)
			{
				// Polls everything written so far every 10 ms for up to 1000 rounds, about 10
				// seconds. The assert afterwards makes a miss fail with the written text in its
				// message.
				for (int i = 0; i < 1000 && !Latin1.GetString(Pty.All).Contains(text); i++) Thread.Sleep(10);
				Assert.Contains(text, Latin1.GetString(Pty.All));
			}

			public void Dispose()
			{
				Pty.Dispose();
			}
		}

		/// <summary>
		/// Takes keys as key/value pairs and adds them to the receiver configuration next to driver
		/// and type. A later pair overrides an earlier one with the same key.
		/// </summary>
		static Node Start(string driver, string type, params string[] keys)
		{
			var cfg = new Dictionary<string, string> { { "Radio.Driver", driver }, { "Radio.Type", type } };
			for (int i = 0; i < keys.Length; i += 2) cfg[keys[i]] = keys[i + 1];
			var node = new Node(cfg);
			// If the receiver never comes online, the node is disposed before rethrowing. Its hub
			// on port 9393 and its temporary folder then don't outlive the failed test.
			try { return node.Online(); }
			catch { node.Dispose(); throw; }
		}

		static Node Start(Device d, string type, string portKey, params string[] keys)
		{
			// Each driver reads its port from its own key, so the caller names that key. The pty's
			// port goes in last and so overrides a same-named key in keys.
			var all = new List<string>(keys) { portKey, d.Pty.Port };
			return Start("Radio.Other.dll", type, all.ToArray());
		}

		/// <summary>Tunes from the hub and checks what the receiver reports back as tuned.</summary>
		static void Tune(Node n, ulong f, byte m, byte b, ulong tunedF, byte tunedM, byte tunedB)
		{
			// TUNE must be answered with 0. The receiver's own STATUS then shows what it settled
			// on, which may differ from the request: in Dummy, 60000000 mode 2 filter 20 comes
			// back as 50000000, 2, 15.
			Assert.Equal(0, n.Recv(new PmlDictionary { { "CMD", "TUNE" }, { "F", f }, { "M", m }, { "B", b } }).ToInt32());
			PmlElement radio = n.Recv("STATUS").GetChild("Radio");
			// Mode and filter are widened to ulong so the three values compare as one array, and a
			// failure shows all three.
			Assert.Equal(new ulong[] { tunedF, tunedM, tunedB }, new[] { radio.GetChild("Frequency").ToUInt64(), radio.GetChild("Mode").ToUInt64(), radio.GetChild("Filter").ToUInt64() });
		}

		/// <summary>alice sets an option over an XML client; the receiver announces it.</summary>
		static void Option(Node n, ReceiverOptions option, int value, string announced)
		{
			// Logs in with session alice1, which Node's hub configuration gives to user alice.
			// That is why the expected LOG line starts with "* alice sets".
			using (var client = new XmlClient(n.Port))
			{
				client.Send("<GTC><SID>alice1</SID><PROTO>3</PROTO></GTC>");
				// The option is sent by its numeric ID with value as a raw number. announced is
				// the text the receiver logs for it: for example, Squelch 10 on the AOR8000 is
				// logged as "Squelch: 0%".
				client.Send("<OPTION><ID>" + (byte)option + "</ID><Value>" + value + "</Value></OPTION>");
				Assert.NotNull(n.Hub.WaitMessage(m => Node.IsReceiverMessage(m, "LOG") && m.GetChild("MSG").GetChild("Message").ToString() == "* alice sets " + announced, 10000));
			}
		}

		/// <summary>The signal the receiver read from the radio, and its configuration keys.</summary>
		static void Status(Node n, int signal, params string[] settings)
		{
			int s = -1;
			// The signal comes from the driver's own polling of the radio and can lag, so this
			// polls every 50 ms up to 100 times. s keeps the last value read, which the assert
			// then reports.
			for (int i = 0; i < 100 && s != signal; i++, Thread.Sleep(50)) s = n.Recv("STATUS").GetChild("Radio").GetChild("Signal").ToInt32();
			Assert.Equal(signal, s);
			PmlElement conf = n.Recv("CONF_RADIO_CONFIG");
			// Each named key must appear among the driver's settings. Other keys that appear there
			// are not checked.
			foreach (string key in settings) Assert.NotNull(conf.GetChild(key));
		}

		static bool IsStatus(PmlElement m, int status)
		{
			return Node.IsReceiverMessage(m, "Status") && m.GetChild("MSG").GetChild("Status").ToInt32() == status;
		}

		static void Stop(Node n)
		{
			// A stop counts as done only after status 11 and then the "Final cleanup" log line,
			// awaited in that order.
			n.Recv("STOP");
			Assert.NotNull(n.Hub.WaitMessage(m => IsStatus(m, 11), 10000));
			Assert.NotNull(n.Hub.WaitMessage(m => Node.IsReceiverMessage(m, "LOG") && m.GetChild("MSG").GetChild("Message").ToString() == "Final cleanup", 10000));
		}

		[Fact]
		public void Dummy()
		{
			using (var n = Start("Radio.Other.dll", "Dummy"))
			{
				// A zero field keeps the current value. Mode 0 leaves mode 2 in place, then
				// frequency 0 leaves 7000000 in place while the mode becomes 1.
				Tune(n, 60000000, 2, 20, 50000000, 2, 15);
				Tune(n, 7000000, 0, 0, 7000000, 2, 15);
				Tune(n, 0, 1, 0, 7000000, 1, 15);
				Option(n, ReceiverOptions.Attenuator, 1, "Attenuator: On");
				// The dummy signal changes over time, so two reads 500 ms apart must differ.
				int s1 = n.Recv("STATUS").GetChild("Radio").GetChild("Signal").ToInt32();
				Thread.Sleep(500);
				Assert.NotEqual(s1, n.Recv("STATUS").GetChild("Radio").GetChild("Signal").ToInt32());
				PmlElement conf = n.Recv("CONF_RADIO_CONFIG");
				// Dummy has no settings, so the configuration reply is missing or a Pml null.
				Assert.True(conf == null || conf.Type == PmlType.Null);
				Stop(n);
			}
		}

		/// <summary>Default.Modulation may name one of the radio's own modes; the defaults are set when the receiver starts.</summary>
		[Fact]
		public void DefaultsByModeName()
		{
			using (var n = Start("Radio.Other.dll", "Dummy", "Default.Frequency", "7100000", "Default.Modulation", "Mode B"))
			{
				string tuned = null;
				// The defaults are set as the receiver starts, so status is polled every 100 ms
				// for up to 10 seconds. The mode name "Mode B" must end up as mode number 2.
				for (int i = 0; i < 100 && tuned != "7100000 2"; i++, Thread.Sleep(100))
				{
					PmlElement radio = n.Recv("STATUS").GetChild("Radio");
					// Joins the string forms of the two elements, giving for example "7100000 2".
					tuned = radio.GetChild("Frequency") + " " + radio.GetChild("Mode");
				}
				Assert.Equal("7100000 2", tuned);
			}
		}

		[Fact]
		public void AOR7030()
		{
			using (var d = new Device("\u002E", "\u0064"))
			using (var n = Start(d, "AOR7030", "Radio.AOR.ComPort"))
			{
				Tune(n, 7050000, 5, 6, 7050000, 5, 6);
				// lock, page 0, address 26: frequency 0x28842E, mode USB (7); address 52: filter 2; SetAll; unlock
				d.Sees("\u0081\u0050\u0031\u004A\u0032\u0068\u0038\u0064\u0032\u006E\u0030\u0067\u0033\u0044\u0030\u0062\u0024\u0080");
				// 7050.5 kHz: frequency 0x2884EB
				Tune(n, 7050500, 5, 6, 7050500, 5, 6);
				d.Sees("\u0031\u004A\u0032\u0068\u0038\u0064\u003E\u006B");
				Option(n, ReceiverOptions.AGC, 1, "AGC: On");
				d.Sees("\u0081\u0030\u0050\u0033\u0042\u0030\u0062\u0024\u0080");
				Status(n, 100, "Radio.AOR.ComPort");
				Stop(n);
			}
		}

		[Fact]
		public void AOR8000()
		{
			// A device with no pairs never answers, so the signal Status expects stays 0.
			using (var d = new Device())
			using (var n = Start(d, "AOR8000", "AOR.ComPort"))
			{
				// The driver writes and reports 145512300 for 145512345, dropping the last 45 Hz,
				// and filter 0 is reported as 15.
				Tune(n, 145512345, 3, 0, 145512300, 3, 15);
				d.Sees("ST00050\rMD1\rRF0145512300\r");
				Option(n, ReceiverOptions.Squelch, 10, "Squelch: 0%");
				d.Sees("MC2\r");
				Status(n, 0, "AOR.ComPort", "AOR.BaudRate");
				Stop(n);
			}
		}

		[Fact]
		public void AOR8200()
		{
			using (var d = new Device("LM\r", "LM 120\r"))
			using (var n = Start(d, "AOR8200", "RadAOR.ComPort"))
			{
				// Unlike the AOR8000, this type reports 145512345 unchanged while writing
				// RF0145512300 to the radio.
				Tune(n, 145512345, 1, 50, 145512345, 1, 50);
				d.Sees("MD7\rRF0145512300\r");
				Option(n, ReceiverOptions.Attenuator, 1, "Attenuator: On");
				d.Sees("AT1\r");
				Status(n, 120, "RadAOR.ComPort", "RadAOR.BaudRate");
				Stop(n);
			}
		}

		[Fact]
		public void AOR8600()
		{
			using (var d = new Device("LM\r", "LM 120\r"))
			using (var n = Start(d, "AOR8600", "AOR.ComPort"))
			{
				Tune(n, 145512345, 3, 6, 145512345, 3, 6);
				d.Sees("MD6\rRF0145512300\r");
				Option(n, ReceiverOptions.NoiseBlanker, 1, "NoiseBlanker: On");
				d.Sees("NL1\r");
				Status(n, 120, "AOR.ComPort", "AOR.BaudRate");
				Stop(n);
			}
		}

		[Fact]
		public void AOR3000()
		{
			using (var d = new Device("Y\r", "E"))
			using (var n = Start(d, "AOR3000", "AOR.ComPort"))
			{
				Tune(n, 145512345, 5, 0, 145512345, 5, 15);
				d.Sees("145.512345\rU\r");
				Option(n, ReceiverOptions.Attenuator, 1, "Attenuator: On");
				d.Sees("R\r");
				Status(n, 64, "AOR.ComPort", "AOR.BaudRate");
				Stop(n);
			}
		}

		[Fact]
		public void SDR1000()
		{
			using (var d = new Device("SM;", "SM0120;"))
			using (var n = Start(d, "SDR1000", "Radio.Other.SDR1000.ComPort"))
			{
				// Filter 20 is reported as 15, while frequency and mode stay as requested.
				Tune(n, 7050000, 4, 20, 7050000, 4, 15);
				d.Sees("MD01;SH011;FA07050000;");
				Option(n, ReceiverOptions.AGC, 3, "AGC: On");
				d.Sees("GT03;");
				Status(n, 120, "Radio.Other.SDR1000.ComPort", "Radio.Other.SDR1000.BaudRate");
				Stop(n);
			}
		}

		/// <summary>
		/// One query pair serves both types. Each type reports its own frequency for a 145 MHz
		/// request and writes it zero-padded to 11 digits: FA00060000000; for TS480.
		/// </summary>
		[Theory]
		[InlineData("TS480", 60000000)]
		[InlineData("TS2000", 145000000)]
		public void TS480_TS2000(string type, ulong tuned)
		{
			using (var d = new Device("SM0;", "SM00010;"))
			using (var n = Start(d, type, "Radio.Other.TS480.ComPort"))
			{
				Tune(n, 145000000, 3, 2, tuned, 3, 2);
				d.Sees("MD4;SH07;FA" + tuned.ToString("00000000000") + ";");
				Option(n, ReceiverOptions.NoiseBlanker, 1, "NoiseBlanker: On");
				d.Sees("NB1;");
				Status(n, 130, "Radio.Other.TS480.ComPort", "Radio.Other.TS480.BaudRate");
				Stop(n);
			}
		}

		[Fact]
		public void TS850()
		{
			using (var d = new Device("SM;", "SM0010;"))
			using (var n = Start(d, "TS850", "Radio.Other.TS850.ComPort"))
			{
				Tune(n, 7050000, 6, 6, 7050000, 6, 6);
				d.Sees("MD3;FL010010;FA00007050000;");
				Option(n, ReceiverOptions.AGC, 2, "AGC: On");
				d.Sees("RM3;");
				Status(n, 130, "Radio.Other.TS850.ComPort");
				Stop(n);
			}
		}

		[Fact]
		public void RX320()
		{
			using (var d = new Device("X\r", "X\u000F\u00A0"))
			using (var n = Start(d, "RX320", "Radio.ComPort"))
			{
				Tune(n, 7050000, 5, 6, 7050000, 5, 6);
				// USB, 1.5 kHz filter (20), then coarse 0x5153, fine 0x2EEB and BFO 0x5F71 for 7.05 MHz
				d.Sees("M1\rW\u0014\rN\u0051\u0053\u002E\u00EB\u005F\u0071\r");
				Option(n, ReceiverOptions.AGC, 1, "AGC: On");
				d.Sees("G3\r");
				Status(n, 102, "Radio.ComPort");
				Stop(n);
			}
		}

		[Fact]
		public void RX340()
		{
			using (var d = new Device("X\r", "X075\r"))
			using (var n = Start(d, "RX340", "Radio.Other.RX340.ComPort"))
			{
				Tune(n, 7050000, 5, 6, 7050000, 5, 6);
				d.Sees("$1\rF07.050000\r$1\rD7\r$1\rI2.0\r");
				Option(n, ReceiverOptions.Attenuator, 1, "Attenuator: On");
				d.Sees("$1\rK3\r");
				Status(n, 127, "Radio.Other.RX340.ComPort", "Radio.Other.RX340.Baudrate", "Radio.Other.RX340.Address");
				// silent, back, then answering with something else: offline, online, offline
				PmlElement online = n.Hub.WaitMessage(m => IsStatus(m, 1), 0);
				// While muted the radio is silent, and the receiver must report status 13 within
				// 10 s.
				d.Mute = true;
				PmlElement offline = n.Hub.WaitMessage(m => IsStatus(m, 13), 10000);
				Assert.NotNull(offline);
				d.Mute = false;
				Assert.NotNull(n.Hub.WaitMessage(m => IsStatus(m, 1) && m != online, 20000));
				// Changing the first reply to E followed by a carriage return makes the radio
				// answer with something else while the driver runs. That too must bring a new
				// status 13.
				d.Answers[1] = "E\r";
				Assert.NotNull(n.Hub.WaitMessage(m => IsStatus(m, 13) && m != offline, 20000));
				Stop(n);
			}
		}

		[Fact]
		public void RX350()
		{
			using (var d = new Device("?S\r", "S0980\r"))
			using (var n = Start(d, "RX350", "Radio.ComPort"))
			{
				Tune(n, 7050000, 4, 3, 7050000, 4, 3);
				d.Sees("*A\u0000\u006B\u0093\u0010\r*M22\r*W\u000B\r");
				Status(n, 153, "Radio.ComPort");
				Stop(n);
			}
		}

		[Fact]
		public void UBC()
		{
			// Pairs match by prefix: RF and "RM " are answered OK whatever follows them, so the
			// frequency and mode commands written for any tune get a reply.
			using (var d = new Device("SG\r", "S120\r", "RF", "OK\r", "KEY04\r", "OK\r", "RM ", "OK\r", "ATN\r", "OK\r"))
			using (var n = Start(d, "UBC", "Radio.Uniden.ComPort"))
			{
				// 145512345 in mode 1 is written as RF01455123 and reported as 145512300 with
				// filter 50.
				Tune(n, 145512345, 1, 0, 145512300, 1, 50);
				d.Sees("RF01455123\rKEY04\rRM AM\r");
				Option(n, ReceiverOptions.Attenuator, 1, "Attenuator: On");
				d.Sees("ATN\r");
				Status(n, 120, "Radio.Uniden.ComPort", "Radio.Uniden.Baudrate");
				Stop(n);
			}
		}

		[Fact]
		public void NRD525()
		{
			// With no replies the test checks only writes, and the signal stays 0.
			using (var d = new Device())
			using (var n = Start(d, "NRD525", "Radio.JRC.NRD545.ComPort"))
			{
				// H1 is written as the receiver starts, before any tune, so it is awaited first.
				// H0 follows Stop.
				d.Sees("H1\r");
				Tune(n, 7050000, 5, 20, 7050000, 5, 15);
				d.Sees("B1\rF00705000\rD2\r");
				Option(n, ReceiverOptions.AGC, 1, "AGC: On");
				d.Sees("G0\r");
				Status(n, 0, "Radio.JRC.NRD545.ComPort", "Radio.JRC.NRD545.BaudRate");
				Stop(n);
				d.Sees("H0\r");
			}
		}

		[Fact]
		public void NRD535()
		{
			using (var d = new Device("M\r", "M200\r", "Q\r", "Q1\r"))
			using (var n = Start(d, "NRD535", "Radio.JRC.NRD545.ComPort"))
			{
				// The JRC types differ in the frequency digits written for 7050000: F00705000,
				// F07050000 and F0007050000. Filter 20 is reported as 15.
				Tune(n, 7050000, 5, 20, 7050000, 5, 15);
				d.Sees("B1\rF07050000\rD2\r");
				// IfShift 153 is announced as +9.8% and written to the radio as P+0250.
				Option(n, ReceiverOptions.IfShift, 153, "IfShift: +9.8%");
				d.Sees("P+0250\r");
				Status(n, 55, "Radio.JRC.NRD545.ComPort", "Radio.JRC.NRD545.BaudRate");
				Stop(n);
				d.Sees("H0\r");
			}
		}

		[Fact]
		public void NRD545()
		{
			using (var d = new Device("M\r", "M120\r", "Q\r", "Q1\r"))
			using (var n = Start(d, "NRD545", "Radio.JRC.NRD545.ComPort"))
			{
				Tune(n, 7050000, 5, 20, 7050000, 5, 15);
				d.Sees("B1\rF0007050000\rD4\r");
				Option(n, ReceiverOptions.NoiseBlanker, 1, "NoiseBlanker: On");
				d.Sees("N1\r");
				Status(n, 120, "Radio.JRC.NRD545.ComPort", "Radio.JRC.NRD545.BaudRate");
				Stop(n);
				d.Sees("H0\r");
			}
		}

		[Fact]
		public void FT1A()
		{
			// $FTS is answered with ! whatever follows it, so the tune command $FTS09995* gets a
			// reply.
			using (var d = new Device("$FGS*", "50!", "$FSW*", "!", "$FTS", "!", "$FSM*", "!"))
			using (var n = Start(d, "FT1A", "Radio.Other.FT1A.ComPort"))
			{
				// 99955555 comes back as 99950000, mode 0 as 2, and filter 230 is kept.
				Tune(n, 99955555, 0, 230, 99950000, 2, 230);
				d.Sees("$FSW*$FTS09995*");
				Option(n, ReceiverOptions.StereoMono, 0, "Stereo/Mono: Mono");
				d.Sees("$FSM*");
				Status(n, 127, "Radio.Other.FT1A.ComPort");
				Stop(n);
			}
		}

		[Fact]
		public void EKD500()
		{
			using (var d = new Device())
			using (var n = Start(d, "EKD500", "Radio.RFT.EKD500.ComPort"))
			{
				// 7050005 is written and reported as 7050000.
				Tune(n, 7050005, 1, 15, 7050000, 1, 15);
				d.Sees("D01f7050eD01m2eD01b4e");
				Status(n, 0, "Radio.RFT.EKD500.ComPort", "Radio.RFT.EKD500.BaudRate");
				Stop(n);
			}
		}

		/// <summary>
		/// A Radio.External.Protocol peer on loopback: it takes the password, states its capabilities, and answers polls,
		/// tunes and options. The first <paramref name="drop"/> connections close after their first poll.
		/// </summary>
		static List<string> Peer(TcpListener listener, int drop)
		{
			// The lines the peer received, shared with the test. Every access on either side is
			// under lock(got).
			var got = new List<string>();
			new Thread(delegate ()
			{
				// Each accepted connection is one session. conn counts sessions so the first drop
				// of them can be cut short.
				for (int conn = 0; ; conn++)
					try
					{
						using (TcpClient c = listener.AcceptTcpClient())
						{
							var r = new StreamReader(c.GetStream());
							var w = new StreamWriter(c.GetStream()) { AutoFlush = true, NewLine = "\n" };
							// The first line is the driver's login. It is recorded before the
							// canned capability list and RDY are sent.
							string line = r.ReadLine();
							lock (got) got.Add(line);
							w.Write("OK\nCAP BND 100000 30000000\nCAP MOD 5 USB\nCAP FIL 15 2.4%20kHz\nRDY\n");
							while ((line = r.ReadLine()) != null)
							{
								lock (got) got.Add(line);
								string[] a = line.Split(' ');
								// POLL answers signal 77. TUNE always reports 7050000 mode 5
								// filter 15, whatever was asked. OPTION echoes back the value from
								// its third word.
								if (a[0] == "POLL") w.WriteLine("OK 1 77");
								else if (a[0] == "TUNE") w.WriteLine("OK 7050000 5 15");
								else if (a[0] == "OPTION") w.WriteLine("OK " + a[2]);
								// Leaving the loop after the first poll answer closes the socket,
								// which the driver sees as a lost peer.
								if (a[0] == "POLL" && conn < drop) break;
							}
						}
					}
					catch (ObjectDisposedException) { return; }
					catch (SocketException) { return; }
					catch (IOException) { }
			}) { IsBackground = true }.Start();
			// Returns at once; the list fills while the background thread runs. An IOException
			// moves on to the next connection. Stopping the listener ends the thread through the
			// socket or dispose exceptions.
			return got;
		}

		static Node StartTcpip(TcpListener listener)
		{
			// Passes the listener's port and the password; the password comes back to the peer in
			// the driver's login line.
			return Start("Radio.External.dll", "TCPIP", "Radio.External.TCPIP.Host", "127.0.0.1", "Radio.External.TCPIP.Port", ((IPEndPoint)listener.LocalEndpoint).Port.ToString(), "Radio.External.Password", "s3cret");
		}

		[Fact]
		public void TCPIP()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			// With drop 0 no session is cut, so one connection serves the whole test.
			List<string> got = Peer(listener, 0);
			try
			{
				using (var n = StartTcpip(listener))
				{
					// The driver passes 7050123 through unchanged, and the peer's fixed answer
					// turns it into 7050000.
					Tune(n, 7050123, 5, 0, 7050000, 5, 15);
					// Squelch 100 is announced as 39.2% and reaches the peer as OPTION 2 100.
					Option(n, ReceiverOptions.Squelch, 100, "Squelch: 39.2%");
					Status(n, 77, "Radio.External.TCPIP.Host", "Radio.External.TCPIP.Port", "Radio.External.Password");
					Stop(n);
					string[] said = { "RADIO CONTROL 1 s3cret", "TUNE 7050123 5 0", "OPTION 2 100", "EXIT" };
					// EXIT is sent during Stop and may reach the peer thread a little later, so
					// the test waits up to about 5 s for it.
					for (int i = 0; i < 100; i++, Thread.Sleep(50)) lock (got) if (got.Contains("EXIT")) break;
					// Cuts the received lines down to the expected ones before comparing. This
					// checks their order and rejects repeats, while ignoring polls.
					lock (got) Assert.Equal(said, got.FindAll(l => Array.IndexOf(said, l) >= 0));
				}
			}
			finally { listener.Stop(); }
		}

		/// <summary>When the peer goes away the receiver goes offline, and back online once the driver has connected again.</summary>
		[Fact]
		public void TCPIPReconnectsToLostPeer()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			// With drop 1 the first session ends after its first poll.
			List<string> got = Peer(listener, 1);
			try
			{
				using (var n = StartTcpip(listener))
				{
					PmlElement online = n.Hub.WaitMessage(m => IsStatus(m, 1), 0);
					Assert.NotNull(n.Hub.WaitMessage(m => IsStatus(m, 13), 10000));
					Assert.NotNull(n.Hub.WaitMessage(m => IsStatus(m, 1) && m != online, 20000));
					// Two logins mean the driver opened a second connection by itself.
					lock (got) Assert.Equal(2, got.FindAll(l => l.StartsWith("RADIO CONTROL")).Count);
				}
			}
			finally { listener.Stop(); }
		}

		/// <summary>A serial radio that stops answering takes the receiver offline until it answers again.</summary>
		[Fact]
		public void SilentRadioGoesOffline()
		{
			using (var d = new Device("Y\r", "E"))
			using (var n = Start(d, "AOR3000", "AOR.ComPort"))
			{
				// Like the mute check in RX340, on another serial driver: silence brings status
				// 13, and a new status 1 follows once the radio answers again.
				PmlElement online = n.Hub.WaitMessage(m => IsStatus(m, 1), 0);
				d.Mute = true;
				Assert.NotNull(n.Hub.WaitMessage(m => IsStatus(m, 13), 10000));
				d.Mute = false;
				Assert.NotNull(n.Hub.WaitMessage(m => IsStatus(m, 1) && m != online, 20000));
			}
		}

		static string Bin(string name)
		{
			// Walks up from the test binaries' folder to the first ancestor holding stubs/bin.
			// TrimEnd lets GetDirectoryName step up one level even when the path ends in a slash.
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!Directory.Exists(Path.Combine(dir, "stubs", "bin"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			return Path.Combine(dir, "stubs", "bin", name);
		}

		static void State(Node n, string file, string text)
		{
			// The stubs write their state file into the node's folder, which Node made the working
			// directory. Only a substring has to match.
			Assert.Contains(text, File.ReadAllText(Path.Combine(n.Dir, file)));
		}

		[Theory]
		[InlineData("FMIO", "driver=default\n")]
		[InlineData("V4L", "driver=v4l\n")]
		public void FMIO_V4L(string type, string driver)
		{
			// Both types run the fmio stub named under the FMIO.Path key. The state's first line
			// shows which driver name the type selects.
			using (var n = Start("Radio.External.dll", type, "Radio.External.FMIO.Path", Bin("fmio")))
			{
				// Mode 0 is reported as 2 and filter 0 as 100.
				Tune(n, 99900000, 0, 0, 99900000, 2, 100);
				State(n, "fmio.state", driver + "frequency=99.9\nmode=stereo\n");
				Option(n, ReceiverOptions.StereoMono, 0, "Stereo/Mono: Mono");
				State(n, "fmio.state", "frequency=99.9\nmode=mono\n");
				Status(n, 128, "Radio.External.FMIO.Path", "Radio.External.FMIO.Driver");
				Stop(n);
			}
		}

		/// <summary>The tuner rounds to its 62.5 Hz grid; the driver reads back what v4l2-ctl says it tuned.</summary>
		[Fact]
		public void V4L2()
		{
			using (var n = Start("Radio.External.dll", "V4L2", "Radio.External.V4L.Path", Bin("v4lctl")))
			{
				// On the 62.5 Hz grid, 99912345 / 62.5 = 1598597.52, which rounds to 1598598
				// steps, or 99912375 Hz.
				Tune(n, 99912345, 2, 0, 99912375, 2, 50);
				State(n, "v4lctl.state", "device=/dev/radio0\nfreq=99.912375\naudio=stereo\n");
				// mode 0 keeps the mode, and with it the radio device
				Tune(n, 99900000, 0, 0, 99900000, 2, 50);
				State(n, "v4lctl.state", "device=/dev/radio0\nfreq=99.900000\naudio=stereo\n");
				Option(n, ReceiverOptions.StereoMono, 0, "Stereo/Mono: Mono");
				State(n, "v4lctl.state", "freq=99.900000\naudio=mono\n");
				Status(n, 191, "Radio.External.V4L.Path", "Radio.External.V4L.RadioDevice", "Radio.External.V4L.VideoDevice");
				Stop(n);
			}
		}

		/// <summary>rtl_fm's PCM output is the receiver's audio: a listener gets it as MP3.</summary>
		[Fact]
		public void RTL_FM()
		{
			using (var n = Start("Radio.External.dll", "RTL_FM", "Radio.External.RTLFM.Path", Bin("rtl_fm")))
			{
				Tune(n, 99900000, 2, 85, 99900000, 2, 85);
				using (var c = n.Connect())
				{
					Stream s = c.GetStream();
					// Asks for receiver 1's audio the way a listener's client does.
					byte[] get = Encoding.ASCII.GetBytes("GET /audio/1/low HTTP/1.0\r\n\r\n");
					s.Write(get, 0, get.Length);
					// A 10 s read timeout makes a stalled stream fail the test instead of hanging
					// it.
					s.ReadTimeout = 10000;
					var mp3 = new MemoryStream();
					byte[] buf = new byte[4096];
					int k;
					while (mp3.Length < 8192 && (k = s.Read(buf, 0, buf.Length)) > 0) mp3.Write(buf, 0, k);
					// The end of the reply headers must be followed directly by a 0xFF byte, the
					// first byte of an MP3 frame header.
					Assert.Contains("\r\n\r\n\u00FF", Latin1.GetString(mp3.ToArray()));
				}
				// The state file shows the settings the driver handed the stub for this tune.
				State(n, "rtl_fm.state", "mode=wbfm\nfrequency=99900000\nsamplerate=170000\ndevice=0\nrate=22050\n");
				Status(n, 128, "Radio.External.RTLFM.Path", "Radio.External.RTLFM.Driver");
				Stop(n);
			}
		}

		/// <summary>When rtl_fm can't open its tuner and exits, the receiver goes offline once a listener wants audio, and stays offline.</summary>
		[Fact]
		public void RTL_FMWithoutItsTunerGoesOffline()
		{
			using (var n = Start("Radio.External.dll", "RTL_FM", "Radio.External.RTLFM.Path", Bin("rtl_fm"), "Radio.External.RTLFM.Driver", "1"))
			using (var c = n.Connect())
			{
				byte[] get = Encoding.ASCII.GetBytes("GET /audio/1/low HTTP/1.0\r\n\r\n");
				c.GetStream().Write(get, 0, get.Length);
				// The audio request makes the receiver start rtl_fm. After status 13, no new
				// status 1 may arrive within 3 s.
				PmlElement online = n.Hub.WaitMessage(m => IsStatus(m, 1), 0);
				Assert.NotNull(n.Hub.WaitMessage(m => IsStatus(m, 13), 10000));
				Assert.Null(n.Hub.WaitMessage(m => IsStatus(m, 1) && m != online, 3000));
			}
		}

		[Fact]
		public void InternalWithoutHostIsError()
		{
			// Builds the Node directly rather than through Start, because this receiver is
			// expected never to come online.
			using (var n = new Node(new Dictionary<string, string> { { "Radio.Driver", "Internal" }, { "Radio.Type", "SDRSharp" } }))
			{
				Assert.NotNull(n.Hub.WaitMessage(m => Node.IsReceiverMessage(m, "LOG") && m.GetChild("MSG").GetChild("Message").ToString() == "Error: Radio driver does not exist", 20000));
				// Status 12 must follow the error log line within one second.
				Assert.NotNull(n.Hub.WaitMessage(m => IsStatus(m, 12), 1000));
			}
		}

		/// <summary>Any other Radio.Driver is a DLL file whose &lt;assembly name&gt;.PluginInfo makes the receiver.</summary>
		[Fact]
		public void DriverFromDll()
		{
			// A fresh temporary folder, deleted in finally together with the DLL.
			string dll = Path.Combine(Path.GetTempPath(), "urs-" + Guid.NewGuid().ToString("N"), "Radio.Sample.dll");
			Directory.CreateDirectory(Path.GetDirectoryName(dll));
			// Compiles the plugin at run time against the server assembly. For module name Sample
			// it returns a Radio.Other.Dummy; for any other name it returns null.
			CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters(new[] { typeof(ServerManager).Assembly.Location }, dll),
				"namespace Radio.Sample { public class PluginInfo : URadioServer.IPluginInfo { public object GetModule(string name, URadioServer.ISettingsCollection c) { return name == \"Sample\" ? new Radio.Other.Dummy() : null; } } }");
			Assert.Empty(built.Errors);
			try
			{
				// Radio.Driver is the DLL's full path, and Radio.Type is the module name passed to
				// GetModule.
				using (var n = Start(dll, "Sample"))
				{
					Tune(n, 7000000, 1, 6, 7000000, 1, 6);
					Stop(n);
				}
			}
			finally { Directory.Delete(Path.GetDirectoryName(dll), true); }
		}
	}
}
