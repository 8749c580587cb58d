// Stand-in for NAudio's WaveIn (winmm.dll on Windows): captures from the capture endpoint, whose
// sound is the WAV file named by HC_SOUND_IN (converted to the recorder's rate and channels, and
// scaled by the endpoint's volume and mute), else silence, delivered every 100 ms.
using System;
using System.IO;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave
{
    public struct WaveInCapabilities
    {
        public int Channels { get; internal set; }
    }

    public class WaveIn : IDisposable
    {
        private Thread _thread;
        private volatile bool _recording;

        public int DeviceNumber { get; set; }
        public WaveFormat WaveFormat { get; set; } = new WaveFormat(8000, 16, 1);

        public event EventHandler<WaveInEventArgs> DataAvailable;
        public event EventHandler<StoppedEventArgs> RecordingStopped;

        public static WaveInCapabilities GetCapabilities(int device)
        {
            // Only device 0 exists, and any other number throws ArgumentOutOfRangeException;
            // NAudio's WaveIn reports a bad device number through an MmException from
            // waveInGetDevCaps.
            if (device != 0) throw new ArgumentOutOfRangeException(nameof(device));
            return new WaveInCapabilities
                { Channels = MMDeviceEnumerator.Capture.AudioEndpointVolume.Channels.Count };
        }

        public void StartRecording()
        {
            if (_recording) throw new InvalidOperationException("Already recording");
            _recording = true;
            _thread = new Thread(Capture) { IsBackground = true };
            _thread.Start();
        }

        public void Dispose()
        {
            _recording = false;
            if (_thread != null && _thread != Thread.CurrentThread) _thread.Join();
        }

        private void Capture()
        {
            Exception error = null;
            var file = Environment.GetEnvironmentVariable("HC_SOUND_IN");
            try
            {
                using (var reader = File.Exists(file) ? new WaveFileReader(file) : null)
                {
                    var source = reader == null ? null : new SampleToWaveProvider16(new EndpointSampleProvider(
                        Convert(PlainWaveProvider.Samples(reader)), MMDeviceEnumerator.Capture.AudioEndpointVolume, () => 1f));
                    var buffer = new byte[WaveFormat.AverageBytesPerSecond / 10 / WaveFormat.BlockAlign * WaveFormat.BlockAlign];
                    while (_recording)
                    {
                        Thread.Sleep(100);
                        Array.Clear(buffer, 0, buffer.Length);
                        source?.Read(buffer, 0, buffer.Length);
                        DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
                    }
                }
            }
            catch (Exception e)
            {
                error = e;
            }

            RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
        }

        /// <summary>The samples at the recorder's rate and number of channels.</summary>
        private ISampleProvider Convert(ISampleProvider samples)
        {
            if (samples.WaveFormat.SampleRate != WaveFormat.SampleRate)
                samples = new WdlResamplingSampleProvider(samples, WaveFormat.SampleRate);
            if (samples.WaveFormat.Channels == 1 && WaveFormat.Channels == 2) return new MonoToStereoSampleProvider(samples);
            if (samples.WaveFormat.Channels == 2 && WaveFormat.Channels == 1) return new StereoToMonoSampleProvider(samples);
            return samples;
        }
    }
}
