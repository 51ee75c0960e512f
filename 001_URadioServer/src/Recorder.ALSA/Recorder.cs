/*
 * Records audio from an ALSA capture device through direct calls into libasound. Open stores the
 * device name and starts a background thread running CaptureSub. That thread waits for Activate,
 * opens the device with OpenDevice, and passes 1024-frame blocks to DataRead until deactivated or
 * closed, then drops and closes the device. Close only sets a flag and waits briefly for the
 * thread. OpenDevice may change the inherited SampleRate and Channels to what the hardware
 * accepts, which is why the thread sizes its buffer after opening.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;


using URadioServer;

namespace Recorder.ALSA {
    /// <summary>
    /// Uses the inherited BitWidth, Channels, SampleRate, Activate and DataRead.
    /// </summary>
    class Recorder : AudioRecorder, IPluginSettings {
        /// <summary>
        /// These match ALSA's values for a capture stream, interleaved read/write access and signed
        /// 16-bit little-endian samples.
        /// </summary>
        const int SND_PCM_STREAM_CAPTURE = 1;
        const int SND_PCM_ACCESS_RW_INTERLEAVED = 3;
        const int SND_PCM_FORMAT_S16_LE = 2;
        const string libasound = "libasound.so.2";

        [DllImport(libasound)]
        static extern int snd_pcm_open(out IntPtr pcm, [MarshalAs(UnmanagedType.LPStr)] string name, int stream, int mode);
        [DllImport(libasound)]
        static extern int snd_pcm_close(IntPtr pcm);
        [DllImport(libasound)]
        static extern int snd_pcm_readi(IntPtr pcm, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, uint size);
        [DllImport(libasound)]
        static extern int snd_pcm_hw_params_any(IntPtr pcm, IntPtr paramsX);
        [DllImport(libasound)]
        static extern int snd_pcm_hw_params_set_access(IntPtr pcm, IntPtr paramsX, int _access);
        [DllImport(libasound)]
        static extern int snd_pcm_hw_params_set_format(IntPtr pcm, IntPtr paramsX, int val);
        [DllImport(libasound)]
        static extern int snd_pcm_hw_params_set_rate_near(IntPtr pcm, IntPtr paramsX, ref uint val, IntPtr dir);
        [DllImport(libasound)]
        static extern int snd_pcm_hw_params_set_channels_near(IntPtr pcm, IntPtr paramsX, ref uint val);
        [DllImport(libasound)]
        static extern int snd_pcm_hw_params_set_periods(IntPtr pcm, IntPtr paramsX, uint val, int dir);
        [DllImport(libasound)]
        static extern int snd_pcm_hw_params_set_buffer_size(IntPtr pcm, IntPtr paramsX, uint val);
        [DllImport(libasound)]
        static extern int snd_pcm_hw_params(IntPtr pcm, IntPtr paramsX);
        [DllImport(libasound)]
        static extern int snd_pcm_prepare(IntPtr pcm);
        [DllImport(libasound)]
        static extern int snd_pcm_drop(IntPtr pcm);
        [DllImport(libasound)]
        static extern int snd_pcm_hw_params_malloc(out IntPtr ptr);
        [DllImport(libasound)]
        static extern void snd_pcm_hw_params_free(IntPtr obj);
        [DllImport(libasound)]
        static extern IntPtr snd_strerror(int errnum);

        public UserSetting[] GetSettings() {
            return new UserSetting[] { UserSetting.NewText("Recorder.ALSA.Device", "default") };
        }

        /// <summary>
        /// Set by Close on the caller's thread and polled by the capture thread between reads and
        /// while idle.
        /// </summary>
        private bool closing = false;
        private Thread thread;
        private string devicename;

        /// <summary>
        /// base.Open runs before the thread starts, so the format fields are in place when
        /// CaptureSub first reads them.
        /// </summary>
        public override void Open(ISettingsCollection Config) {
            devicename = Config.GetItem("Recorder.ALSA.Device", "default");
            base.Open(Config);
            thread = new Thread(new ThreadStart(CaptureSub));
            thread.Start();
        }

        public override void Open(int channels, int sampleRate, string device) {
            devicename = device;
            base.Open(channels, sampleRate, device);
            thread = new Thread(new ThreadStart(CaptureSub));
            thread.Start();
        }

        /// <summary>
        /// The Join is limited to one second and its result is not checked. A read in progress
        /// returns after at most one block, e.g. 1024 frames at 48000 Hz is about 21 ms.
        /// </summary>
        public override void Close() {
            closing = true;
            if(thread != null && thread.IsAlive) {
                thread.Join(1000);
            }
        }

        /// <summary>
        /// The order matters: hw_params_any loads the full configuration space, the set calls
        /// narrow it, and snd_pcm_hw_params applies it. The rate and channel calls may pick the
        /// nearest supported value, which is written back, e.g. 44100 requested on a 48000-only
        /// device leaves SampleRate at 48000. The parameter block is always freed, and on any
        /// failure the handle is closed before the exception is rethrown.
        /// </summary>
        private IntPtr OpenDevice() {
            // The format is fixed to 16-bit samples below, so any other width is refused.
            if(BitWidth != 16) throw new ArgumentOutOfRangeException("BitWidth");
            IntPtr Result = IntPtr.Zero;
            CheckError("snd_pcm_open", snd_pcm_open(out Result, devicename, SND_PCM_STREAM_CAPTURE, 0));
            try {
                IntPtr psettings;
                CheckError("snd_pcm_hw_params_malloc", snd_pcm_hw_params_malloc(out psettings));
                try {
                    CheckError("snd_pcm_hw_params_any", snd_pcm_hw_params_any(Result, psettings));
                    CheckError("snd_pcm_hw_params_set_access", snd_pcm_hw_params_set_access(Result, psettings, SND_PCM_ACCESS_RW_INTERLEAVED));
                    CheckError("snd_pcm_hw_params_set_format", snd_pcm_hw_params_set_format(Result, psettings, SND_PCM_FORMAT_S16_LE));
                    uint SampleRate_t = (uint)SampleRate;
                    CheckError("snd_pcm_hw_params_set_rate_near", snd_pcm_hw_params_set_rate_near(Result, psettings, ref SampleRate_t, IntPtr.Zero));
                    if (SampleRate_t != SampleRate) {
                        Logger.Log("Recorder.ALSA.OpenDevice: Actual sample rate is " + SampleRate_t.ToString());
                    }
                    SampleRate = (int)SampleRate_t;
                    uint Channels_t = (uint)Channels;
                    CheckError("snd_pcm_hw_params_set_channels", snd_pcm_hw_params_set_channels_near(Result, psettings, ref Channels_t));
                    if(Channels_t < 1 || Channels_t > 2) throw new InvalidOperationException("Channel mode not supported (ALSA selected " + Channels_t.ToString() + ")");
                    if (Channels_t != Channels) {
                        Logger.Log("Recorder.ALSA.OpenDevice: Actual number of channels is " + Channels_t.ToString());
                    }
                    Channels = (int)Channels_t;
                    // Asks for two periods of 1024 frames, a 2048-frame buffer. These two results
                    // are not checked, so the device may keep other sizes.
                    uint Periodsize = 1024;
                    uint Periods = 2;
                    snd_pcm_hw_params_set_periods(Result, psettings, Periods, 0);
                    snd_pcm_hw_params_set_buffer_size(Result, psettings, Periodsize * Periods);
                    CheckError("snd_pcm_hw_params", snd_pcm_hw_params(Result, psettings));
                } finally {
                    snd_pcm_hw_params_free(psettings);
                }
            } catch {
                snd_pcm_close(Result);
                throw;
            }
            return Result;
        }

        /// <summary>
        /// ALSA reports errors as negative return codes; snd_strerror turns the code into text for
        /// the exception.
        /// </summary>
        private void CheckError(string operation, int errnum) {
            if (errnum >= 0) return;
            throw new IOException("Error in " + operation + " " + errnum.ToString() + ": " + Marshal.PtrToStringAnsi(snd_strerror(errnum)));
        }

        private void CaptureSub() {
            // Bytes per frame: for example, 2 channels × 16 bits / 8 = 4, so the buffer holds 1024
            // × 4 = 4096 bytes.
            int blockalign = Channels * BitWidth / 8; // Size of a single frame
            uint FramesWanted = 1024;
            byte[] buffer = new byte[FramesWanted * blockalign];

            // Backdated by a minute so the first overrun report is not held back for the 10-second
            // window.
            DateTime StartTime = DateTime.Now.Subtract(new TimeSpan(0,1,0));
            int underruns = 0;
            while (!closing) {
                // Wait for activation
                Logger.LogA("Recorder.ALSA.CaptureSub Idle");
                while (!Activate) {
                    if (closing) return;
                    Thread.Sleep(200);
                }
                // Open sound device
                Logger.LogA("Recorder.ALSA.CaptureSub Starting capture");
                IntPtr device = IntPtr.Zero;
                bool errored = false;
                try {
                    device = OpenDevice();
                    // Recomputed because OpenDevice may have changed Channels.
                    blockalign = Channels * BitWidth / 8;
                    buffer = new byte[FramesWanted * blockalign];
                    while (Activate && !closing) {
                        int retval;
                        retval=snd_pcm_readi(device, buffer, FramesWanted);
                        if(retval<0)
                        {
                            // The most likely cause for an error in capture is a 
                            // buffer overrun.  cope.
                            underruns++;
                            // Re-prepares the stream after a failed read; its result is not
                            // checked, and the loop simply reads again.
                            snd_pcm_prepare(device);
                        }
                        else if (retval>0)
                        {
                            // Passes the frames read times the frame size, e.g. 1000 frames × 4 =
                            // 4000 bytes. The same buffer is overwritten by the next read.
                            DataRead(buffer, retval*blockalign); 
                        }
                        // Report buffer overruns
                        if(underruns>0)
                        {
                            // Overruns are counted and reported at most once per 10-second window.
                            if(DateTime.Now.Subtract(StartTime).TotalSeconds>10)
                            {
                                Logger.LogA("Recorder.ALSA.CaptureSub Buffer overruns: " + underruns.ToString());
                                StartTime = DateTime.Now;
                                underruns = 0;
                            }
                        }
                    }
                    Logger.LogA("Recorder.ALSA.CaptureSub Stopping capture");
                } catch (Exception e) {
                    Logger.LogA(e);
                    errored = true;
                } finally {
                    // Pending frames are dropped and the handle closed on every exit path, normal
                    // or failed.
                    if (device != IntPtr.Zero) {
                        snd_pcm_drop(device);
                        snd_pcm_close(device);
                    }
                }
                // Add a zero-buffer to end the stream
                if (errored && (device == IntPtr.Zero)) { Array.Clear(buffer, 0, buffer.Length); DataRead(buffer, buffer.Length); }
                // Waits 10 seconds before retrying. closing is not checked during this pause, so
                // the thread can outlive Close's one-second Join.
                if (errored) { Thread.Sleep(10000); }
            }
        }
    }
}
