using System;
using System.IO;
using System.Threading;
using hc_SoundPlayer;
using hc_SoundPlayer.Device;

namespace hc_SoundPlayer.example
{
    /// <summary>
    /// Plays a sound file (or, with "stream", the same file as a stream) for some seconds (0: once)
    /// at a volume, lists the devices with their sessions, lowers the other applications' sessions
    /// and restores them, then records one second into recording-pid.wav in the output folder.
    /// Usage: file [seconds] [volume] [stream]
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var file = args[0];
            var seconds = args.Length > 1 ? int.Parse(args[1]) : 3;
            var volume = args.Length > 2 ? int.Parse(args[2]) : 50;

            var player = new SoundPlayer();
            player.Progress += (s, e) => Console.WriteLine("playback stopped");
            Console.WriteLine("devices: " + string.Join(", ", player.GetOutputDevices()));
            Console.WriteLine(args.Length > 3 && args[3] == "stream"
                ? player.Play(File.OpenRead(file), seconds, volume)
                : player.Play(file, seconds, volume));
            Console.WriteLine($"playing {SoundPlayer.PlayingInstances}, master {player.VolumeMaster}, app {player.VolumeApp}");

            Thread.Sleep(500);
            foreach (var device in DeviceCtrl.GetOutputDevices())
            {
                Console.WriteLine($"output {device.Id} {device.Name} default {device.IsDefault} volume {device.Volume} mute {device.Mute}");
                foreach (var app in device.AppStateList)
                    Console.WriteLine($"  session {app.ProcessId} {app.Name} volume {app.Volume} mute {app.Mute}");
            }
            foreach (var device in InputAudioDevice.GetDeviceList())
                Console.WriteLine($"input {device.Id} {device.Name} volume {device.Volume} mute {device.Mute}");

            ControlAudio.VolumeAction = (v, m) => Console.WriteLine($"master changed: {v:P0} mute {m}");
            ControlAudio.SaveDeviceStateApplication();
            ControlAudio.VolumeAnotherApplication(20);
            Console.WriteLine("other apps at 20: " + string.Join(", ", ControlAudio.GetDeviceStateApplication().ConvertAll(d => d.ProcessID + "=" + d.VolumeApp)));
            Thread.Sleep(1000);
            ControlAudio.RestoreDeviceStateApplication();
            Console.WriteLine("restored: " + string.Join(", ", ControlAudio.GetDeviceStateApplication().ConvertAll(d => d.ProcessID + "=" + d.VolumeApp)));

            Thread.Sleep(seconds * 1000);
            while (player.IsPlaying) Thread.Sleep(100);
            Console.WriteLine($"stopped, playing {SoundPlayer.PlayingInstances}");
            player.RestoreAudioDeviceState();
            ControlAudio.VolumeAction = null;

            var recorder = new SoundRecorder();
            recorder.Start();
            Thread.Sleep(1000);
            recorder.Stop();
            var recording = Path.Combine(Environment.GetEnvironmentVariable("HC_SOUND_OUT") ?? Path.Combine(Path.GetTempPath(), "hc_sound"),
                $"recording-{System.Diagnostics.Process.GetCurrentProcess().Id}.wav");
            File.WriteAllBytes(recording, recorder.RecBytes);
            Console.WriteLine($"recorded {recorder.RecBytes.Length} bytes into {recording}");
        }
    }
}
