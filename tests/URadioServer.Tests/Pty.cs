using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace URadioServer.Tests
{
	/// <summary>
	/// A serial device stand-in: a socat pty pair. The driver opens Port; the test plays the device on the far end.
	/// </summary>
	sealed class Pty : IDisposable
	{
		public readonly string Port;
		readonly string _far;
		readonly Process _socat;
		readonly FileStream _device;
		readonly MemoryStream _received = new MemoryStream();
		int _readPos;

		/// <summary>Plays a device that answers by itself: after each read it gets everything the driver wrote so far and returns what the device sends back, or null.</summary>
		public volatile Func<byte[], byte[]> Answer;

		public Pty()
		{
			string name = Path.Combine(Path.GetTempPath(), "pty-" + Guid.NewGuid().ToString("N"));
			Port = name + "-port";
			_far = name + "-device";
			// raw and echo=0 let bytes pass through unchanged and keep writes from coming back to
			// the writer.
			_socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + Port + " pty,raw,echo=0,link=" + _far) { UseShellExecute = false, RedirectStandardError = true });
			// socat makes the links after it starts; waits up to 5 s (100 × 50 ms).
			for (int i = 0; i < 100 && !(File.Exists(Port) && File.Exists(_far)); i++) Thread.Sleep(50);
			// A buffer size of 1 turns off FileStream buffering, so each Send reaches the pty at
			// once.
			_device = new FileStream(_far, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
			new Thread(ReadLoop) { IsBackground = true }.Start();
		}

		void ReadLoop()
		{
			byte[] buf = new byte[256];
			try
			{
				int n;
				while ((n = _device.Read(buf, 0, buf.Length)) > 0)
					lock (_received)
					{
						_received.Write(buf, 0, n);
						Monitor.PulseAll(_received);
						Func<byte[], byte[]> answer = Answer;
						byte[] reply = answer == null ? null : answer(_received.ToArray());
						if (reply != null) Send(reply);
					}
			}
			catch (Exception) { }
		}

		/// <summary>Everything the driver has written so far.</summary>
		public byte[] All { get { lock (_received) return _received.ToArray(); } }
		public string Text { get { return Encoding.ASCII.GetString(All); } }

		/// <summary>Waits until what the driver wrote contains the bytes; returns the bytes read up to and including them.</summary>
		public byte[] Expect(byte[] bytes, int timeout = 10000)
		{
			DateTime end = DateTime.UtcNow.AddMilliseconds(timeout);
			lock (_received)
			{
				while (true)
				{
					byte[] all = _received.ToArray();
					// The search starts at _readPos so bytes already matched by an earlier Expect
					// are not matched twice. Matching "AB" in "xxAB" leaves _readPos at 4.
					for (int i = _readPos; i + bytes.Length <= all.Length; i++)
					{
						int k = 0;
						while (k < bytes.Length && all[i + k] == bytes[k]) k++;
						if (k == bytes.Length)
						{
							byte[] upto = new byte[i + k - _readPos];
							Array.Copy(all, _readPos, upto, 0, upto.Length);
							_readPos = i + k;
							return upto;
						}
					}
					int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
					if (left <= 0) throw new TimeoutException("device did not receive " + BitConverter.ToString(bytes) + "; it got " + BitConverter.ToString(all, _readPos));
					// Any new write pulses the lock, and the search then runs again over all
					// bytes.
					Monitor.Wait(_received, left);
				}
			}
		}

		public string Expect(string text, int timeout = 10000)
		{
			return Encoding.ASCII.GetString(Expect(Encoding.ASCII.GetBytes(text), timeout));
		}

		/// <summary>Plays the device's answer.</summary>
		public void Send(params byte[] bytes)
		{
			_device.Write(bytes, 0, bytes.Length);
			_device.Flush();
		}

		public void Send(string text)
		{
			Send(Encoding.ASCII.GetBytes(text));
		}

		/// <summary>The port's baud rate as the driver set it.</summary>
		public string Speed
		{
			get
			{
				Process stty = Process.Start(new ProcessStartInfo("stty", "-F " + Port + " speed") { UseShellExecute = false, RedirectStandardOutput = true });
				string speed = stty.StandardOutput.ReadToEnd().Trim();
				stty.WaitForExit();
				return speed;
			}
		}

		[DllImport("libc")]
		static extern int readlink(string path, byte[] buf, int size);

		/// <summary>
		/// readlink adds no terminating zero, so only the n bytes it reports are decoded. An error
		/// gives null.
		/// </summary>
		static string LinkTarget(string path)
		{
			byte[] buf = new byte[256];
			int n = readlink(path, buf, buf.Length);
			return n < 0 ? null : Encoding.ASCII.GetString(buf, 0, n);
		}

		/// <summary>Whether this process (the driver in the server) holds the port open.</summary>
		public bool PortOpen
		{
			get
			{
				// Port is the link socat made, so its target is compared with the target of each
				// open descriptor.
				string port = LinkTarget(Port);
				foreach (string fd in Directory.GetFiles("/proc/self/fd"))
					if (LinkTarget(fd) == port) return true;
				return false;
			}
		}

		public void Dispose()
		{
			// socat may already have exited.
			try { _socat.Kill(); } catch { }
			_device.Dispose();
		}
	}
}
