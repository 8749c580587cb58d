// Stand-in for NAudio's WaveIn (winmm.dll on Windows): captures from the capture endpoint, whose
// sound is the data of the WAV file named by HC_SOUND_IN, else silence, delivered every 100 ms.
using System;
using System.IO;
using System.Threading;
using NAudio.CoreAudioApi;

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

        public void StopRecording() => _recording = false;

        public void Dispose()
        {
            StopRecording();
            if (_thread != null && _thread != Thread.CurrentThread) _thread.Join();
        }

        private void Capture()
        {
            Exception error = null;
            var file = Environment.GetEnvironmentVariable("HC_SOUND_IN");
            try
            {
                using (var source = File.Exists(file) ? new WaveFileReader(file) : null)
                {
                    var buffer = new byte[WaveFormat.AverageBytesPerSecond / 10 / WaveFormat.BlockAlign * WaveFormat.BlockAlign];
                    while (_recording)
                    {
                        Thread.Sleep(100);
                        Array.Clear(buffer, 0, buffer.Length);
                        var read = source?.Read(buffer, 0, buffer.Length) ?? 0;
                        if (MMDeviceEnumerator.Capture.AudioEndpointVolume.Mute) Array.Clear(buffer, 0, read);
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
    }
}
