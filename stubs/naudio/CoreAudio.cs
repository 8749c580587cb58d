// Stand-in for the Windows Core Audio endpoints and sessions of NAudio.CoreAudioApi (COM on
// Windows): an in-memory device model of this process with one render and one capture endpoint,
// each with master volume, mute and two channels, and one audio session per process that plays.
// Only the members that hc_SoundPlayer calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }

    public enum Role { Console, Multimedia, Communications }

    [Flags]
    public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

    public class MMDeviceEnumerator
    {
        internal static readonly MMDevice Render = new MMDevice("{0.0.0.00000000}.{render}", "Speakers (stand-in)");
        internal static readonly MMDevice Capture = new MMDevice("{0.0.1.00000000}.{capture}", "Microphone (stand-in)");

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

        public int Count => _devices.Count;
        public MMDevice this[int index] => _devices[index];
        public IEnumerator<MMDevice> GetEnumerator() => _devices.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MMDevice
    {
        internal MMDevice(string id, string friendlyName)
        {
            ID = id;
            FriendlyName = friendlyName;
            AudioSessionManager = new AudioSessionManager();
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
        private readonly List<AudioSessionControl> _sessions = new List<AudioSessionControl>();

        /// <summary>The volume of this process's session on the endpoint.</summary>
        public SimpleAudioVolume SimpleAudioVolume => Session(Process.GetCurrentProcess().Id).SimpleAudioVolume;

        /// <summary>The sessions of the processes that have played on the endpoint.</summary>
        public SessionCollection Sessions
        {
            get
            {
                lock (_sessions) return new SessionCollection(_sessions.Where(s => s.Playing).ToList());
            }
        }

        internal AudioSessionControl Session(int processId)
        {
            lock (_sessions)
            {
                var session = _sessions.FirstOrDefault(s => s.GetProcessID == processId);
                if (session == null) _sessions.Add(session = new AudioSessionControl((uint)processId));
                return session;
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

    public class AudioSessionControl
    {
        internal AudioSessionControl(uint processId) => GetProcessID = processId;

        public uint GetProcessID { get; }
        public SimpleAudioVolume SimpleAudioVolume { get; } = new SimpleAudioVolume();
        internal bool Playing { get; set; }
    }

    public class SimpleAudioVolume
    {
        private float _volume = 1f;

        public bool Mute { get; set; }

        public float Volume
        {
            get => _volume;
            set
            {
                if (value < 0 || value > 1) throw new ArgumentOutOfRangeException(nameof(value));
                _volume = value;
            }
        }
    }
}
