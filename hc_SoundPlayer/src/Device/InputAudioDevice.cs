/*
 * Lists active capture endpoints through NAudio's Core Audio wrapper and reads or sets volume and
 * mute on one chosen by position or on the default capture device. Positions index the
 * active-capture enumeration, so they match only while that set and its order stay the same. Each
 * get or set opens and disposes its own device, while volume notifications come from one static
 * device fixed when the type is first used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.CoreAudioApi;

namespace hc_SoundPlayer.Device
{
    public class InputAudioDevice
    {
        private static readonly MMDevice Device =
            new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);

        public string Name { get; set; }
        public int Id { get; set; }
        public bool IsDefault { get; set; }
        public bool Mute { get; set; }
        public int Volume { get; set; }
        public List<AppState> AppStateList { get; set; }

        public InputAudioDevice()
        {
            AppStateList = new List<AppState>();
        }

        public static List<InputAudioDevice> GetDeviceList()
        {
            var devEnum = new MMDeviceEnumerator();
            var i = 0;
            // Id, the default flag and the app list share position i; the increment sits in the
            // last initializer so the first two see the value before it advances, e.g. the third
            // endpoint gets Id 2 and app states for index 2.
            return devEnum.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).Select(s => new InputAudioDevice
            {
                Name = s.FriendlyName,
                Id = i,
                IsDefault = i == GetDefaultAudioDeviceIndex(),
                Mute = s.AudioEndpointVolume.Mute,
                Volume = (int)(s.AudioEndpointVolume.MasterVolumeLevelScalar * 100f),
                AppStateList = DeviceCtrl.GetDeviceStateApp(i++, DataFlow.Capture)
            }).ToList();
        }

        /// <summary>
        /// Walks active capture endpoints in enumeration order and returns the position whose ID
        /// matches the default endpoint, or -1 when none does.
        /// </summary>
        public static int GetDefaultAudioDeviceIndex()
        {
            var enumerator = new MMDeviceEnumerator();
            for (var i = 0; i < enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).Count(); i++)
                if (enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)[i].ID ==
                    enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia).ID)
                    return i;
            return -1;
        }

        public static int GetVolume(int selectedDevice = -1)
        {
            using var device = GetAudioInputDevice(selectedDevice);
            // The scalar runs 0 to 1 and is scaled to a percentage and truncated, so 0.756 gives
            // 75.
            return (int)(device.AudioEndpointVolume.MasterVolumeLevelScalar * 100f);
        }

        public static void SetVolume(int volume, int selectedDevice = -1)
        {
            using var device = GetAudioInputDevice(selectedDevice);
            // Inverse of that scale: 40 becomes 0.4.
            device.AudioEndpointVolume.MasterVolumeLevelScalar = volume / 100f;
        }

        public static bool GetMute(int selectedDevice = -1)
        {
            using var device = GetAudioInputDevice(selectedDevice);
            return device.AudioEndpointVolume.Mute;
        }

        public static void SetMute(bool mute, int selectedDevice = -1)
        {
            using var device = GetAudioInputDevice(selectedDevice);
            device.AudioEndpointVolume.Mute = mute;
        }


        /// <param name="index">
        ///     -1 default device
        /// </param>
        private static MMDevice GetAudioInputDevice(int index = -1)
        {
            using var enumerator = new MMDeviceEnumerator();
            // Any negative index falls back to the default capture endpoint; callers dispose the
            // returned device after their single read or write.
            return index > -1
                ? enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)[index]
                : enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
        }

        private static Action<float, bool> _volumeAction;
        /// <summary>
        /// Records whether the handler is attached, so replacing one non-null action with another
        /// does not subscribe it twice and invoke the callback twice per change.
        /// </summary>
        private static bool _volumeActionIsActive;

        public static Action<float, bool> VolumeAction
        {
            get => _volumeAction;
            set
            {
                _volumeAction = value;
                switch (_volumeAction)
                {
                    case null:
                        _volumeActionIsActive = false;
                        Device.AudioEndpointVolume.OnVolumeNotification -= AudioEndpointVolumeOnOnVolumeNotification;
                        break;
                    default:
                        if (_volumeActionIsActive) break;
                        _volumeActionIsActive = true;
                        Device.AudioEndpointVolume.OnVolumeNotification += AudioEndpointVolumeOnOnVolumeNotification;
                        break;
                }
            }
        }

        private static void AudioEndpointVolumeOnOnVolumeNotification(AudioVolumeNotificationData data)
        {
            // Passes the master level as a 0 to 1 scalar, not the percentage used elsewhere.
            VolumeAction?.Invoke(data.MasterVolume, data.Muted);
        }
    }
}
