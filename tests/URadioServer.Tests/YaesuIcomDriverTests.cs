using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using UCIS.Pml;
using Xunit;

namespace URadioServer.Tests
{
	/// <summary>The Yaesu and Icom radio drivers, each on the far end of a pty that the test plays as the radio.</summary>
	public class YaesuIcomDriverTests
	{
		const string Cat = "Radio.Yaesu.CAT.ComPort", Pcr = "Radio.Icom.PCR.ComPort", Civ = "Radio.Icom.CIV.ComPort";
		static readonly byte[] CatStatus = { 0, 0, 0, 0, 0xE7 }, CatMeter = { 0, 0, 0, 0, 0xF7 };

		static byte[] B(params byte[] b) { return b; }
		static byte[] A(string s) { return Encoding.ASCII.GetBytes(s); }

		/// <summary>A radio that answers the query whenever it is the last thing the driver wrote.</summary>
		static Func<byte[], byte[]> On(byte[] query, byte[] reply)
		{
			// Only the tail of everything written is compared, so a reply is sent only when the
			// driver has just written the query.
			return all => all.Length >= query.Length && all.Skip(all.Length - query.Length).SequenceEqual(query) ? reply : null;
		}

		/// <summary>A PCR receiver: H1? reports the power state last set by H100/H101, power-on and the GC commands are acknowledged.</summary>
		static byte[] PcrRadio(byte[] all)
		{
			string s = Encoding.ASCII.GetString(all);
			// Reports whichever of H101 and H100 came last; with neither written, LastIndexOf
			// gives -1 for both, so H100.
			if (s.EndsWith("H1?\n")) return A(s.LastIndexOf("H101\n") > s.LastIndexOf("H100\n") ? "H101" : "H100");
			if (s.EndsWith("H101\n")) return A("G000");
			if (s.EndsWith("GC01\n") || s.EndsWith("GCF0\n")) return A("G001");
			return null;
		}

		/// <summary>A CI-V radio at addr: echoes each frame as the bus does, answers 15 02 (S-meter) with the level in BCD and all else with FB.</summary>
		static Func<byte[], byte[]> CivRadio(byte addr, byte hi, byte lo)
		{
			return all =>
			{
				if (all[all.Length - 1] != 0xFD) return null;
				// The frame starts one byte before the last FE, at the first FE of the preamble.
				// In FE FE addr E0 15 02 FD, frame[4] is 0x15.
				byte[] frame = all.Skip(Array.LastIndexOf(all, (byte)0xFE) - 1).ToArray();
				// The frame is echoed first, since the driver reads its own frame back from the
				// bus before the answer.
				return frame.Concat(frame[4] == 0x15 ? B(0xFE, 0xFE, 0xE0, addr, 0x15, 0x02, hi, lo, 0xFD) : B(0xFE, 0xFE, 0xE0, addr, 0xFB, 0xFD)).ToArray();
			};
		}

		/// <summary>The hub starts receiver 1 on the pty; waits until it is online, then checks the port speed and that CONF_RADIO_CONFIG offers the port key.</summary>
		static Node Start(Pty pty, string driver, string type, string portKey, string speed, params string[] more)
		{
			var cfg = new Dictionary<string, string> { { "Radio.Driver", driver }, { "Radio.Type", type }, { portKey, pty.Port } };
			for (int i = 0; i < more.Length; i += 2) cfg[more[i]] = more[i + 1];
			var node = new Node(cfg);
			try
			{
				node.Online();
				// Checked only once the receiver is online, after the driver has set the port
				// speed.
				Assert.Equal(speed, pty.Speed);
				Assert.NotNull(node.Recv(new PmlString("CONF_RADIO_CONFIG")).GetChild(portKey));
				return node;
			}
			catch
			{
				node.Dispose();
				throw;
			}
		}

		/// <summary>Tunes from the hub; returns the frequency, mode and filter that users then see.</summary>
		static string Tune(Node node, ulong f, byte m, byte b)
		{
			Assert.Equal(0, node.Recv(new PmlDictionary { { "CMD", "TUNE" }, { "F", f }, { "M", m }, { "B", b } }).ToInt32());
			PmlElement r = node.Recv(new PmlString("STATUS")).GetChild("Radio");
			return r.GetChild("Frequency") + " " + r.GetChild("Mode") + " " + r.GetChild("Filter");
		}

		/// <summary>alice joins as an XML client; returns once she gets the receiver's events.</summary>
		static XmlClient Login(Node node)
		{
			return XmlClient.Login(node.Port, "alice1");
		}

		static void Stop(Node node, Pty pty)
		{
			// PortOpen looks at this process's descriptors; STOP must close the port.
			Assert.True(pty.PortOpen);
			node.Recv(new PmlString("STOP"));
			Assert.False(pty.PortOpen);
		}

		[Fact]
		public void CAT()
		{
			// Answer is set before Start because the driver queries the radio as soon as it
			// starts.
			using (var pty = new Pty { Answer = On(CatStatus, B(0x90)) })
			using (var node = Start(pty, "Radio.Yaesu.dll", "CAT", Cat, "9600", "Radio.Yaesu.CAT.BaudRate", "9600"))
			{
				Assert.Equal("145500000 5 0", Tune(node, 145500000, 5, 0));
				// the opcode comes last in each 5-byte block
				pty.Expect(B(0x01, 0, 0, 0, 0x07, 0x14, 0x55, 0x00, 0x00, 0x01));
				using (var c = Login(node))
				{
					// Swapping Answer changes what the next poll reports.
					pty.Answer = On(CatStatus, B(0xA0));
					c.ReadUntil("SIGNAL", ">160<");
				}
				Stop(node, pty);
			}
		}

		[Fact]
		public void FT450()
		{
			using (var pty = new Pty { Answer = On(A("SM0;"), A("SM0123;")) })
			using (var node = Start(pty, "Radio.Yaesu.dll", "FT450", Cat, "4800"))
			{
				pty.Expect("VS0;");
				Assert.Equal("7050000 1 50", Tune(node, 7050000, 1, 0));
				pty.Expect("MD05;SH022;FA07050000;");
				using (var c = Login(node))
				{
					c.Send("<SETATT>1</SETATT>");
					pty.Expect("RA01;");
					pty.Answer = On(A("SM0;"), A("SM0200;"));
					c.ReadUntil("SIGNAL", ">200<");
				}
				Stop(node, pty);
			}
		}

		[Fact]
		public void FT840()
		{
			using (var pty = new Pty { Answer = On(CatMeter, B(0x30)) })
			using (var node = Start(pty, "Radio.Yaesu.dll", "FT840", Cat, "4800"))
			using (var c = Login(node))
			{
				Assert.Equal("7050000 4 15", Tune(node, 7050000, 4, 0));
				pty.Expect(B(0, 0, 0, 0, 0x0C, 0x00, 0x50, 0x70, 0x00, 0x0A));
				// after the change to LSB: the modes as M, the one filter left as F
				Assert.Equal("<M>1</M><M>3</M><M>4</M><M>5</M><M>6</M><F>15</F>", c.ReadUntil("AVAIL").DocumentElement.InnerXml);
				c.Send("<OPTION><ID>102</ID><Value>1</Value></OPTION>");
				pty.Expect(B(0, 0, 0, 1, 0x09));
				pty.Answer = On(CatMeter, B(0x42));
				c.ReadUntil("SIGNAL", ">66<");
				Stop(node, pty);
			}
		}

		[Theory]
		[InlineData("FT847", true)]
		[InlineData("FT897", false)]
		public void FT847_FT897(string type, bool catOn)
		{
			using (var pty = new Pty { Answer = On(CatStatus, B(0x85)) })
			using (var node = Start(pty, "Radio.Yaesu.dll", type, Cat, "38400", "Radio.Yaesu.CAT.BaudRate", "38400"))
			{
				// FT847 must begin with five zero bytes, and FT897 must not.
				Assert.Equal(catOn, pty.All.Take(5).SequenceEqual(new byte[5]));
				Assert.Equal("145500000 3 50", Tune(node, 145500000, 3, 0));
				pty.Expect(B(0x08, 0, 0, 0, 0x07, 0x14, 0x55, 0x00, 0x00, 0x01));
				using (var c = Login(node))
				{
					pty.Answer = On(CatStatus, B(0x89));
					c.ReadUntil("SIGNAL", ">144<");
				}
				Stop(node, pty);
			}
		}

		[Fact]
		public void FT1000()
		{
			using (var pty = new Pty { Answer = On(CatMeter, B(0x30)) })
			using (var node = Start(pty, "Radio.Yaesu.dll", "FT1000", Cat, "4800", "Radio.Yaesu.CAT.BaudRate", "4800"))
			{
				Assert.Equal("7050000 5 15", Tune(node, 7050000, 5, 50));
				pty.Expect(B(0x01, 0, 0, 0, 0x0C, 0x00, 0x70, 0x50, 0x00, 0x0A));
				using (var c = Login(node))
				{
					pty.Answer = On(CatMeter, B(0x99));
					c.ReadUntil("SIGNAL", ">153<");
				}
				Stop(node, pty);
			}
		}

		[Fact]
		public void VR5000()
		{
			using (var pty = new Pty { Answer = On(CatStatus, B(0x40)) })
			using (var node = Start(pty, "Radio.Yaesu.dll", "VR5000", Cat, "4800"))
			{
				pty.Expect(B(0, 0, 0, 0, 0x00, 0, 0, 0, 0, 0xE7));
				Assert.Equal("7050000 1 230", Tune(node, 7050000, 1, 230));
				pty.Expect(B(0x44, 0x03, 0, 0, 0x07, 0x00, 0x0A, 0xC1, 0xE8, 0x01));
				using (var c = Login(node))
				{
					pty.Answer = On(CatStatus, B(0x83));
					c.ReadUntil("SIGNAL", ">128<");
				}
				Stop(node, pty);
				pty.Expect(B(0, 0, 0, 0, 0x80));
			}
		}

		[Fact]
		public void FRG8800()
		{
			using (var pty = new Pty())
			using (var node = Start(pty, "Radio.Yaesu.dll", "FRG8800", Cat, "4800", "Radio.Yaesu.CAT.BaudRate", "4800"))
			{
				// FRG8800 begins with five zero bytes.
				pty.Expect(new byte[5]);
				Assert.Equal("7050000 6 15", Tune(node, 7050000, 6, 50));
				pty.Expect(B(0, 0, 0, 3, 0x80, 0x00, 0x50, 0x70, 0x00, 0x01));
				Stop(node, pty);
			}
		}

		[Fact]
		public void FRG9600()
		{
			using (var pty = new Pty())
			using (var node = Start(pty, "Radio.Yaesu.dll", "FRG9600", Cat, "4800"))
			{
				Assert.Equal("145500000 1 6", Tune(node, 145500000, 1, 0));
				pty.Expect(B(0x14, 0, 0, 0, 0, 0x0A, 0x14, 0x55, 0x00, 0x00));
				Stop(node, pty);
			}
		}

		[Theory]
		[InlineData("PCR1000", 2000000000, 3, 15, "K01300000000050200", "1300000000 3 15", "Radio.Icom.PCR.ComPort")]
		[InlineData("PCR100", 88000000, 2, 0, "K00088000000060300", "88000000 2 50", "Radio.Icom.PCR.ComPort")]
		[InlineData("PCR1500", 2000000000, 5, 6, "K02000000000010100", "2000000000 5 6", "Radio.Icom.PCR.ComPort")]
		[InlineData("PCR2500", 2000000000, 1, 6, "K02000000000020100", "2000000000 1 6", "Radio.Icom.PCR.DSTAR")]
		public void PCR(string type, ulong f, byte m, byte b, string command, string back, string setting)
		{
			using (var pty = new Pty { Answer = PcrRadio })
			using (var node = Start(pty, "Radio.Icom.dll", type, Pcr, "38400"))
			{
				Assert.NotNull(node.Recv(new PmlString("CONF_RADIO_CONFIG")).GetChild(setting));
				pty.Expect("G301");
				Assert.Equal(back, Tune(node, f, m, b));
				pty.Expect(command);
				using (var c = Login(node))
				{
					c.Send("<SETATT>1</SETATT>");
					pty.Expect("J4701");
					pty.Send("I1A0");
					// Hex A0 is 160.
					c.ReadUntil("SIGNAL", ">160<");
					// a reply that arrives in two pieces, then a cut-off busy reply: the driver reads on
					pty.Send("I1B");
					// The pause makes the two pieces arrive in separate reads.
					Thread.Sleep(200);
					pty.Send("0");
					c.ReadUntil("SIGNAL", ">176<");
					pty.Send("I0I1B0");
					pty.Send("I1C0");
					// Hex C0 is 192, which shows the driver got past the cut-off "I0" and the
					// repeated B0 (176).
					c.ReadUntil("SIGNAL", ">192<");
				}
				Stop(node, pty);
				// Stopping sends H100 to the radio.
				pty.Expect("H100");
			}
		}

		/// <summary>A PCR whose port goes away (the cable is pulled) takes the receiver offline, and the server goes on.</summary>
		[Fact]
		public void PcrPortLost()
		{
			// Not in a using block: it is disposed in the middle of the test to play the lost
			// port.
			var pty = new Pty { Answer = PcrRadio };
			using (var node = Start(pty, "Radio.Icom.dll", "PCR1000", Pcr, "38400"))
			{
				pty.Expect("G301");
				pty.Dispose();
				// Waits up to 20 s for the status change; STATUS must still be answered
				// afterwards.
				Assert.NotNull(node.Hub.WaitMessage(m => Node.IsReceiverMessage(m, "Status") && m.GetChild("MSG").GetChild("Status").ToInt32() == 13, 20000));
				Assert.NotNull(node.Recv(new PmlString("STATUS")).GetChild("Radio"));
			}
		}

		[Theory]
		[InlineData("CIV", 0x58, "19200", true)]
		[InlineData("IC756P3", 0x6e, "19200", false)]
		[InlineData("IC706MK2", 0x4e, "19200", false)]
		[InlineData("IC761", 0x1e, "1200", false)]
		[InlineData("IC7000", 0x70, "19200", false)]
		[InlineData("ICR75", 0x5a, "9600", false)]
		[InlineData("ICR8500", 0x4a, "4800", false)]
		[InlineData("ICR9000", 0x2a, "9600", false)]
		[InlineData("PERSEUS", 0x58, "19200", true)]
		public void CIV(string type, byte addr, string speed, bool setAddress)
		{
			using (var pty = new Pty { Answer = CivRadio(addr, 0x01, 0x20) })
			using (var node = Start(pty, "Radio.Icom.dll", type, Civ, speed, setAddress ? new[] { "Radio.Icom.CIV.Address", addr.ToString() } : new string[0]))
			{
				// after probing the modes the radio is back in the mode it was tuned to (AM, narrow)
				Assert.Equal("7050000 1 6", Tune(node, 7050000, 0, 0));
				pty.Expect(B(0xFE, 0xFE, addr, 0xE0, 0x05, 0x00, 0x00, 0x05, 0x07, 0x00, 0xFD));
				Assert.Equal("7050000 5 15", Tune(node, 7050000, 5, 15));
				pty.Expect(B(0xFE, 0xFE, addr, 0xE0, 0x06, 0x01, 0x02, 0xFD));
				using (var c = Login(node))
				{
					c.Send("<SETATT>1</SETATT>");
					pty.Expect(B(0xFE, 0xFE, addr, 0xE0, 0x11, 0x20, 0xFD));
					c.Send("<OPTION><ID>2</ID><Value>50</Value></OPTION>");
					pty.Expect(B(0xFE, 0xFE, addr, 0xE0, 0x14, 0x03, 0x00, 0x50, 0xFD));
					// The level is BCD: bytes 01 50 give 150.
					pty.Answer = CivRadio(addr, 0x01, 0x50);
					c.ReadUntil("SIGNAL", ">150<");
				}
				Stop(node, pty);
			}
		}
	}
}
