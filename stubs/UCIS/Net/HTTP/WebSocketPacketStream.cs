// Part of the stand-in for the UCIS library, written from URadioServer's call sites.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UCIS.Net.HTTP
{
	// Server side of an RFC 6455 WebSocket: text messages in and out, Write sends binary frames.
	public class WebSocketPacketStream : Stream
	{
		const string Guid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
		readonly Stream stream;
		readonly object writeLock = new object();
		int closed, closeSent;

		public WebSocketPacketStream(HTTPContext context)
		{
			string key = context.GetRequestHeader("Sec-WebSocket-Key");
			if (key == null)
			{
				context.SendErrorResponse(400);
				throw new InvalidOperationException("Not a WebSocket request");
			}
			string accept;
			using (SHA1 sha1 = SHA1.Create()) accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key.Trim() + Guid)));
			context.HTTPVersion = 11;
			context.SendStatus(101);
			context.SendHeader("Upgrade", "websocket");
			context.SendHeader("Connection", "Upgrade");
			context.SendHeader("Sec-WebSocket-Accept", accept);
			stream = context.GetDirectStream();
		}

		public override bool CanTimeout { get { return true; } }
		public override int ReadTimeout { get { return stream.ReadTimeout; } set { stream.ReadTimeout = value; } }
		public override int WriteTimeout { get { return stream.WriteTimeout; } set { stream.WriteTimeout = value; } }

		// The text of the next text message; null when the peer closes or the stream ends.
		public string ReadTextMessage()
		{
			MemoryStream text = null;
			byte[] header = new byte[2];
			while (true)
			{
				if (!ReadExactly(header, 2, true)) return null;
				bool fin = (header[0] & 0x80) != 0;
				int opcode = header[0] & 0x0F;
				long length = header[1] & 0x7F;
				if (length >= 126)
				{
					byte[] ext = new byte[length == 126 ? 2 : 8];
					ReadExactly(ext, ext.Length, false);
					length = 0;
					foreach (byte b in ext) length = (length << 8) | b;
					if (length < 0 || length > int.MaxValue) throw new InvalidDataException("WebSocket frame too long");
				}
				byte[] mask = null;
				if ((header[1] & 0x80) != 0)
				{
					mask = new byte[4];
					ReadExactly(mask, 4, false);
				}
				byte[] payload = new byte[length];
				ReadExactly(payload, payload.Length, false);
				if (mask != null) for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i & 3];
				switch (opcode)
				{
					case 0x0: // continuation
						if (text != null) text.Write(payload, 0, payload.Length);
						break;
					case 0x1:
						text = new MemoryStream();
						text.Write(payload, 0, payload.Length);
						break;
					case 0x2: // binary messages are not read
						text = null;
						break;
					case 0x8:
						try { SendFrame(0x8, payload, 0, Math.Min(payload.Length, 2)); } catch (Exception) { }
						return null;
					case 0x9:
						SendFrame(0xA, payload, 0, payload.Length);
						continue;
					default: // pong and unknown control frames
						continue;
				}
				if (fin && opcode != 0x2 && text != null) return Encoding.UTF8.GetString(text.GetBuffer(), 0, (int)text.Length);
				if (fin) text = null;
			}
		}

		bool ReadExactly(byte[] buffer, int count, bool endAllowed)
		{
			int done = 0;
			while (done < count)
			{
				int n = stream.Read(buffer, done, count - done);
				if (n <= 0)
				{
					if (done == 0 && endAllowed) return false;
					throw new EndOfStreamException();
				}
				done += n;
			}
			return true;
		}

		public IAsyncResult BeginReadTextMessage(AsyncCallback callback, object state)
		{
			Task<string> t = Task.Factory.StartNew(delegate (object s) { return ReadTextMessage(); }, state, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
			if (callback != null) t.ContinueWith(delegate (Task<string> x) { callback(x); }, TaskContinuationOptions.ExecuteSynchronously);
			return t;
		}

		public string EndReadTextMessage(IAsyncResult ar)
		{
			return ((Task<string>)ar).GetAwaiter().GetResult();
		}

		public void WriteTextMessage(string message)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(message);
			SendFrame(0x1, bytes, 0, bytes.Length);
		}

		// One binary frame per call.
		public override void Write(byte[] buffer, int offset, int count)
		{
			SendFrame(0x2, buffer, offset, count);
		}

		void SendFrame(int opcode, byte[] data, int offset, int count)
		{
			int hl = count < 126 ? 2 : count <= 0xFFFF ? 4 : 10;
			byte[] frame = new byte[hl + count];
			frame[0] = (byte)(0x80 | opcode);
			if (hl == 2) frame[1] = (byte)count;
			else if (hl == 4)
			{
				frame[1] = 126;
				frame[2] = (byte)(count >> 8);
				frame[3] = (byte)count;
			}
			else
			{
				frame[1] = 127;
				for (int i = 0; i < 8; i++) frame[2 + i] = (byte)((long)count >> (56 - 8 * i));
			}
			Buffer.BlockCopy(data, offset, frame, hl, count);
			lock (writeLock)
			{
				if (opcode == 0x8 && Interlocked.Exchange(ref closeSent, 1) != 0) return;
				stream.Write(frame, 0, frame.Length);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (Interlocked.Exchange(ref closed, 1) == 0 && stream != null)
			{
				try { SendFrame(0x8, new byte[0], 0, 0); } catch (Exception) { }
				stream.Close();
			}
			base.Dispose(disposing);
		}

		public override void Flush() { stream.Flush(); }
		public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
		public override bool CanRead { get { return false; } }
		public override bool CanWrite { get { return true; } }
		public override bool CanSeek { get { return false; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(long value) { throw new NotSupportedException(); }
	}
}
