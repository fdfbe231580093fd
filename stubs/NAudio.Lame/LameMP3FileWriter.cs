// Stand-in for NAudio.Lame's LameMP3FileWriter (the package is not served): a Stream that takes
// PCM (16-bit) or IEEE float (32-bit) samples, mono or stereo, and writes them to an MP3 file
// through libmp3lame (Debian's libmp3lame0). Disposing it flushes the encoder and closes the file.
using System;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.Lame
{
    public class LameMP3FileWriter : Stream
    {
        private const string Lame = "libmp3lame.so.0";

        [DllImport(Lame)] private static extern IntPtr lame_init();
        [DllImport(Lame)] private static extern int lame_set_in_samplerate(IntPtr gfp, int rate);
        [DllImport(Lame)] private static extern int lame_set_num_channels(IntPtr gfp, int channels);
        [DllImport(Lame)] private static extern int lame_set_brate(IntPtr gfp, int kbps);
        [DllImport(Lame)] private static extern int lame_init_params(IntPtr gfp);
        [DllImport(Lame)] private static extern int lame_encode_buffer(IntPtr gfp, short[] left, short[] right, int samples, byte[] mp3, int mp3Size);
        [DllImport(Lame)] private static extern int lame_encode_buffer_interleaved(IntPtr gfp, short[] pcm, int samplesPerChannel, byte[] mp3, int mp3Size);
        [DllImport(Lame)] private static extern int lame_encode_buffer_ieee_float(IntPtr gfp, float[] left, float[] right, int samples, byte[] mp3, int mp3Size);
        [DllImport(Lame)] private static extern int lame_encode_buffer_interleaved_ieee_float(IntPtr gfp, float[] pcm, int samplesPerChannel, byte[] mp3, int mp3Size);
        [DllImport(Lame)] private static extern int lame_encode_flush(IntPtr gfp, byte[] mp3, int mp3Size);
        [DllImport(Lame)] private static extern int lame_close(IntPtr gfp);

        private readonly WaveFormat _format;
        private readonly Stream _output;
        private IntPtr _lame;
        // Bytes of a frame that a Write left unfinished; they go before the next Write's bytes.
        private byte[] _pending = Array.Empty<byte>();

        public LameMP3FileWriter(string outFileName, WaveFormat format, int bitRate)
        {
            var isPcm16 = format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 16;
            var isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32;
            if (!(isPcm16 || isFloat) || format.Channels < 1 || format.Channels > 2)
            {
                throw new ArgumentException("Only 16-bit PCM or 32-bit IEEE float, mono or stereo, can be encoded", nameof(format));
            }

            _format = format;
            _lame = lame_init();
            if (_lame == IntPtr.Zero)
            {
                throw new InvalidOperationException("lame_init failed");
            }

            lame_set_in_samplerate(_lame, format.SampleRate);
            lame_set_num_channels(_lame, format.Channels);
            lame_set_brate(_lame, bitRate);
            if (lame_init_params(_lame) < 0)
            {
                lame_close(_lame);
                _lame = IntPtr.Zero;
                throw new ArgumentException($"LAME refused {format} at {bitRate} kbps");
            }

            _output = File.Create(outFileName);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count)
        {
            var data = new byte[_pending.Length + count];
            Buffer.BlockCopy(_pending, 0, data, 0, _pending.Length);
            Buffer.BlockCopy(buffer, offset, data, _pending.Length, count);

            var whole = data.Length - data.Length % _format.BlockAlign;
            _pending = data[whole..];
            var samplesPerChannel = whole / _format.BlockAlign;
            if (samplesPerChannel == 0)
            {
                return;
            }

            var mp3 = new byte[samplesPerChannel * 5 / 4 + 7200];
            int written;
            if (_format.Encoding == WaveFormatEncoding.IeeeFloat)
            {
                var samples = new float[whole / 4];
                Buffer.BlockCopy(data, 0, samples, 0, whole);
                written = _format.Channels == 2
                    ? lame_encode_buffer_interleaved_ieee_float(_lame, samples, samplesPerChannel, mp3, mp3.Length)
                    : lame_encode_buffer_ieee_float(_lame, samples, samples, samplesPerChannel, mp3, mp3.Length);
            }
            else
            {
                var samples = new short[whole / 2];
                Buffer.BlockCopy(data, 0, samples, 0, whole);
                written = _format.Channels == 2
                    ? lame_encode_buffer_interleaved(_lame, samples, samplesPerChannel, mp3, mp3.Length)
                    : lame_encode_buffer(_lame, samples, samples, samplesPerChannel, mp3, mp3.Length);
            }

            if (written < 0)
            {
                throw new IOException($"LAME encoding failed ({written})");
            }

            _output.Write(mp3, 0, written);
        }

        public override void Flush()
        {
            _output.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            if (_lame != IntPtr.Zero)
            {
                try
                {
                    var mp3 = new byte[7200];
                    var written = lame_encode_flush(_lame, mp3, mp3.Length);
                    if (written > 0)
                    {
                        _output.Write(mp3, 0, written);
                    }
                }
                finally
                {
                    lame_close(_lame);
                    _lame = IntPtr.Zero;
                    _output.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
