/*
 * Checks hc_SoundPlayer's playing, pausing, volume and device control and its recorder by reading
 * back what the player writes out. HC_SOUND_OUT points the player at a fresh folder per test,
 * where each played sound appears as an output-* WAV file, and HC_SOUND_IN gives the recorder a
 * WAV file as its input. Tone makes test sounds of amplitude 0.5, so expected peaks follow from
 * the levels set: a volume of 50 gives 0.25. Samples, Peak and Outputs read the files back, and
 * WaitFor polls until playing ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using hc_SoundPlayer;
using hc_SoundPlayer.Device;
using NAudio.Wave;
using Xunit;

namespace tests
{
    /// <summary>The sound tests measure time in the output: they run alone, so no other test holds the timers back.</summary>
    [CollectionDefinition("sound", DisableParallelization = true)]
    public class SoundCollection
    {
    }

    [Collection("sound")]
    public class SoundTests : IDisposable
    {
        /// <summary>
        /// An MP3 shipped with the tests in the data folder.
        /// </summary>
        private static readonly string Mp3 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "tone.mp3");
        /// <summary>
        /// A new folder per test instance, so each test sees only its own output files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "hcsound" + Guid.NewGuid().ToString("N"));
        private readonly SoundPlayer _player;

        public SoundTests()
        {
            // Set before the player is created, sending this test's output into _folder.
            Environment.SetEnvironmentVariable("HC_SOUND_OUT", _folder);
            _player = new SoundPlayer();
        }

        public void Dispose()
        {
            _player.Stop();
            // Restores the device levels, so volume and mute changes do not carry over to the next
            // test.
            _player.RestoreAudioDeviceState();
        }

        /// <summary>A 16-bit sine of the given length, at amplitude 0.5: stereo 44.1 kHz 440 Hz unless told.</summary>
        private static string Tone(double seconds, int rate = 44100, int channels = 2, int frequency = 440)
        {
            var path = Path.GetTempFileName() + ".wav";
            using (var writer = new WaveFileWriter(path, new WaveFormat(rate, channels)))
                for (var i = 0; i < rate * seconds; i++)
                {
                    // Each of rate × seconds frames (88200 for 2 s at 44100 Hz) takes half of
                    // short.MaxValue, 16383, written to every channel as a float of about 0.5.
                    var sample = (short)(Math.Sin(i * 2 * Math.PI * frequency / rate) * short.MaxValue / 2);
                    for (var c = 0; c < channels; c++) writer.WriteSample(sample / (float)short.MaxValue);
                }
            return path;
        }

        /// <summary>
        /// Lengths in seconds of the output files, in file-name order.
        /// </summary>
        private double[] Outputs() => Directory.GetFiles(_folder, "output-*").OrderBy(f => f)
            .Select(f => { using (var r = new WaveFileReader(f)) return r.TotalTime.TotalSeconds; }).ToArray();

        /// <summary>The 16-bit stereo samples of a WAV file, left and right.</summary>
        private static short[] Samples(string file)
        {
            using (var reader = new WaveFileReader(file))
            {
                Assert.Equal(new WaveFormat(44100, 2), reader.WaveFormat);
                var bytes = new byte[reader.Length];
                reader.Read(bytes, 0, bytes.Length);
                // Two bytes per 16-bit sample; left and right alternate, with left at the even
                // indexes.
                var samples = new short[bytes.Length / 2];
                Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
                return samples;
            }
        }

        /// <summary>
        /// The largest absolute sample as a fraction of full scale, or 0 when there are no samples.
        /// The cast to int comes first because Math.Abs of short.MinValue would overflow.
        /// </summary>
        private static float Peak(IEnumerable<short> samples) =>
            samples.Select(s => Math.Abs((int)s)).DefaultIfEmpty().Max() / (float)short.MaxValue;

        private static float Peak(string file) => Peak(Samples(file));

        /// <summary>
        /// Polls every 20 ms until the condition holds or ms have passed, then checks once more, so
        /// a condition that became true at the last moment still counts.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int ms = 5000)
        {
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.ElapsedMilliseconds < ms) Thread.Sleep(20);
            return condition();
        }

        [Fact]
        public void PlaysAWavFileForThePlaytimeAtTheVolume()
        {
            var progress = 0;
            _player.Progress += (s, e) => progress++;

            // A playtime of 1 s, shorter than the 2 s tone, at volume 50.
            Assert.Equal("Play: memory index :0", _player.Play(Tone(2), 1, 50));
            Assert.Equal(1, SoundPlayer.PlayingInstances);
            Assert.Equal(50, _player.VolumeMaster);

            Assert.True(WaitFor(() => progress > 0 && !_player.IsPlaying));
            Assert.Equal(0, SoundPlayer.PlayingInstances);
            var seconds = Outputs().Single();
            // The output is cut to the playtime, with room for timer slack.
            Assert.InRange(seconds, 0.9, 1.3);
            // Amplitude 0.5 at volume 50 gives about 0.25.
            Assert.InRange(Peak(Directory.GetFiles(_folder, "output-*").Single()), 0.2f, 0.3f);
        }

        [Fact]
        public void PlaytimeLongerThanTheSoundReplaysItUntilThen()
        {
            // stopped for good: no replay has started another output file for 300 ms
            bool Ended() => WaitFor(() =>
            {
                var files = Directory.GetFiles(_folder, "output-*").Length;
                Thread.Sleep(300);
                return !_player.IsPlaying && files == Directory.GetFiles(_folder, "output-*").Length;
            });
            // A 0.4 s tone with a playtime of 1 s: 0.4 + 0.4 + 0.2 gives at least three outputs
            // adding up to about a second.
            _player.Play(Tone(0.4), 1);
            Thread.Sleep(1000);
            Assert.True(Ended());

            var outputs = Outputs();
            Assert.True(outputs.Length >= 3, string.Join(",", outputs));
            Assert.InRange(outputs.Sum(), 0.9, 2.0);
            Assert.False(_player.IsPlaying);

            // a file played while another plays stops that one and replays itself in the same way
            var first = outputs.Length;
            _player.Play(Tone(2));
            Thread.Sleep(300);
            // Playing while the 2 s tone plays stops it and answers with "Stop and Play".
            Assert.StartsWith("Stop and Play", _player.Play(Tone(0.4), 1));
            Assert.True(_player.IsPlaying);
            Thread.Sleep(1000);
            Assert.True(Ended());
            outputs = Outputs();
            // One output for the cut-off 2 s tone plus at least three replays; Skip(first + 1)
            // leaves only the replays for the sum.
            Assert.True(outputs.Length >= first + 4, string.Join(",", outputs));
            Assert.InRange(outputs.Skip(first + 1).Sum(), 0.9, 2.0);
        }

        [Fact]
        public void StreamIsToldWavOrMp3ByItsHeaderAndEmptyInputIsRefused()
        {
            Assert.Equal("Stream is Empty or Null", _player.Play(new MemoryStream()));
            // 1000 zero bytes carry neither a WAV nor an MP3 header.
            Assert.Equal("no .mp3 or .wav Stream", _player.Play(new MemoryStream(new byte[1000])));
            Assert.Equal("no Soundfile (String Empty)", _player.Play(""));

            Assert.StartsWith("Play", _player.Play(File.OpenRead(Tone(0.2))));
            Assert.True(WaitFor(() => !_player.IsPlaying));
            Assert.StartsWith("Play", _player.Play(File.OpenRead(Mp3)));
            Assert.True(WaitFor(() => !_player.IsPlaying));
            Assert.StartsWith("Play", _player.Play(Mp3));
            Assert.True(WaitFor(() => !_player.IsPlaying));
            // played in its own format: mono 22.05 kHz lasts as long as it is
            Assert.StartsWith("Play", _player.Play(File.OpenRead(Tone(0.4, 22050, 1))));
            Assert.True(WaitFor(() => !_player.IsPlaying));

            var outputs = Outputs();
            // In order: WAV stream, MP3 stream, MP3 path and mono WAV stream; the 0.2 s first
            // output is not timed.
            Assert.Equal(4, outputs.Length);
            Assert.InRange(outputs[1], 0.4, 0.7);
            Assert.InRange(outputs[2], 0.4, 0.7);
            Assert.InRange(outputs[3], 0.35, 0.45);
            // Peak also requires 44.1 kHz stereo, which the MP3 played by path must meet.
            Assert.True(Peak(Directory.GetFiles(_folder, "output-*").OrderBy(f => f).ElementAt(2)) > 0.3f);
        }

        [Fact]
        public void PauseHoldsTheSoundAndPlayResumesIt()
        {
            _player.Play(Tone(0.6));
            Thread.Sleep(200);
            _player.Pause();
            Thread.Sleep(600);
            Assert.True(_player.IsPlaying);
            // Play with an empty name after Pause resumes instead of refusing.
            Assert.Equal("Play after Pause", _player.Play(""));
            Assert.True(WaitFor(() => !_player.IsPlaying));

            // The 600 ms of pause are not in the output: it lasts as long as the 0.6 s tone.
            Assert.InRange(Outputs().Single(), 0.55, 0.65);
        }

        [Fact]
        public void DeviceLevelsAreSetAndRestored()
        {
            Assert.Equal(new[] { "Speakers (stand-in)" }, _player.GetOutputDevices());
            Assert.Equal(0, _player.SelectedDevice);
            // Keeps the levels from before the test, handed back to RestoreAudioDeviceState later.
            var saved = _player.SaveActuellAudioDeviceState();

            _player.MuteMaster = true;
            _player.MuteApp = true;
            _player.VolumeMaster = 20;
            _player.VolumeApp = 40;
            Assert.Equal(40, _player.VolumeApp);

            _player.Play(Tone(0.3));
            Assert.True(WaitFor(() => !_player.IsPlaying));
            // Both mutes are on, so the whole output is silent.
            Assert.Equal(0f, Peak(Directory.GetFiles(_folder, "output-*").Single()));

            _player.RestoreAudioDeviceState(saved);
            Assert.False(_player.MuteMaster);
            Assert.False(_player.MuteApp);
            Assert.Equal(saved.VolumeMaster, _player.VolumeMaster);
            // The app volume comes back at 100.
            Assert.Equal(100, _player.VolumeApp);
            _player.VolumeMaster = 50;
            _player.VolumeApp = 40;
            _player.Play(Tone(0.3));
            Assert.True(WaitFor(() => !_player.IsPlaying));
            Assert.InRange(Peak(Directory.GetFiles(_folder, "output-*").OrderBy(f => f).Last()), 0.09f, 0.11f); // 0.5 × 0.5 × 0.4
        }

        [Fact]
        public void AnotherApplicationIsLoweredMutedAndRestoredWhilePlaying()
        {
            // The example program built beside the player plays a 4 s tone as a separate process;
            // the arguments 0 and 100 are passed as given.
            var example = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "../../../../hc_SoundPlayer/example/bin/Debug/net48/hc_SoundPlayer.example.exe"));
            var other = Process.Start(new ProcessStartInfo("mono", $"\"{example}\" \"{Tone(4)}\" 0 100")
                { UseShellExecute = false, RedirectStandardOutput = true });
            // Waits up to 20 s until the other process shows up with an audio session.
            Assert.True(WaitFor(() => NAudio.App.ApplicationVolume.EnumerateApplications().Contains(other.Id), 20000));
            // Restoring before any save throws.
            Assert.Throws<Exception>(() => ControlAudio.RestoreDeviceStateApplication());
            Thread.Sleep(300); // its first blocks at full level

            // Saves the other application's levels, so RestoreDeviceStateApplication can bring
            // them back at the end.
            ControlAudio.SaveDeviceStateApplication();
            // At 20 % its 0.5 tone peaks near 0.1, the lowered level looked for below.
            ControlAudio.VolumeAnotherApplication(20);
            Thread.Sleep(600);
            ControlAudio.MuteAnotherApplication(true);
            Assert.True(ControlAudio.GetDeviceStateApplication().Single(d => d.ProcessID == other.Id).MuteApp);
            Thread.Sleep(600);
            ControlAudio.VolumeAnotherApplication(80);
            // As checked here, 80 becomes 60 at 25, then 100 at -100 and 0 at 150, so the level
            // stays within 0 to 100.
            ControlAudio.SetVolumeAnotherApplicationViaPercent(25);
            Assert.Equal(60, ControlAudio.GetDeviceStateApplication().Single(d => d.ProcessID == other.Id).VolumeApp);
            ControlAudio.SetVolumeAnotherApplicationViaPercent(-100);
            Assert.Equal(100, ControlAudio.GetDeviceStateApplication().Single(d => d.ProcessID == other.Id).VolumeApp);
            ControlAudio.SetVolumeAnotherApplicationViaPercent(150);
            Assert.Equal(0, ControlAudio.GetDeviceStateApplication().Single(d => d.ProcessID == other.Id).VolumeApp);
            ControlAudio.RestoreDeviceStateApplication();
            // The other program exits by itself once its tone ends.
            Assert.True(other.WaitForExit(20000));

            // the other's output, a peak each 100 ms: full (0.5), at 20 %, silent, then full again
            var samples = Samples(Directory.GetFiles(_folder, $"output-{other.Id}-*").Single());
            // 8820 interleaved samples make 4410 stereo frames, which is 100 ms at 44.1 kHz.
            var peaks = Enumerable.Range(0, samples.Length / 8820).Select(b => Peak(samples.Skip(b * 8820).Take(8820))).ToList();
            var lowered = peaks.FindIndex(p => p > 0.09f && p < 0.11f);
            var muted = peaks.FindIndex(p => p == 0f);
            // The lowered block must come after at least one full block and before the first
            // silent one.
            Assert.InRange(lowered, 1, muted - 1);
            // The restore brings the last block back to full level.
            Assert.InRange(peaks.Last(), 0.49f, 0.51f);
            // Once it has exited it has no session left.
            Assert.DoesNotContain(other.Id, NAudio.App.ApplicationVolume.EnumerateApplications());
        }

        [Fact]
        public void MasterBalanceAndVolumeNotification()
        {
            float? notified = null;
            // VolumeAction gets the new master volume as a fraction: 70 arrives as 0.7.
            ControlAudio.VolumeAction = (volume, mute) => notified = volume;
            _player.VolumeMaster = 70;
            // With the action cleared, the change to 60 notifies nobody, so notified keeps 0.7.
            ControlAudio.VolumeAction = null;
            _player.VolumeMaster = 60;
            Assert.Equal(0.7f, notified);

            ControlAudio.SetMasterVolumeLeft(80);
            ControlAudio.SetMasterVolumeRight(40);
            // As checked, evening out with left 80 and right 40 sets right to 80.
            ControlAudio.SetMasterBalanceEqual();
            Assert.Equal(80, ControlAudio.GetMasterVolumeRight());
            ControlAudio.SetMasterVolumeLeft(30);
            // With false, left 30 and right 80 both end at 30.
            ControlAudio.SetMasterBalanceEqual(false);
            Assert.Equal(30, ControlAudio.GetMasterVolumeRight());
            Assert.Equal(30, ControlAudio.GetMasterVolumeLeft());

            ControlAudio.SetMasterVolumeLeft(25);
            ControlAudio.SetMasterVolumeRight(100);
            // With left at 25, right at 100 and volume 100, the 0.5 tone peaks near 0.125 on the
            // left and 0.5 on the right.
            _player.Play(Tone(0.3), 0, 100);
            Assert.True(WaitFor(() => !_player.IsPlaying));
            ControlAudio.SetMasterVolumeLeft(100);
            var samples = Samples(Directory.GetFiles(_folder, "output-*").Single());
            // Even indexes are the left channel, odd ones the right.
            Assert.InRange(Peak(samples.Where((_, i) => i % 2 == 0)), 0.12f, 0.13f);
            Assert.InRange(Peak(samples.Where((_, i) => i % 2 == 1)), 0.49f, 0.51f);
        }

        [Fact]
        public void DeviceListsHoldTheSessionsAndTheInputLevels()
        {
            _player.Play(Tone(0.3));
            Assert.True(WaitFor(() => !_player.IsPlaying));

            var output = DeviceCtrl.GetOutputDevices().Single();
            Assert.True(output.IsDefault);
            // This process's session is listed at volume 100 after playing.
            Assert.Contains(output.AppStateList, a => a.ProcessId == Process.GetCurrentProcess().Id && a.Volume == 100);
            var microphone = DeviceCtrl.GetInputDevices().Single();
            Assert.Equal("Microphone (stand-in)", microphone.Name);
            Assert.True(microphone.IsDefault);
            Assert.Empty(microphone.AppStateList); // what plays is no session of the microphone

            bool? muted = null;
            // Captures the mute state passed to VolumeAction, so the test can check that SetMute
            // notifies.
            InputAudioDevice.VolumeAction = (v, m) => muted = m;
            InputAudioDevice.SetVolume(35);
            InputAudioDevice.SetMute(true);
            InputAudioDevice.VolumeAction = null;
            var input = InputAudioDevice.GetDeviceList().Single();
            Assert.Equal(35, input.Volume);
            Assert.True(input.Mute);
            Assert.Empty(input.AppStateList);
            Assert.True(muted);
            // Back to unmuted full level for later tests.
            InputAudioDevice.SetMute(false);
            InputAudioDevice.SetVolume(100);
            Assert.False(InputAudioDevice.GetMute());
            Assert.Equal(100, InputAudioDevice.GetVolume());
        }

        [Fact]
        public void RecorderGivesTheInputAtTheMicVolumeAndItsOwnPitch()
        {
            // The recorder's input is a 2 s mono 22.05 kHz tone at 300 Hz.
            Environment.SetEnvironmentVariable("HC_SOUND_IN", Tone(2, 22050, 1, 300));
            // Mic volume 40 scales the 0.5 input to a peak of 0.2.
            InputAudioDevice.SetVolume(40);
            var recorder = new SoundRecorder();
            recorder.Start();
            Thread.Sleep(700);
            recorder.Stop();
            InputAudioDevice.SetVolume(100);
            Environment.SetEnvironmentVariable("HC_SOUND_IN", null);

            var file = Path.GetTempFileName();
            // RecBytes is a whole WAV file, which Samples reads as 44.1 kHz stereo.
            File.WriteAllBytes(file, recorder.RecBytes);
            var samples = Samples(file);
            // About 700 ms of recording, counted as stereo frames at 44.1 kHz.
            Assert.InRange(samples.Length / 2 / 44100.0, 0.4, 0.8);
            Assert.InRange(Peak(samples), 0.19f, 0.21f); // 0.5 × 0.4
            // 300 Hz: 600 sign changes a second on the left channel
            var left = Enumerable.Range(0, samples.Length / 2 - 1).Count(i => samples[2 * i] < 0 != samples[2 * i + 2] < 0);
            // Dividing by the recorded seconds gives sign changes per second; the input's 300 Hz
            // must survive the change to 44.1 kHz stereo, so about 600 is expected.
            Assert.InRange(left / (samples.Length / 2 / 44100.0), 560, 640);
        }
    }
}
