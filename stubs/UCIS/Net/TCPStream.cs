// Part of the stand-in for the UCIS library, written from URadioServer's call sites.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace UCIS.Net
{
	public class TCPStream : Stream
	{
		static long totalBytesRead, totalBytesWritten;

		readonly Socket socket;
		readonly EndPoint remoteEndPoint;
		readonly DateTime created = DateTime.UtcNow;
		long bytesRead, bytesWritten;
		int closed;

		internal event Action<TCPStream> Closed;

		public TCPStream(Socket socket)
		{
			this.socket = socket;
			try { remoteEndPoint = socket.RemoteEndPoint; } catch (SocketException) { }
		}

		public static ulong TotalBytesRead { get { return (ulong)Interlocked.Read(ref totalBytesRead); } }
		public static ulong TotalBytesWritten { get { return (ulong)Interlocked.Read(ref totalBytesWritten); } }

		public object Tag { get; set; }
		public Socket Socket { get { return socket; } }
		public EndPoint RemoteEndPoint { get { return remoteEndPoint; } }
		public ulong BytesRead { get { return (ulong)Interlocked.Read(ref bytesRead); } }
		public ulong BytesWritten { get { return (ulong)Interlocked.Read(ref bytesWritten); } }
		public TimeSpan Age { get { return DateTime.UtcNow - created; } }
		public bool NoDelay { get { return socket.NoDelay; } set { socket.NoDelay = value; } }
		public int WriteBufferSize { get { return socket.SendBufferSize; } set { socket.SendBufferSize = value; } }
		internal bool IsClosed { get { return closed != 0; } }

		public override bool CanTimeout { get { return true; } }
		public override int ReadTimeout
		{
			get { return socket.ReceiveTimeout == 0 ? Timeout.Infinite : socket.ReceiveTimeout; }
			set { socket.ReceiveTimeout = value <= 0 ? 0 : value; }
		}
		public override int WriteTimeout
		{
			get { return socket.SendTimeout == 0 ? Timeout.Infinite : socket.SendTimeout; }
			set { socket.SendTimeout = value <= 0 ? 0 : value; }
		}

		public override bool CanRead { get { return true; } }
		public override bool CanWrite { get { return true; } }
		public override bool CanSeek { get { return false; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(long value) { throw new NotSupportedException(); }
		public override void Flush() { }

		// Socket errors (timeouts, resets) surface as SocketException, as the call sites expect.
		public override int Read(byte[] buffer, int offset, int count)
		{
			if (count == 0) return 0;
			int n = socket.Receive(buffer, offset, count, SocketFlags.None);
			Interlocked.Add(ref bytesRead, n);
			Interlocked.Add(ref totalBytesRead, n);
			return n;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			while (count > 0)
			{
				int n = socket.Send(buffer, offset, count, SocketFlags.None);
				Interlocked.Add(ref bytesWritten, n);
				Interlocked.Add(ref totalBytesWritten, n);
				offset += n;
				count -= n;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (Interlocked.Exchange(ref closed, 1) == 0)
			{
				Action<TCPStream> handler = Closed;
				if (handler != null) handler(this);
				try { socket.Shutdown(SocketShutdown.Both); } catch (SocketException) { } catch (ObjectDisposedException) { }
				socket.Close();
			}
			base.Dispose(disposing);
		}
	}
}
