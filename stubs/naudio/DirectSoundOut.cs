// Stand-in for NAudio's DirectSoundOut (dsound.dll on Windows): renders the provider's audio at
// its own pace, scaled by the render endpoint's master volume and mute and by this process's
// session, into a WAV file in the folder named by HC_SOUND_OUT (else hc_sound in the temp folder).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NAudio.CoreAudioApi;

namespace NAudio.Wave
{
    public class DirectSoundDeviceInfo
    {
        public Guid Guid { get; set; }
        public string Description { get; set; }
        public string ModuleName { get; set; }
    }

    public class DirectSoundOut : IDisposable
    {
        private static readonly Guid RenderGuid = new Guid("8a3f1d1e-27c4-4b8e-9b0c-5d6e7f801234");
        private static int _fileNumber;

        private readonly object _lock = new object();
        private IWaveProvider _provider;
        private Thread _thread;
        private volatile PlaybackState _state = PlaybackState.Stopped;

        public DirectSoundOut(Guid device)
        {
            if (device != RenderGuid && device != Guid.Empty) throw new ArgumentException("no such device " + device);
        }

        public static IEnumerable<DirectSoundDeviceInfo> Devices => new[]
        {
            new DirectSoundDeviceInfo
            {
                Guid = RenderGuid, Description = MMDeviceEnumerator.Render.FriendlyName,
                ModuleName = MMDeviceEnumerator.Render.ID
            }
        };

        /// <summary>The folder the output files go to.</summary>
        public static string OutputFolder =>
            Environment.GetEnvironmentVariable("HC_SOUND_OUT") ?? Path.Combine(Path.GetTempPath(), "hc_sound");

        /// <summary>The file the last playback wrote.</summary>
        public string OutputFile { get; private set; }

        public PlaybackState PlaybackState => _state;

        public event EventHandler<StoppedEventArgs> PlaybackStopped;

        public void Init(IWaveProvider waveProvider) => _provider = waveProvider;

        public void Play()
        {
            lock (_lock)
            {
                if (_state == PlaybackState.Playing) return;
                var resume = _state == PlaybackState.Paused;
                _state = PlaybackState.Playing;
                if (resume) return;
                Directory.CreateDirectory(OutputFolder);
                OutputFile = Path.Combine(OutputFolder,
                    $"output-{Process.GetCurrentProcess().Id}-{Interlocked.Increment(ref _fileNumber):D4}.wav");
                _thread = new Thread(Render) { IsBackground = true };
                _thread.Start();
            }
        }

        public void Pause()
        {
            lock (_lock)
                if (_state == PlaybackState.Playing) _state = PlaybackState.Paused;
        }

        public void Stop()
        {
            lock (_lock) _state = PlaybackState.Stopped;
        }

        public void Dispose() => Stop();

        private void Render()
        {
            Exception error = null;
            var session = MMDeviceEnumerator.Render.AudioSessionManager.Session(Process.GetCurrentProcess().Id);
            session.Playing = true;
            try
            {
                var format = _provider.WaveFormat;
                var buffer = new byte[Math.Max(format.BlockAlign, format.AverageBytesPerSecond / 10 / format.BlockAlign * format.BlockAlign)];
                var clock = Stopwatch.StartNew();
                long written = 0;
                using (var writer = new WaveFileWriter(OutputFile, format))
                    while (_state != PlaybackState.Stopped)
                    {
                        if (_state == PlaybackState.Paused)
                        {
                            Thread.Sleep(10);
                            clock.Restart();
                            written = 0;
                            continue;
                        }

                        var read = _provider.Read(buffer, 0, buffer.Length);
                        if (read <= 0) break;
                        Scale(buffer, read, format, session.SimpleAudioVolume);
                        writer.Write(buffer, 0, read);
                        written += read;
                        var ahead = written * 1000 / format.AverageBytesPerSecond - clock.ElapsedMilliseconds;
                        if (ahead > 0) Thread.Sleep((int)ahead);
                    }
            }
            catch (Exception e)
            {
                error = e;
            }

            _state = PlaybackState.Stopped;
            PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
        }

        private static void Scale(byte[] buffer, int count, WaveFormat format, SimpleAudioVolume app)
        {
            var endpoint = MMDeviceEnumerator.Render.AudioEndpointVolume;
            var gain = endpoint.Mute || app.Mute ? 0f : endpoint.MasterVolumeLevelScalar * app.Volume;
            if (gain >= 1f) return;
            if (format.Encoding == WaveFormatEncoding.IeeeFloat)
                for (var i = 0; i + 4 <= count; i += 4)
                    BitConverter.GetBytes(BitConverter.ToSingle(buffer, i) * gain).CopyTo(buffer, i);
            else if (format.BitsPerSample == 16)
                for (var i = 0; i + 2 <= count; i += 2)
                    BitConverter.GetBytes((short)(BitConverter.ToInt16(buffer, i) * gain)).CopyTo(buffer, i);
        }
    }
}
