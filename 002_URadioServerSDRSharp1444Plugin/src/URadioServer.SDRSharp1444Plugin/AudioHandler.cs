/*
 * Converts SDR# filtered audio into 16-bit little-endian PCM for the recorder. The stream hook
 * calls Process with float samples, and each sample is scaled by the volume, clamped and packed
 * into a byte array. That array is queued to a WorkQueue whose callback passes it to DataRead,
 * then parks it for reuse by the next Process call.
 */
using System;
using System.Threading;
using SDRSharp.Radio;
using UCIS.Util;

namespace URadioServer.SDRSharp1444Plugin
{
    internal class AudioHandler : AudioRecorder, IRealProcessor
    {
        private byte[] bytesbuffer;
        private WorkQueue<byte[]> dataqueue;

        bool IBaseProcessor.Enabled
        {
            get
            {
                return Activate;
            }
            set
            {

            }
        }
        double IStreamProcessor.SampleRate
        {
            set
            {
                SampleRate = (int)value;
            }
        }
        
        private float volume = 100000.0f;
        public AudioHandler()
        {
            Channels = 2;
            dataqueue = new WorkQueue<byte[]>(DataRead);
        }
        public override void Close()
        {
            bytesbuffer = null;
        }
        private void DataRead(byte[] bytes)
        {
            DataRead(bytes, bytes.Length);
            bytesbuffer = bytes;
        }
        unsafe void IRealProcessor.Process(float* buffer, int length)
        {
            float vol = volume * 32767;
            // Takes the parked buffer and leaves null, so only one caller holds it. A size
            // mismatch allocates a new one; for example, 1024 samples need 2048 bytes.
            byte[] bytes = Interlocked.Exchange(ref bytesbuffer, null);
            if (bytes == null || bytes.Length != length * 2)
                bytes = new byte[length * 2];
            for (int q = 0; q < length; q++)
            {
                short s = (short)Math.Min(Math.Max(buffer[q] * vol, short.MinValue), short.MaxValue);
                bytes[q * 2 + 0] = (byte)s;
                bytes[q * 2 + 1] = (byte)(s >> 8);
            }
            dataqueue.Enqueue(bytes);
        }
        public void SetVolume(int value)
        {
            volume = value * 1000;
        }
    }
}
