/*
 * Captures audio from an OSS device file on a background thread and hands each block to DataRead.
 * Open records the device path, lets the base class take the format settings and starts
 * CaptureSub; Close aborts that thread. CaptureSub idles until the base class's Activate flag is
 * set. It then opens and configures the device through ioctl calls and reads 1024-byte blocks
 * until Activate clears, after which it closes the device and waits again.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;


namespace Recorder.OSS
{
	internal class Recorder : URadioServer.AudioRecorder, URadioServer.IPluginSettings
	{
		private Thread CaptureWorker;
		private FileStream Stream;
		private string AudioDevice;
		/// <summary>
		/// Request codes passed straight to ioctl; each WRITE is paired with a READ that returns
		/// the value the driver accepted.
		/// </summary>
		enum iorequest : Int32
		{
			SOUND_PCM_WRITE_BITS = -1073459195,
			SOUND_PCM_READ_BITS = -2147201019,
			SOUND_PCM_WRITE_CHANNELS = -1073459194,
			SOUND_PCM_READ_CHANNELS = -2147201018,
			SOUND_PCM_WRITE_RATE = -1073459198,
			SOUND_PCM_READ_RATE = -2147201022
		}
		/// <summary>
		/// Binds ioctl from the C library, so this recorder runs only where libc.so.6 can be
		/// loaded.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("libc.so.6")]
		static extern int ioctl(int d, iorequest request, ref Int32 v);
		
		
		public URadioServer.UserSetting[] GetSettings()
		{
			// Offers each /dev/dsp* file present at the time of the call, with /dev/dsp as the
			// default.
			string[] devices = System.IO.Directory.GetFiles("/dev", "dsp*", SearchOption.TopDirectoryOnly);
			return new URadioServer.UserSetting[] {				
				URadioServer.UserSetting.NewSelectText("Recorder.OSS.Device", devices, "/dev/dsp")
			};
		}
			
		
		#region URadioServer.AudioRecorder implementation
		public override void Open(URadioServer.ISettingsCollection Config)
		{
			AudioDevice = Config.GetItem("Recorder.OSS.Device", "/dev/dsp");
			base.Open(Config);
			CaptureWorker = new Thread(CaptureSub);
			CaptureWorker.Start();
		}
		
		public override void Open(int channels, int sampleRate, string device)
		{
			AudioDevice = device;
			base.Open(channels, sampleRate, device);
			CaptureWorker = new Thread(CaptureSub);
			CaptureWorker.Start();
		}
		
		public override void Close()
		{
			// Ends the loop through the ThreadAbortException catch in CaptureSub; the finally
			// block there closes any open device.
			CaptureWorker.Abort();
		}
		#endregion // URadioServer.AudioRecorder implementation
		
		private bool OpenDevice()
		{
			int retVal = 0;
			int iarg = 0;
			int fd = 0;
            // A missing device file is the only case that returns false; ioctl failures throw
            // instead.
            if (!System.IO.File.Exists(AudioDevice))
            {
                URadioServer.Logger.Log("Recorder.OSS.OpenDevice: Selected device file does not exist!");
                return false;
            }
			Stream = File.Open(AudioDevice, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			// The FileStream handle serves as the file descriptor for ioctl.
			fd = Stream.Handle.ToInt32();
			iarg = BitWidth;
			retVal = ioctl(fd, iorequest.SOUND_PCM_WRITE_BITS, ref iarg);
			if (retVal == -1)
			{
				throw new IOException("SOUND_PCM_WRITE_BITS ioctl failed");
			}
			// The READ call overwrites iarg with the driver's value, and a mismatch in sample size
			// or channels throws.
			retVal = ioctl(fd, iorequest.SOUND_PCM_READ_BITS, ref iarg);
			if (iarg != BitWidth)
			{
				throw new IOException("Could not set sample size (" + iarg.ToString() + ")");
			}
			iarg = Channels;
			retVal = ioctl(fd, iorequest.SOUND_PCM_WRITE_CHANNELS, ref iarg);
			if (retVal == -1)
			{
				throw new IOException("SOUND_PCM_WRITE_CHANNELS ioctl failed");
			}
			retVal = ioctl(fd, iorequest.SOUND_PCM_READ_CHANNELS, ref iarg);
			if (iarg != Channels)
			{
				throw new IOException("Could not set channel mode (" + iarg.ToString() + ")");
			}
			iarg = SampleRate;
			retVal = ioctl(fd, iorequest.SOUND_PCM_WRITE_RATE, ref iarg);
			if (retVal == -1)
			{
				throw new IOException("SOUND_PCM_WRITE_WRITE ioctl failed");
			}
			retVal = ioctl(fd, iorequest.SOUND_PCM_READ_RATE, ref iarg);
			// A rate mismatch is only logged, so capture continues at the rate the driver chose.
			if (iarg != SampleRate)
			{
				URadioServer.Logger.LogA(new IOException("Could not set sample rate (" + iarg.ToString() + ")"));
			}
			return true;
		}

		private void CaptureSub()
		{
			byte[] buffer = new byte[1024];
			int len = 0;
			while (true)
			{
				try
				{
					URadioServer.Logger.LogA("Recorder.OSS.CaptureSub Idle");
					while (!Activate)
					{
						Thread.Sleep(200);
					}
					URadioServer.Logger.LogA("Recorder.OSS.CaptureSub Starting capture");
					// When the device file is missing, one silent block is delivered and the
					// thread waits 30 seconds before checking Activate again.
					if (!OpenDevice())
					{
						Array.Clear(buffer, 0, buffer.Length);
						DataRead(buffer, buffer.Length);
						Thread.Sleep(30000);
						continue;
					}
					while (Activate)
					{
						// Read blocks until the device returns data, so Activate is rechecked only
						// between blocks.
						len = Stream.Read(buffer, 0, buffer.Length);
						if (len > 0)
						{
							DataRead(buffer, len);
						}
					}
					URadioServer.Logger.LogA("Recorder.OSS.CaptureSub Stopping capture");
					Stream.Close();
					Stream = null;
				}
				catch (ThreadAbortException)
				{
					break;
				}
				catch (Exception ex)
				{
					URadioServer.Logger.LogA(ex);
					// Stream is still null only if the failure came before the device file was
					// opened; in that case the buffer, whatever it holds, is passed on once before
					// a 10-second wait.
					if (Stream == null)
					{
						DataRead(buffer, buffer.Length);
					}
					Thread.Sleep(10000);
				}
				finally
				{
					// Closes a device left open by an exception, so the next pass can reopen it.
					if (Stream != null)
					{
						Stream.Close();
						Stream.Dispose();
						Stream = null;
					}
				}
			}
		}
	}
}
