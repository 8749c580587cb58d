// Stand-in for NAudio's DirectSoundOut (dsound.dll on Windows): renders the provider's audio at
// its own pace, scaled by the render endpoint's master volume, mute and channel levels and by this
// process's session, into a 16-bit WAV file in the folder named by HC_SOUND_OUT (else hc_sound in
// the temp folder).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave
{
    public class DirectSoundDeviceInfo
    {
        public Guid Guid { get; set; }
        public string ModuleName { get; set; }
    }

    public class DirectSoundOut : IDisposable
    {
        private static readonly Guid RenderGuid = new Guid("8a3f1d1e-27c4-4b8e-9b0c-5d6e7f801234");
        private static int _fileNumber;

        private readonly object _lock = new object();
        private IWaveProvider _provider;
        private string _outputFile;
        private Thread _thread;
        private volatile PlaybackState _state = PlaybackState.Stopped;

        public DirectSoundOut(Guid device)
        {
            if (device != RenderGuid && device != Guid.Empty) throw new ArgumentException("no such device " + device);
        }

        /// <summary>
        /// Lists exactly one device, with just Guid and ModuleName set; NAudio enumerates every
        /// DirectSound device the system reports, including the primary sound driver.
        /// </summary>
        public static IEnumerable<DirectSoundDeviceInfo> Devices => new[]
        {
            new DirectSoundDeviceInfo { Guid = RenderGuid, ModuleName = MMDeviceEnumerator.Render.ID }
        };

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
                Directory.CreateDirectory(MMDeviceEnumerator.Folder);
                _outputFile = Path.Combine(MMDeviceEnumerator.Folder,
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
                var output = new SampleToWaveProvider16(new EndpointSampleProvider(PlainWaveProvider.Samples(_provider),
                    MMDeviceEnumerator.Render.AudioEndpointVolume, () =>
                    {
                        var state = session.Read();
                        return state.Mute ? 0f : state.Volume;
                    }));
                var format = output.WaveFormat;
                var buffer = new byte[Math.Max(format.BlockAlign, format.AverageBytesPerSecond / 10 / format.BlockAlign * format.BlockAlign)];
                var clock = Stopwatch.StartNew();
                long written = 0;
                using (var writer = new WaveFileWriter(_outputFile, format))
                    while (_state != PlaybackState.Stopped)
                    {
                        if (_state == PlaybackState.Paused)
                        {
                            Thread.Sleep(10);
                            clock.Restart();
                            written = 0;
                            continue;
                        }

                        var read = output.Read(buffer, 0, buffer.Length);
                        if (read <= 0) break;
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
    }

    /// <summary>
    /// The source as an endpoint passes it on: scaled by the master volume (nothing while muted), by
    /// each channel's level and by a further gain, all read anew for each block.
    /// </summary>
    internal class EndpointSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly AudioEndpointVolume _endpoint;
        private readonly Func<float> _gain;

        public EndpointSampleProvider(ISampleProvider source, AudioEndpointVolume endpoint, Func<float> gain)
        {
            _source = source;
            _endpoint = endpoint;
            _gain = gain;
        }

        public WaveFormat WaveFormat => _source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            var read = _source.Read(buffer, offset, count);
            var gain = _endpoint.Mute ? 0f : _endpoint.MasterVolumeLevelScalar * _gain();
            var channels = WaveFormat.Channels;
            var levels = new float[channels];
            for (var c = 0; c < channels; c++)
                levels[c] = gain * (c < _endpoint.Channels.Count ? _endpoint.Channels[c].VolumeLevelScalar : 1f);
            for (var i = 0; i < read; i++) buffer[offset + i] *= levels[i % channels];
            return read;
        }
    }

    /// <summary>
    /// The provider's audio as samples: a WAVE_FORMAT_EXTENSIBLE format is read as the plain PCM or
    /// IEEE float one that its sub-format names, which NAudio.Core's converters take.
    /// </summary>
    internal class PlainWaveProvider : IWaveProvider
    {
        private readonly IWaveProvider _source;

        private PlainWaveProvider(IWaveProvider source, WaveFormat format)
        {
            _source = source;
            WaveFormat = format;
        }

        public WaveFormat WaveFormat { get; }

        public int Read(byte[] buffer, int offset, int count) => _source.Read(buffer, offset, count);

        public static ISampleProvider Samples(IWaveProvider source)
        {
            var format = source.WaveFormat;
            if (format.Encoding == WaveFormatEncoding.Extensible && format is WaveFormatExtraData extra)
                source = new PlainWaveProvider(source, extra.ExtraData[6] == 3
                    ? WaveFormat.CreateIeeeFloatWaveFormat(format.SampleRate, format.Channels)
                    : new WaveFormat(format.SampleRate, format.BitsPerSample, format.Channels));
            return source.ToSampleProvider();
        }
    }
}
