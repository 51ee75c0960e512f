/*
 * Wraps the native LAME MP3 library as an AudioEncoder that turns 16-bit PCM blocks into MP3 data
 * and passes each encoded chunk to SendData. Configure builds a mono 44.1 kHz encoder.
 * ProcessAudioBlock compares each block's channel count and sample rate with the last
 * configuration, and rebuilds the encoder through ConfigureEncoder when they differ. A rebuild
 * flushes and disposes the old native handle before creating a new one. One lock object keeps
 * encoding, reconfiguration and Close from touching the handle at the same time.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace URadioServer
{
    internal class LameLibAudioEncoder : AudioEncoder
    {
        /// <summary>
        /// The shared object is resolved when an entry point is first called, so the encoder only
        /// works where this library can be loaded; IsAvailable probes for it.
        /// </summary>
        private const string lib = "libmp3lame.so.0";
        private const CallingConvention cc = CallingConvention.Cdecl;

        [DllImport(lib, CallingConvention = cc)]
        private static extern SafeLameHandle lame_init();
        [DllImport(lib, CallingConvention = cc)]
        private static extern int lame_set_in_samplerate(SafeLameHandle handle, int rate);
        [DllImport(lib, CallingConvention = cc)]
        private static extern int lame_set_quality(SafeLameHandle handle, int quality);
        [DllImport(lib, CallingConvention = cc)]
        private static extern int lame_encode_flush(SafeLameHandle handle, [Out] byte[] mp3buf, int size);

        // Cbr/Abr/Vbr
        private enum lame_vbr_mode { vbr_off = 0, vbr_mt = 1, vbr_rh = 2, vbr_abr = 3, vbr_mtrh = 4 };
        [DllImport(lib, CallingConvention = cc)]
        private static extern int lame_set_VBR(SafeLameHandle handle, lame_vbr_mode mode);
        [DllImport(lib, CallingConvention = cc)]
        private static extern int lame_set_brate(SafeLameHandle handle, int bitrate);                           // Abr and Cbr
        [DllImport(lib, CallingConvention = cc)]
        private static extern int lame_set_VBR_mean_bitrate_kbps(SafeLameHandle handle, int bitrate);           // Abr
        [DllImport(lib, CallingConvention = cc)]
        private static extern int lame_set_VBR_min_bitrate_kbps(SafeLameHandle handle, int bitrate);
        [DllImport(lib, CallingConvention = cc)]
        private static extern int lame_set_VBR_max_bitrate_kbps(SafeLameHandle handle, int bitrate);
        [DllImport(lib, CallingConvention = cc)]
        private static extern int lame_set_VBR_q(SafeLameHandle handle, int quality);                           // Vbr
        [DllImport(lib, CallingConvention = cc)]
        private static extern int lame_set_lowpassfreq(SafeLameHandle handle, int freq);
        [DllImport(lib, CallingConvention = cc)]
        private static extern int lame_set_lowpasswidth(SafeLameHandle handle, int width);
        [DllImport(lib, CallingConvention = cc)]
        private static extern int lame_set_out_samplerate(SafeLameHandle handle, int rate);
        [DllImport(lib, CallingConvention = cc)]
        private static extern int lame_set_mode(SafeLameHandle handle, int mode);
        [DllImport(lib, CallingConvention = cc)]
        private static extern int lame_set_num_channels(SafeLameHandle handle, int channels);

        // encode
        [DllImport(lib, CallingConvention = cc)]
        private static extern int lame_encode_buffer_interleaved(SafeLameHandle handle, byte[] pcm, int num_samples, [Out] byte[] mp3buf, int mp3buf_size);
        [DllImport(lib, CallingConvention = cc)]
        private static extern int lame_encode_buffer(SafeLameHandle handle, byte[] buffer_l, byte[] buffer_r, int nsamples, [Out] byte[] mp3buf, int mp3buf_size);

        [DllImport(lib, CallingConvention = cc)]
        private static extern int lame_close(IntPtr handle);


        [DllImport(lib, CallingConvention = cc)]
        private static extern int lame_init_params(SafeLameHandle handle);

        /// <summary>
        /// Native encoder state: null before Configure and after Close, replaced on every
        /// reconfiguration, and read or written only while holding monitor.
        /// </summary>
        private SafeLameHandle encoder;
        /// <summary>
        /// Serializes access to encoder between the audio path, reconfiguration and Close.
        /// </summary>
        private object monitor = new object();

        public static bool IsAvailable
        {
            // Returns true only on Unix where lame_init can actually be called; the bare catch
            // turns a missing library or entry point into false, and the probe handle is disposed
            // at once so its encoder is closed.
            get
            {
                if (Environment.OSVersion.Platform != PlatformID.Unix)
                    return false;
                try
                {
                    using (lame_init())
                    { }
                    return true;
                }
                catch { }
                return false;
            }
        }

        public LameLibAudioEncoder()
        {         
        }

        public override void Configure(AudioProcessor Processor)
        {
            base.Configure(Processor);
            // Starts from a 16-bit, 44100 Hz, single-channel input; the first block in any other
            // format triggers a rebuild in ProcessAudioBlock.
            ConfigureEncoder(16, 44100, 1);
        }
        /// <summary>
        /// NewSampleRate and NumChannels describe the incoming PCM, while bitrate, quality,
        /// lowpass, output rate and channel mode come from the Quality, BitrateMode, Bitrate,
        /// MaxBitrate, VBRQuality, LowPass, LowPassWidth, SampleRate and Channels members.
        /// </summary>
        private void ConfigureEncoder(int BitWidth, int NewSampleRate, int NumChannels)
        {
            if (LogEntry != null)
                LogEntry(this, new LogEntryEventArgs(string.Format("AudioEncoder: Reconfiguring liblame: sri={0} q={1} vbr={2} br={3} maxbr={4} vbrq={5} lp={6} lpw={7} sro={8}, c={9} cm={10}",
                    NewSampleRate, Quality, BitrateMode, Bitrate, MaxBitrate, VBRQuality, LowPass, LowPassWidth, SampleRate, NumChannels, Channels)));

         
            lock (monitor)
            {
                // A previous encoder is flushed so the frames it still buffers reach SendData
                // before its handle is closed; a closed or invalid handle is disposed without
                // flushing.
                if (encoder != null)
                {
                    if (!encoder.IsClosed && !encoder.IsInvalid)
                    {
                        byte[] outp = new byte[7200];
                        int outLength = lame_encode_flush(encoder, outp, outp.Length);
                        if (outLength > 0)
                            SendData(outp, outLength);
                    }
                    encoder.Dispose();
                }

                // The new handle is created and fully set up inside the lock, so ProcessAudioBlock
                // never encodes with a half-configured encoder.
                encoder = lame_init();
                lame_set_in_samplerate(encoder, NewSampleRate);
                lame_set_quality(encoder, Quality);

                // Each mode sets LAME's VBR mode and then the bitrate field that mode uses: CBR a
                // fixed bitrate, ABR a mean bitrate, both VBR variants a maximum bitrate plus VBR
                // quality. Any other BitrateMode leaves LAME's defaults in place.
                if (BitrateMode == BitrateModes.CBR)
                {
                    lame_set_VBR(encoder, lame_vbr_mode.vbr_off);
                    lame_set_brate(encoder, Bitrate);
                }
                else if (BitrateMode == BitrateModes.ABR)
                {
                    lame_set_VBR(encoder, lame_vbr_mode.vbr_abr);
                    lame_set_VBR_mean_bitrate_kbps(encoder, Bitrate);
                }
                else if (BitrateMode == BitrateModes.VBR)
                {
                    lame_set_VBR(encoder, lame_vbr_mode.vbr_rh);
                    lame_set_VBR_max_bitrate_kbps(encoder, MaxBitrate);
                    lame_set_VBR_q(encoder, VBRQuality);
                }
                else if (BitrateMode == BitrateModes.VBR_NEW)
                {
                    lame_set_VBR(encoder, lame_vbr_mode.vbr_mtrh);
                    lame_set_VBR_max_bitrate_kbps(encoder, MaxBitrate);
                    lame_set_VBR_q(encoder, VBRQuality);
                }

                // Zero or negative settings skip the call and leave LAME's own choice of lowpass,
                // lowpass width and output rate.
                if (LowPass > 0)
                    lame_set_lowpassfreq(encoder, LowPass);
                if (LowPassWidth > 0)
                    lame_set_lowpasswidth(encoder, LowPassWidth);
                if (SampleRate > 0)
                    lame_set_out_samplerate(encoder, SampleRate);

                lame_set_num_channels(encoder, NumChannels);

                // One input channel always encodes as mono; two follow the Channels setting, where
                // anything other than Mono or Stereo gives joint stereo.
                switch (NumChannels)
                {
                    case 1:
                        lame_set_mode(encoder, 3);	// mono
                        break;
                    case 2:
                        switch (Channels)
                        {
                            case ChannelModes.Mono:
                                lame_set_mode(encoder, 3);	// mono
                                break;
                            case ChannelModes.Stereo:
                                lame_set_mode(encoder, 0);	// stereo
                                break;
                            default:
                                lame_set_mode(encoder, 1);	// joint stereo
                                break;
                        }
                        break;
                    default:
                        // Thrown after the new handle has replaced the old one but before
                        // AudioChannels and AudioSampleRate are updated, so the next block in the
                        // same format attempts the rebuild again.
                        throw new NotSupportedException("Invalid number of channels (Audio.Channels setting): " + NumChannels.ToString());
                }
                // Has to come after all setters; LAME applies the parameters chosen above at this
                // call.
                lame_init_params(encoder);
            }

            // Recorded only after a completed rebuild, so ProcessAudioBlock's format check matches
            // on the following blocks.
            AudioChannels = NumChannels;
            AudioSampleRate = NewSampleRate;
   
        }

        /// <summary>
        /// Disposes the handle under the lock and clears the field, so later ProcessAudioBlock
        /// calls find no encoder and send nothing; no flush is done here.
        /// </summary>
        public override void Close()
        {
            lock (monitor)
            {
                if (encoder != null)
                    encoder.Dispose();
                encoder = null;
            }
            
            base.Close();
        }

        /// <summary>
        /// Lets the interop layer return lame_init's pointer as a handle object that closes the
        /// native encoder once, when disposed or finalized.
        /// </summary>
        private class SafeLameHandle : SafeHandle
        {
            public SafeLameHandle() : base(IntPtr.Zero, true) { }
            /// <summary>
            /// A zero pointer from lame_init counts as invalid, and the runtime skips ReleaseHandle
            /// for invalid handles.
            /// </summary>
            public override bool IsInvalid { get { return handle == IntPtr.Zero; } }

            protected override bool ReleaseHandle()
            {
                // Returns true whatever lame_close reports, so release is never signalled as
                // failed.
                LameLibAudioEncoder.lame_close(this.handle);
                return true;
            }
        }

        /// <summary>
        /// Input format the current encoder was built for; both are 0 until ConfigureEncoder first
        /// runs.
        /// </summary>
        private int AudioChannels = 0;
        private int AudioSampleRate = 0;

        /// <summary>
        /// data holds length bytes of 16-bit PCM, interleaved when realChannels is 2.
        /// </summary>
        public override void ProcessAudioBlock(byte[] data, int length, int realChannels, int sampleRate)
        {
            try
            {
                // This check runs outside the lock; ConfigureEncoder takes the lock itself for the
                // rebuild.
                if (AudioChannels != realChannels || AudioSampleRate != sampleRate)
                {
                    if (LogEntry != null)
                        LogEntry(this, new LogEntryEventArgs("AudioEncoder: input stream changed, reconfiguring encoder"));
                    ConfigureEncoder(16, sampleRate, realChannels);
                }

                lock (monitor)
                {
                    if (encoder != null && !encoder.IsInvalid && !encoder.IsClosed)
                    {
                        // upRate is the larger of the configured output rate and the input rate,
                        // so the buffer grows when LAME upsamples.
                        int upRate = Math.Max(SampleRate, sampleRate);

                        // Allows 1.25 bytes per 16-bit sample, scaled by upRate over the input
                        // rate, plus 7200 bytes. Example: 4096 bytes at 44100 Hz with SampleRate 0
                        // gives 1.25 * 2048 = 2560, so 9760 bytes; with SampleRate 48000 the 2560
                        // becomes 2787.
                        byte[] outp = new byte[(int)(Math.Ceiling(1.25 * length / 2 * upRate / Math.Min(sampleRate, upRate))) + 7200];
                        int outLength;
                        // Stereo goes to the interleaved call; otherwise the same array is passed
                        // as both left and right buffer.
                        if (realChannels == 2)
                        {
                            // The count is samples per channel: 4096 stereo bytes hold 2048 16-bit
                            // values, 1024 per channel.
                            outLength = lame_encode_buffer_interleaved(encoder, data, length / 2 / realChannels, outp, outp.Length);
                        }
                        else
                            outLength = lame_encode_buffer(encoder, data, data, length / 2 / realChannels, outp, outp.Length);
                        // Zero is a normal result when LAME holds the samples for a later frame;
                        // negative values are LAME error codes and are only logged.
                        if (outLength >= 0)
                            SendData(outp, outLength);
                        else if (LogEntry != null)
                            LogEntry(this, new LogEntryEventArgs("AudioEncoder: liblame encode error: " + outLength.ToString()));
                    }
                }
            }
            catch (IOException)
            {
                // An IOException drops this block after logging; other exceptions reach the
                // caller.
                if (LogEntry != null)
                    LogEntry(this, new LogEntryEventArgs("AudioEncoder: IOException in ProcessAudioBlock"));
            }
        }
    }
}
