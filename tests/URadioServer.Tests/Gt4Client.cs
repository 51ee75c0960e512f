using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using UCIS.Pml;

namespace URadioServer.Tests
{
	/// <summary>
	/// A client of the GT4 protocol (JSON text messages) as the web clients reach Server.Port: the flash socket
	/// (first byte '4', 2-byte length in, 4-byte length out) or a WebSocket at /gtws4/&lt;session&gt;; or a channel the hub forwards.
	/// In Send and ReadUntil a ' stands for a ", so JSON can be written in C# strings.
	/// </summary>
	sealed class Gt4Client : IDisposable
	{
		readonly Func<string> _read;
		readonly Action<string> _write;
		readonly Action _close;

		Gt4Client(Func<string> read, Action<string> write, Action close)
		{
			_read = read;
			_write = write;
			_close = close;
		}

		public static Gt4Client Flash(int port, string session)
		{
			// The receive timeout makes a silent server fail a read after 10 s instead of hanging
			// the test.
			TcpClient tcp = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10000 };
			Stream s = tcp.GetStream();
			// The first byte '4' selects GT4 on the shared port.
			s.WriteByte((byte)'4');
			Gt4Client c = new Gt4Client(delegate
			{
				byte[] h = ReadBytes(s, 4, true);
				// The length is big-endian: 00 00 01 02 means 258 bytes follow.
				return h == null ? null : Encoding.UTF8.GetString(ReadBytes(s, (h[0] << 24) | (h[1] << 16) | (h[2] << 8) | h[3], false));
			}, delegate (string m)
			{
				byte[] b = Encoding.UTF8.GetBytes(m);
				// The outgoing length is two big-endian bytes: 300 goes as 01 2C.
				s.Write(new byte[] { (byte)(b.Length >> 8), (byte)b.Length }, 0, 2);
				s.Write(b, 0, b.Length);
			}, tcp.Close);
			// The session is the first message after the '4'.
			c._write(session);
			return c;
		}

		/// <summary>Sends the HTTP upgrade; Head is the status line of the answer.</summary>
		public static Gt4Client WebSocket(int port, string path, out string head)
		{
			TcpClient tcp = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10000 };
			Stream s = tcp.GetStream();
			byte[] req = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: localhost\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n");
			s.Write(req, 0, req.Length);
			StringBuilder sb = new StringBuilder();
			while (!sb.ToString().EndsWith("\r\n\r\n")) sb.Append((char)ReadBytes(s, 1, false)[0]);
			head = sb.ToString().Split('\r')[0];
			return new Gt4Client(delegate
			{
				while (true)
				{
					byte[] h = ReadBytes(s, 2, true);
					if (h == null) return null;
					// Lengths from 126 up follow as a 16-bit big-endian value.
					int n = h[1] & 0x7F;
					if (n == 126) { byte[] e = ReadBytes(s, 2, false); n = (e[0] << 8) | e[1]; }
					byte[] payload = ReadBytes(s, n, false);
					// Opcode 8 is a close. Frames that are neither text nor close are skipped by
					// the loop.
					if ((h[0] & 0x0F) == 8) return null;
					if ((h[0] & 0x0F) == 1) return Encoding.UTF8.GetString(payload);
				}
			}, delegate (string m)
			{
				byte[] b = Encoding.UTF8.GetBytes(m);
				MemoryStream f = new MemoryStream();
				// 0x81 is a final text frame. 0x80 in the length byte sets the mask bit, which the
				// WebSocket protocol requires on client frames.
				f.WriteByte(0x81);
				if (b.Length < 126) f.WriteByte((byte)(0x80 | b.Length));
				else f.Write(new byte[] { 0x80 | 126, (byte)(b.Length >> 8), (byte)b.Length }, 0, 3);
				f.Write(new byte[4], 0, 4); // masking key 0: the payload goes as it is
				f.Write(b, 0, b.Length);
				s.Write(f.ToArray(), 0, (int)f.Length);
			}, tcp.Close);
		}

		/// <summary>Messages on a forwarded channel are PmlStrings.</summary>
		public static Gt4Client Forwarded(IPmlChannel ch)
		{
			return new Gt4Client(delegate
			{
				IAsyncResult ar = ch.BeginReadMessage(null, null);
				// A missing message fails after 10 s, like the socket reads.
				if (!ar.AsyncWaitHandle.WaitOne(10000)) throw new TimeoutException("no message on the forwarded channel");
				PmlElement m = ch.EndReadMessage(ar);
				return m == null ? null : m.ToString();
			}, delegate (string m) { ch.WriteMessage(new PmlString(m)); }, ch.Close);
		}

		static byte[] ReadBytes(Stream s, int count, bool endAllowed)
		{
			byte[] b = new byte[count];
			// Stream.Read may return fewer bytes than asked, so this loops until count bytes are
			// read.
			for (int done = 0, n; done < count; done += n)
				if ((n = s.Read(b, done, count - done)) <= 0)
				{
					// Null only when the end comes before the first byte and the caller allows it.
					// An end inside a message throws.
					if (done == 0 && endAllowed) return null;
					throw new EndOfStreamException();
				}
			return b;
		}

		public void Send(string message)
		{
			// Every apostrophe becomes a double quote, including any meant literally.
			_write(message.Replace('\'', '"'));
		}

		/// <summary>The next message, or null when the server closed the connection.</summary>
		public string Read()
		{
			return _read();
		}

		/// <summary>Reads messages until one contains all the texts; fails at close, at timeout, or when none has come within 60 s.</summary>
		public string ReadUntil(params string[] texts)
		{
			// The deadline is checked only between messages; a blocked read ends on its own 10 s
			// timeout.
			DateTime deadline = DateTime.UtcNow.AddSeconds(60);
			string m;
			while (DateTime.UtcNow < deadline && (m = _read()) != null)
				if (Array.TrueForAll(texts, t => m.Contains(t.Replace('\'', '"')))) return m;
			throw new EndOfStreamException("closed or 60 s passed before " + string.Join(" ", texts));
		}

		/// <summary>Reads messages until one is the command cmd and matches; returns it decoded.</summary>
		public PmlElement Read(string cmd, Predicate<PmlElement> match = null)
		{
			while (true)
			{
				// ReadUntil matches substrings, which could also occur nested inside another
				// message, so the decoded top-level cmd is compared exactly.
				PmlElement m = PmlJsonReader.DecodeMessage(ReadUntil("'cmd':'" + cmd + "'"));
				if (m.GetChild("cmd").ToString() == cmd && (match == null || match(m))) return m;
			}
		}

		public void Dispose()
		{
			_close();
		}
	}
}
