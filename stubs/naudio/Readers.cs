// Stand-ins for NAudio's AudioFileReader and Mp3FileReader (ACM, msacm32.dll, on Windows): WAV
// through NAudio.Core's WaveFileReader, MP3 decoded by the NLayer package to 16-bit PCM.
using System;
using System.IO;
using NLayer;

namespace NAudio.Wave
{
    public class Mp3FileReader : WaveStream
    {
        private readonly MpegFile _mpeg;
        private float[] _samples = new float[0];

        public Mp3FileReader(Stream inputStream)
        {
            _mpeg = new MpegFile(inputStream);
            if (_mpeg.SampleRate == 0 || _mpeg.Channels == 0) throw new InvalidDataException("no MP3 frames");
            WaveFormat = new WaveFormat(_mpeg.SampleRate, 16, _mpeg.Channels);
        }

        public Mp3FileReader(string mp3FileName) : this(File.OpenRead(mp3FileName))
        {
        }

        public override WaveFormat WaveFormat { get; }

        public override long Length => _mpeg.Length / sizeof(float) * 2;

        public override long Position
        {
            get => _mpeg.Position / sizeof(float) * 2;
            set => _mpeg.Position = value / 2 * sizeof(float);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var wanted = count / 2;
            if (_samples.Length < wanted) _samples = new float[wanted];
            var read = _mpeg.ReadSamples(_samples, 0, wanted);
            for (var i = 0; i < read; i++)
            {
                var sample = (short)(Math.Max(-1f, Math.Min(1f, _samples[i])) * short.MaxValue);
                buffer[offset + 2 * i] = (byte)sample;
                buffer[offset + 2 * i + 1] = (byte)(sample >> 8);
            }
            return read * 2;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _mpeg.Dispose();
            base.Dispose(disposing);
        }
    }

    public class AudioFileReader : WaveStream
    {
        private readonly WaveStream _reader;

        public AudioFileReader(string fileName)
        {
            // Any extension other than .mp3 is opened as WAV here; NAudio's AudioFileReader also
            // reads AIFF and hands other file types to Media Foundation.
            _reader = Path.GetExtension(fileName).Equals(".mp3", StringComparison.OrdinalIgnoreCase)
                ? new Mp3FileReader(fileName)
                : (WaveStream)new WaveFileReader(fileName);
        }

        /// <summary>
        /// Passes on the inner reader's format, such as 16-bit PCM for MP3, whereas NAudio's
        /// AudioFileReader converts its audio to 32-bit IEEE float.
        /// </summary>
        public override WaveFormat WaveFormat => _reader.WaveFormat;
        public override long Length => _reader.Length;

        public override long Position
        {
            get => _reader.Position;
            set => _reader.Position = value;
        }

        public override int Read(byte[] buffer, int offset, int count) => _reader.Read(buffer, offset, count);

        protected override void Dispose(bool disposing)
        {
            if (disposing) _reader.Dispose();
            base.Dispose(disposing);
        }
    }
}
