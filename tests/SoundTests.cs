using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using hc_SoundPlayer;
using hc_SoundPlayer.Device;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Xunit;

namespace tests
{
    [Collection("sound")]
    public class SoundTests : IDisposable
    {
        private static readonly string Mp3 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "tone.mp3");
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "hcsound" + Guid.NewGuid().ToString("N"));
        private readonly SoundPlayer _player;

        public SoundTests()
        {
            Environment.SetEnvironmentVariable("HC_SOUND_OUT", _folder);
            _player = new SoundPlayer();
        }

        public void Dispose()
        {
            _player.Stop();
            _player.RestoreAudioDeviceState();
        }

        /// <summary>A 16-bit stereo 44.1 kHz sine of the given length, at amplitude 0.5.</summary>
        private static string Tone(double seconds)
        {
            var path = Path.GetTempFileName() + ".wav";
            using (var writer = new WaveFileWriter(path, new WaveFormat(44100, 2)))
                for (var i = 0; i < 44100 * seconds; i++)
                {
                    var sample = (short)(Math.Sin(i * 2 * Math.PI * 440 / 44100) * short.MaxValue / 2);
                    writer.WriteSample(sample / (float)short.MaxValue);
                    writer.WriteSample(sample / (float)short.MaxValue);
                }
            return path;
        }

        private double[] Outputs() => Directory.GetFiles(_folder).OrderBy(f => f)
            .Select(f => { using (var r = new WaveFileReader(f)) return r.TotalTime.TotalSeconds; }).ToArray();

        private static float Peak(string file)
        {
            using (var reader = new WaveFileReader(file))
            {
                var bytes = new byte[reader.Length];
                reader.Read(bytes, 0, bytes.Length);
                var peak = 0;
                for (var i = 0; i + 1 < bytes.Length; i += 2) peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(bytes, i)));
                return peak / (float)short.MaxValue;
            }
        }

        private static bool WaitFor(Func<bool> condition, int ms = 5000)
        {
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.ElapsedMilliseconds < ms) Thread.Sleep(20);
            return condition();
        }

        [Fact]
        public void S1_PlaysAWavFileForThePlaytimeAtTheVolume()
        {
            var progress = 0;
            _player.Progress += (s, e) => progress++;

            Assert.Equal("Play: memory index :0", _player.Play(Tone(2), 1, 50));
            Assert.Equal(1, SoundPlayer.PlayingInstances);
            Assert.Equal(50, _player.VolumeMaster);

            Assert.True(WaitFor(() => progress > 0 && !_player.IsPlaying));
            Assert.Equal(0, SoundPlayer.PlayingInstances);
            var seconds = Outputs().Single();
            Assert.InRange(seconds, 0.9, 1.3);
            Assert.InRange(Peak(Directory.GetFiles(_folder).Single()), 0.2f, 0.3f);
        }

        [Fact]
        public void PlaytimeLongerThanTheSoundReplaysItUntilThen()
        {
            _player.Play(Tone(0.4), 1);
            Thread.Sleep(1000);
            // stopped for good: no replay has started another output file for 300 ms
            Assert.True(WaitFor(() =>
            {
                var files = Directory.GetFiles(_folder).Length;
                Thread.Sleep(300);
                return !_player.IsPlaying && files == Directory.GetFiles(_folder).Length;
            }));

            var outputs = Outputs();
            Assert.True(outputs.Length >= 3, string.Join(",", outputs));
            Assert.InRange(outputs.Sum(), 0.9, 2.0);
            Assert.False(_player.IsPlaying);
        }

        [Fact]
        public void StreamIsToldWavOrMp3ByItsHeaderAndEmptyInputIsRefused()
        {
            Assert.Equal("Stream is Empty or Null", _player.Play(new MemoryStream()));
            Assert.Equal("no .mp3 or .wav Stream", _player.Play(new MemoryStream(new byte[1000])));
            Assert.Equal("no Soundfile (String Empty)", _player.Play(""));

            Assert.StartsWith("Play", _player.Play(File.OpenRead(Tone(0.2))));
            Assert.True(WaitFor(() => !_player.IsPlaying));
            Assert.StartsWith("Play", _player.Play(File.OpenRead(Mp3)));
            Assert.True(WaitFor(() => !_player.IsPlaying));
            Assert.StartsWith("Play", _player.Play(Mp3));
            Assert.True(WaitFor(() => !_player.IsPlaying));

            var outputs = Outputs();
            Assert.Equal(3, outputs.Length);
            Assert.InRange(outputs[1], 0.4, 0.7);
            Assert.InRange(outputs[2], 0.4, 0.7);
            Assert.True(Peak(Directory.GetFiles(_folder).OrderBy(f => f).Last()) > 0.3f);
        }

        [Fact]
        public void PauseHoldsTheSoundAndPlayResumesIt()
        {
            _player.Play(Tone(0.6));
            Thread.Sleep(200);
            _player.Pause();
            Thread.Sleep(600);
            Assert.True(_player.IsPlaying);
            Assert.Equal("Play after Pause", _player.Play(""));
            Assert.True(WaitFor(() => !_player.IsPlaying));

            Assert.InRange(Outputs().Single(), 0.55, 0.65);
        }

        [Fact]
        public void S2_DeviceLevelsAreSetAndRestored()
        {
            Assert.Equal(new[] { "Speakers (stand-in)" }, _player.GetOutputDevices());
            Assert.Equal(0, _player.SelectedDevice);
            var saved = _player.SaveActuellAudioDeviceState();

            _player.MuteMaster = true;
            _player.MuteApp = true;
            _player.VolumeMaster = 20;
            _player.VolumeApp = 40;
            Assert.True(new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).AudioEndpointVolume.Mute);
            Assert.Equal(40, _player.VolumeApp);

            _player.RestoreAudioDeviceState(saved);
            Assert.False(_player.MuteMaster);
            Assert.False(_player.MuteApp);
            Assert.Equal(saved.VolumeMaster, _player.VolumeMaster);
            Assert.Equal(100, _player.VolumeApp);
        }

        [Fact]
        public void S3_ApplicationSessionsAreMutedSetSavedAndRestored()
        {
            var self = Process.GetCurrentProcess().Id;
            var other = Process.GetProcesses().First(p => p.Id != self).Id;
            var sessions = MMDeviceEnumerator.Render.AudioSessionManager;
            sessions.Session(other).Playing = true;
            sessions.Session(self).Playing = true;
            Assert.Throws<Exception>(() => ControlAudio.RestoreDeviceStateApplication());

            ControlAudio.VolumeAllApplication(80);
            ControlAudio.SaveDeviceStateApplication();
            ControlAudio.MuteAnotherApplication(true);
            Assert.True(sessions.Session(other).SimpleAudioVolume.Mute);
            Assert.False(sessions.Session(self).SimpleAudioVolume.Mute);
            ControlAudio.MuteAllApplication(true);
            Assert.True(sessions.Session(self).SimpleAudioVolume.Mute);

            ControlAudio.SetVolumeAnotherApplicationViaPercent(25);
            Assert.Equal(60, ControlAudio.GetDeviceStateApplication().Single(d => d.ProcessID == other).VolumeApp);
            ControlAudio.SetVolumeAnotherApplicationViaPercent(-100);
            Assert.Equal(100, ControlAudio.GetDeviceStateApplication().Single(d => d.ProcessID == other).VolumeApp);
            ControlAudio.SetVolumeAnotherApplicationViaPercent(150);
            Assert.Equal(0, ControlAudio.GetDeviceStateApplication().Single(d => d.ProcessID == other).VolumeApp);

            ControlAudio.RestoreDeviceStateApplication();
            var restored = ControlAudio.GetDeviceStateApplication().Single(d => d.ProcessID == other);
            Assert.Equal(80, restored.VolumeApp);
            Assert.False(restored.MuteApp);
            Assert.True(sessions.Session(self).SimpleAudioVolume.Mute);
            ControlAudio.MuteAllApplication(false);
            sessions.Session(other).Playing = false;
        }

        [Fact]
        public void S3_MasterBalanceAndVolumeNotification()
        {
            float? notified = null;
            ControlAudio.VolumeAction = (volume, mute) => notified = volume;
            _player.VolumeMaster = 70;
            ControlAudio.VolumeAction = null;
            _player.VolumeMaster = 60;
            Assert.Equal(0.7f, notified);

            ControlAudio.SetMasterVolumeLeft(80);
            ControlAudio.SetMasterVolumeRight(40);
            ControlAudio.SetMasterBalanceEqual();
            Assert.Equal(80, ControlAudio.GetMasterVolumeRight());
            ControlAudio.SetMasterVolumeLeft(30);
            ControlAudio.SetMasterBalanceEqual(false);
            Assert.Equal(30, ControlAudio.GetMasterVolumeRight());
            Assert.Equal(30, ControlAudio.GetMasterVolumeLeft());
            ControlAudio.SetMasterVolumeLeft(100);
            ControlAudio.SetMasterVolumeRight(100);
        }

        [Fact]
        public void S4_DeviceListsHoldTheSessionsAndTheInputLevels()
        {
            _player.Play(Tone(0.3));
            Assert.True(WaitFor(() => !_player.IsPlaying));

            var output = DeviceCtrl.GetOutputDevices().Single();
            Assert.True(output.IsDefault);
            Assert.Contains(output.AppStateList, a => a.ProcessId == Process.GetCurrentProcess().Id && a.Volume == 100);
            Assert.Equal("Microphone (stand-in)", DeviceCtrl.GetInputDevices().Single().Name);

            bool? muted = null;
            InputAudioDevice.VolumeAction = (v, m) => muted = m;
            InputAudioDevice.SetVolume(35);
            InputAudioDevice.SetMute(true);
            InputAudioDevice.VolumeAction = null;
            var input = InputAudioDevice.GetDeviceList().Single();
            Assert.Equal(35, input.Volume);
            Assert.True(input.Mute);
            Assert.True(muted);
            InputAudioDevice.SetMute(false);
            InputAudioDevice.SetVolume(100);
            Assert.False(InputAudioDevice.GetMute());
            Assert.Equal(100, InputAudioDevice.GetVolume());
        }

        [Fact]
        public void S5_RecorderGivesAWavOfWhatWasCaptured()
        {
            Environment.SetEnvironmentVariable("HC_SOUND_IN", Tone(2));
            var recorder = new SoundRecorder();
            recorder.Start();
            Thread.Sleep(700);
            recorder.Stop();
            Environment.SetEnvironmentVariable("HC_SOUND_IN", null);

            using (var reader = new WaveFileReader(new MemoryStream(recorder.RecBytes)))
            {
                Assert.Equal(44100, reader.WaveFormat.SampleRate);
                Assert.InRange(reader.TotalTime.TotalSeconds, 0.4, 0.8);
                var bytes = new byte[reader.Length];
                reader.Read(bytes, 0, bytes.Length);
                Assert.Contains(bytes, b => b != 0);
            }
        }
    }
}
