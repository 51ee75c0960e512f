// Part of the stand-in for the UCIS library, written from URadioServer's call sites.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace UCIS.Net
{
	// Reads ahead from an inner stream; one reader at a time.
	public class PrebufferingStream : Stream
	{
		readonly Stream inner;
		byte[] buffer = new byte[4096];
		int offset, count;

		public PrebufferingStream(Stream inner)
		{
			this.inner = inner;
		}

		// Reads from the inner stream until at least 'needed' bytes are buffered or the stream ends.
		void Prebuffer(int needed)
		{
			while (count < needed)
			{
				if (offset + count == buffer.Length)
				{
					byte[] nb = needed > buffer.Length ? new byte[Math.Max(needed, buffer.Length * 2)] : buffer;
					Array.Copy(buffer, offset, nb, 0, count);
					buffer = nb;
					offset = 0;
				}
				int n = inner.Read(buffer, offset + count, buffer.Length - offset - count);
				if (n <= 0) return;
				count += n;
			}
		}

		public IAsyncResult BeginPrebuffering(int count, AsyncCallback callback, object state)
		{
			Task t = Task.Factory.StartNew(delegate (object s) { Prebuffer(count); }, state, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
			if (callback != null) t.ContinueWith(delegate (Task x) { callback(x); }, TaskContinuationOptions.ExecuteSynchronously);
			return t;
		}

		public void EndPrebuffering(IAsyncResult ar)
		{
			((Task)ar).GetAwaiter().GetResult();
		}

		public override int ReadByte()
		{
			Prebuffer(1);
			if (count == 0) return -1;
			count--;
			return buffer[offset++];
		}

		public byte[] ReadAll(int length)
		{
			byte[] result = new byte[length];
			int done = Read(result, 0, length);
			while (done < length)
			{
				int n = inner.Read(result, done, length - done);
				if (n <= 0) throw new EndOfStreamException();
				done += n;
			}
			return result;
		}

		public override int Read(byte[] dest, int destOffset, int length)
		{
			if (count == 0) return inner.Read(dest, destOffset, length);
			int n = Math.Min(length, count);
			Buffer.BlockCopy(buffer, offset, dest, destOffset, n);
			offset += n;
			count -= n;
			if (count == 0) offset = 0;
			return n;
		}

		public override void Write(byte[] data, int dataOffset, int length) { inner.Write(data, dataOffset, length); }
		public override void Flush() { inner.Flush(); }
		public override bool CanRead { get { return true; } }
		public override bool CanWrite { get { return inner.CanWrite; } }
		public override bool CanSeek { get { return false; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public override long Seek(long o, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(long value) { throw new NotSupportedException(); }

		protected override void Dispose(bool disposing)
		{
			if (disposing) inner.Close();
			base.Dispose(disposing);
		}
	}
}
