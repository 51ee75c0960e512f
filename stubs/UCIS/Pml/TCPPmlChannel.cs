// Part of the stand-in for the UCIS library (the maker's own library), written from URadioServer's call sites.
using System;
using System.IO;
using UCIS.Net;

namespace UCIS.Pml
{
	/// <summary>
	/// Pml messages over a TCP stream. Each message is a frame: int32 little-endian byte count, then the element in
	/// PmlBinaryWriter's encoding. Reads and writes are each serialized, so one reader and many writers may share it.
	/// A clean end of stream at a frame boundary, or a read on (or interrupted by) a closed channel, returns null;
	/// a stream that ends inside a frame, or any other transport error, closes the channel and throws.
	/// </summary>
	public class TCPPmlChannel : IPmlChannel
	{
		private const int MaxMessageSize = 64 * 1024 * 1024;

		private readonly TCPStream stream;
		private readonly object readLock = new object(), writeLock = new object();
		private volatile bool open = true;

		public TCPPmlChannel(TCPStream stream)
		{
			if (stream == null) throw new ArgumentNullException("stream");
			this.stream = stream;
		}

		public bool IsOpen { get { return open; } }

		public PmlElement ReadMessage()
		{
			lock (readLock)
			{
				if (!open) return null;
				try
				{
					byte[] header = new byte[4];
					if (!ReadFully(header))
					{
						Close();
						return null;
					}
					int length = header[0] | header[1] << 8 | header[2] << 16 | header[3] << 24;
					if (length < 0 || length > MaxMessageSize) throw new InvalidDataException("Bad Pml frame length " + length);
					byte[] body = new byte[length];
					if (!ReadFully(body)) throw new EndOfStreamException();
					return new PmlBinaryReader(new MemoryStream(body, false)).ReadMessage();
				}
				catch (Exception) when (!open)
				{
					return null;
				}
				catch
				{
					Close();
					throw;
				}
			}
		}

		/// <summary>Fills the buffer; false on a clean end before the first byte, EndOfStreamException on an end after it.</summary>
		private bool ReadFully(byte[] buffer)
		{
			for (int done = 0; done < buffer.Length;)
			{
				int n = stream.Read(buffer, done, buffer.Length - done);
				if (n <= 0)
				{
					if (done == 0) return false;
					throw new EndOfStreamException();
				}
				done += n;
			}
			return true;
		}

		public IAsyncResult BeginReadMessage(AsyncCallback callback, object state)
		{
			return PmlChannelAsync.Begin(ReadMessage, callback, state);
		}

		public PmlElement EndReadMessage(IAsyncResult asyncResult)
		{
			return PmlChannelAsync.End(asyncResult);
		}

		public void WriteMessage(PmlElement message)
		{
			MemoryStream buffer = new MemoryStream();
			buffer.Position = 4;
			new PmlBinaryWriter(buffer).WriteMessage(message);
			int length = (int)buffer.Length - 4;
			byte[] frame = buffer.GetBuffer();
			frame[0] = (byte)length;
			frame[1] = (byte)(length >> 8);
			frame[2] = (byte)(length >> 16);
			frame[3] = (byte)(length >> 24);
			lock (writeLock)
			{
				if (!open) throw new ObjectDisposedException(GetType().FullName);
				try
				{
					stream.Write(frame, 0, length + 4);
					stream.Flush();
				}
				catch
				{
					Close();
					throw;
				}
			}
		}

		public void Close()
		{
			open = false;
			try
			{
				stream.Close();
			}
			catch (Exception)
			{
			}
		}
	}
}
