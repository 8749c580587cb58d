// Stand-in for the Windows Core Audio endpoints and sessions of NAudio.CoreAudioApi (COM on
// Windows): a device model with one render and one capture endpoint, each with master volume, mute
// and two channels, held in the memory of this process, and one audio session per process that
// plays, held for every process as a small file in the output folder (HC_SOUND_OUT, else hc_sound
// in the temp folder). Only the members that hc_SoundPlayer calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture }

    public enum Role { Multimedia = 1 }

    [Flags]
    public enum DeviceState { Active = 1 }

    public class MMDeviceEnumerator : IDisposable
    {
        /// <summary>Nothing to release: the devices are in memory.</summary>
        public void Dispose() { }

        internal static readonly MMDevice Render = new MMDevice("{0.0.0.00000000}.{render}", "Speakers (stand-in)", "render");
        internal static readonly MMDevice Capture = new MMDevice("{0.0.1.00000000}.{capture}", "Microphone (stand-in)", "capture");

        /// <summary>The folder of the output files and the sessions.</summary>
        internal static string Folder =>
            Environment.GetEnvironmentVariable("HC_SOUND_OUT") ?? Path.Combine(Path.GetTempPath(), "hc_sound");

        /// <summary>
        /// The role is ignored here, unlike NAudio, which asks Windows for the default endpoint of
        /// that role.
        /// </summary>
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
            dataFlow == DataFlow.Capture ? Capture : Render;

        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask)
        {
            var devices = new List<MMDevice>();
            if ((stateMask & DeviceState.Active) != 0)
            {
                if (dataFlow != DataFlow.Capture) devices.Add(Render);
                if (dataFlow != DataFlow.Render) devices.Add(Capture);
            }
            return new MMDeviceCollection(devices);
        }
    }

    public class MMDeviceCollection : IEnumerable<MMDevice>
    {
        private readonly List<MMDevice> _devices;

        internal MMDeviceCollection(List<MMDevice> devices) => _devices = devices;

        public MMDevice this[int index] => _devices[index];
        public IEnumerator<MMDevice> GetEnumerator() => _devices.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MMDevice : IDisposable
    {
        /// <summary>Nothing to release: the device is in memory, and the same for every caller.</summary>
        public void Dispose() { }

        internal MMDevice(string id, string friendlyName, string kind)
        {
            ID = id;
            FriendlyName = friendlyName;
            AudioSessionManager = new AudioSessionManager(kind);
        }

        public string ID { get; }
        public string FriendlyName { get; }
        public AudioEndpointVolume AudioEndpointVolume { get; } = new AudioEndpointVolume();
        public AudioSessionManager AudioSessionManager { get; }
    }

    public delegate void AudioEndpointVolumeNotificationDelegate(AudioVolumeNotificationData data);

    public class AudioVolumeNotificationData
    {
        public AudioVolumeNotificationData(bool muted, float masterVolume)
        {
            Muted = muted;
            MasterVolume = masterVolume;
        }

        public bool Muted { get; }
        public float MasterVolume { get; }
    }

    public class AudioEndpointVolume
    {
        private bool _mute;
        private float _masterVolume = 1f;

        public event AudioEndpointVolumeNotificationDelegate OnVolumeNotification;

        /// <summary>
        /// Always two channels here; NAudio reports the channel count of the real endpoint.
        /// </summary>
        public AudioEndpointVolumeChannels Channels { get; } = new AudioEndpointVolumeChannels(2);

        public bool Mute
        {
            get => _mute;
            set
            {
                _mute = value;
                Notify();
            }
        }

        public float MasterVolumeLevelScalar
        {
            get => _masterVolume;
            set
            {
                if (value < 0 || value > 1) throw new ArgumentOutOfRangeException(nameof(value));
                _masterVolume = value;
                Notify();
            }
        }

        /// <summary>
        /// Raised at once on the setter's thread, and only for changes made in this process;
        /// Windows calls back on its own thread for changes from any process.
        /// </summary>
        private void Notify() => OnVolumeNotification?.Invoke(new AudioVolumeNotificationData(_mute, _masterVolume));
    }

    public class AudioEndpointVolumeChannels
    {
        private readonly AudioEndpointVolumeChannel[] _channels;

        internal AudioEndpointVolumeChannels(int count) =>
            _channels = Enumerable.Range(0, count).Select(_ => new AudioEndpointVolumeChannel()).ToArray();

        public int Count => _channels.Length;
        public AudioEndpointVolumeChannel this[int index] => _channels[index];
    }

    public class AudioEndpointVolumeChannel
    {
        private float _level = 1f;

        public float VolumeLevelScalar
        {
            get => _level;
            set
            {
                if (value < 0 || value > 1) throw new ArgumentOutOfRangeException(nameof(value));
                _level = value;
            }
        }
    }

    public class AudioSessionManager
    {
        private readonly string _kind;

        internal AudioSessionManager(string kind) => _kind = kind;

        /// <summary>The volume of this process's session on the endpoint.</summary>
        public SimpleAudioVolume SimpleAudioVolume => Session(Process.GetCurrentProcess().Id).SimpleAudioVolume;

        /// <summary>The sessions of the running processes that have played on the endpoint; the files of ended ones go.</summary>
        public SessionCollection Sessions
        {
            get
            {
                // Only playing sessions are listed; the Windows session enumerator also lists
                // inactive ones.
                var sessions = new List<AudioSessionControl>();
                var prefix = "session-" + _kind + "-";
                if (Directory.Exists(MMDeviceEnumerator.Folder))
                    foreach (var file in Directory.GetFiles(MMDeviceEnumerator.Folder, prefix + "*"))
                    {
                        if (!int.TryParse(Path.GetFileName(file).Substring(prefix.Length), out var pid)) continue;
                        var session = Session(pid);
                        if (!Running(pid)) File.Delete(file);
                        else if (session.Playing) sessions.Add(session);
                    }
                return new SessionCollection(sessions);
            }
        }

        internal AudioSessionControl Session(int processId) => new AudioSessionControl((uint)processId,
            Path.Combine(MMDeviceEnumerator.Folder, "session-" + _kind + "-" + processId));

        private static bool Running(int pid)
        {
            try
            {
                return !Process.GetProcessById(pid).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }

    public class SessionCollection
    {
        private readonly List<AudioSessionControl> _sessions;

        internal SessionCollection(List<AudioSessionControl> sessions) => _sessions = sessions;

        public int Count => _sessions.Count;
        public AudioSessionControl this[int index] => _sessions[index];
    }

    /// <summary>One process's session: its file holds "volume mute playing", written whole by a rename.</summary>
    public class AudioSessionControl
    {
        private readonly string _file;

        internal AudioSessionControl(uint processId, string file)
        {
            GetProcessID = processId;
            _file = file;
            SimpleAudioVolume = new SimpleAudioVolume(this);
        }

        public uint GetProcessID { get; }
        public SimpleAudioVolume SimpleAudioVolume { get; }

        internal bool Playing
        {
            get => Read().Playing;
            set
            {
                var state = Read();
                Write(state.Volume, state.Mute, value);
            }
        }

        internal (float Volume, bool Mute, bool Playing) Read()
        {
            try
            {
                var parts = File.ReadAllText(_file).Split(' ');
                return (float.Parse(parts[0], CultureInfo.InvariantCulture), parts[1] == "1", parts[2] == "1");
            }
            catch (Exception e) when (e is IOException || e is FormatException || e is IndexOutOfRangeException)
            {
                return (1f, false, false);
            }
        }

        internal void Write(float volume, bool mute, bool playing)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            var temp = _file + "." + Guid.NewGuid().ToString("N");
            File.WriteAllText(temp, string.Format(CultureInfo.InvariantCulture, "{0:R} {1} {2}", volume, mute ? 1 : 0, playing ? 1 : 0));
            if (File.Exists(_file)) File.Replace(temp, _file, null);
            else File.Move(temp, _file);
        }
    }

    public class SimpleAudioVolume
    {
        private readonly AudioSessionControl _session;

        internal SimpleAudioVolume(AudioSessionControl session) => _session = session;

        public bool Mute
        {
            get => _session.Read().Mute;
            set
            {
                var state = _session.Read();
                _session.Write(state.Volume, value, state.Playing);
            }
        }

        public float Volume
        {
            get => _session.Read().Volume;
            set
            {
                if (value < 0 || value > 1) throw new ArgumentOutOfRangeException(nameof(value));
                var state = _session.Read();
                _session.Write(value, state.Mute, state.Playing);
            }
        }
    }
}
