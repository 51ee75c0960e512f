/*
 * Adapts a raw TCP stream to a string message socket. Incoming messages are a two-byte big-endian
 * length followed by UTF-8 bytes, while outgoing ones carry a four-byte big-endian length. The
 * async read waits until the two length bytes are buffered, and then ReadMessage finishes the
 * read.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using UCIS.Net;
using UCIS.Util;

namespace URadioServer
{
	class GTCFlashSocket : IStringSocket
	{
		TCPStream socket;
		PrebufferingStream stream;

		public GTCFlashSocket(TCPStream socket)
		{
			this.socket = socket;
			socket.Tag = this;
			socket.NoDelay = true;
			socket.ReadTimeout = 120000;
			socket.WriteTimeout = 100;

			// One leading byte is read and discarded before framing begins.
			socket.ReadByte();
			stream = new PrebufferingStream(socket);
		}

		public string ReadMessage()
		{
			int b = stream.ReadByte();
			// End of stream before a message returns null as a clean close, but ending between the
			// two length bytes throws.
			if (b == -1) return null;
			int c = stream.ReadByte();
			if (c == -1) throw new EndOfStreamException();
			// For example, length bytes 0x01 0x02 give (1 << 8) | 2 = 258 bytes.
			byte[] msg = stream.ReadAll((b << 8) | c);
			return Encoding.UTF8.GetString(msg);
		}

		public System.IAsyncResult BeginReadMessage(System.AsyncCallback callback, object state)
		{
			return stream.BeginPrebuffering(2, callback, state);
		}

		public string EndReadMessage(System.IAsyncResult ar)
		{
			stream.EndPrebuffering(ar);
			return ReadMessage();
		}

		public void WriteMessage(string message)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(message);
			int len = bytes.Length;
			socket.Write(new byte[] { (byte)(len >> 24), (byte)(len >> 16), (byte)(len >> 8), (byte)(len) }, 0, 4);
			socket.Write(bytes, 0, len);
		}

		public void Close()
		{
			socket.Close();
		}

		public System.Net.IPAddress IPAddress
		{
			get { return ((IPEndPoint)socket.RemoteEndPoint).Address; }
		}
	}
}
