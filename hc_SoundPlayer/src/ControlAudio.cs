/*
 * Reads and changes Windows audio levels through NAudio. It covers master volume change
 * notifications from the default render endpoint, left and right channel levels, and volume and
 * mute of other processes. The per-process methods all start from GetDeviceStateApplication, which
 * lists process IDs with their current volume and mute, and then write values back per ID. A
 * static snapshot links SaveDeviceStateApplication to RestoreDeviceStateApplication, so a save
 * must come first. The channel methods open and dispose the default endpoint on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.App;

namespace hc_SoundPlayer
{
    public class ControlAudio
    {
        #region Volume Motification Event

        /// <summary>
        /// Resolved once, when the type is first used, so notifications keep coming from the
        /// endpoint that was default then, even if the default changes later.
        /// </summary>
        private static readonly MMDevice Device =
            new MMDeviceEnumerator().GetDefaultAudioEndpoint(
                DataFlow.Render,
                Role.Multimedia);

        private static Action<float, bool> _volumeAction;
        /// <summary>
        /// Records whether the handler is attached, so repeated non-null assignments subscribe it
        /// only once and it never runs twice for one change.
        /// </summary>
        private static bool _volumeActionIsActive;

        /// <summary>
        ///     AudioVolumeMotification
        /// </summary>
        /// <value>
        ///     get set
        /// </value>
        /// <example>
        ///     <code>
        ///         ControlAudio.VolumeAction = ((volume, mute) => { CoreApp.DebugMessage(1, volume.ToString("P0").Replace("%",string.Empty)); });
        ///         .
        ///         .
        ///         .
        ///         ControlAudio.VolumeAction = null
        ///     </code>
        /// </example>
        public static Action<float, bool> VolumeAction
        {
            // The first non-null value attaches the handler. Another non-null value only swaps the
            // delegate, which the handler picks up on the next notification. Null detaches the
            // handler and clears the flag.
            set
            {
                _volumeAction = value;
                if (_volumeAction != null)
                {
                    if (!_volumeActionIsActive)
                    {
                        _volumeActionIsActive = true;
                        Device.AudioEndpointVolume.OnVolumeNotification += AudioEndpointVolumeOnOnVolumeNotification;
                    }
                }
                else
                {
                    _volumeActionIsActive = false;
                    Device.AudioEndpointVolume.OnVolumeNotification -= AudioEndpointVolumeOnOnVolumeNotification;
                }
            }
            get => _volumeAction;
        }

        /// <summary>
        /// Runs on each endpoint volume or mute change. MasterVolume is a 0 to 1 scalar, so 0.42
        /// means 42 percent.
        /// </summary>
        private static void AudioEndpointVolumeOnOnVolumeNotification(AudioVolumeNotificationData data)
        {
            VolumeAction?.Invoke(data.MasterVolume, data.Muted);
        }

        public event EventHandler<string> VolumeChangeEvent;

        protected virtual void OnVolumeChange(string value)
        {
            VolumeChangeEvent?.Invoke(this, value);
        }

        #endregion


        #region Muting

        /// <summary>
        ///     mute another Application
        /// </summary>
        /// <param name="mute">true/false</param>
        public static void MuteAnotherApplication(bool mute)
        {
            // Targets come from GetDeviceStateApplication without the current process, so this
            // program's own sound is left as it is.
            foreach (
                var pid in
                    GetDeviceStateApplication().Select(s => s.ProcessID))
                NAudio.App.ApplicationVolume.SetApplicationMute(pid, mute);
        }

        /// <summary>
        ///     mute all App
        /// </summary>
        /// <param name="mute"></param>
        public static void MuteAllApplication(bool mute)
        {
            // Same as MuteAnotherApplication, but the current process is included.
            foreach (var pid in GetDeviceStateApplication(true).Select(s => s.ProcessID))
                NAudio.App.ApplicationVolume.SetApplicationMute(pid, mute);
        }

        #endregion

        #region SetGet Volume

        /// <summary>
        ///     set value to others
        /// </summary>
        /// <param name="volume"></param>
        public static void VolumeAnotherApplication(int volume)
        {
            // The volume is passed unchanged to every listed process except this one, and no range
            // check is made here.
            foreach (
                var pid in
                    GetDeviceStateApplication().Select(s => s.ProcessID))
                NAudio.App.ApplicationVolume.SetApplicationVolume(pid, volume);
        }

        public static void VolumeAllApplication(int volume)
        {
            foreach (var pid in GetDeviceStateApplication(true).Select(s => s.ProcessID))
                NAudio.App.ApplicationVolume.SetApplicationVolume(pid, volume);
        }

        #endregion

        #region Balance Volume 

        /// <summary>
        /// Channel 0 gets volume/100 as its scalar, so 75 becomes 0.75.
        /// </summary>
        public static void SetMasterVolumeLeft(int volume)
        {
            using var deviceEnum = new MMDeviceEnumerator();

            using var defaultdevice = deviceEnum.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);

            defaultdevice.AudioEndpointVolume.Channels[0].VolumeLevelScalar =
                volume / (float) 100;
        }

        /// <summary>
        /// Writes channel 1, so the endpoint needs a second channel; 40 becomes 0.4.
        /// </summary>
        public static void SetMasterVolumeRight(int volume)
        {
            using var deviceEnum = new MMDeviceEnumerator();

            using var defaultdevice = deviceEnum.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);

            defaultdevice.AudioEndpointVolume.Channels[1].VolumeLevelScalar =
                volume / (float) 100;
        }

        /// <summary>
        /// With highLevel the quieter channel is raised to the louder one; without it the louder
        /// one is lowered. Example: left 0.8 and right 0.5 gives right 0.8 when true and left 0.5
        /// when false. Equal channels stay as they were.
        /// </summary>
        public static void SetMasterBalanceEqual(bool highLevel = true)
        {
            using var deviceEnum = new MMDeviceEnumerator();

            using var defaultdevice = deviceEnum.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);

            var leftChannel = defaultdevice.AudioEndpointVolume.Channels[0].VolumeLevelScalar;
            var rightChannel = defaultdevice.AudioEndpointVolume.Channels[1].VolumeLevelScalar;

            if (highLevel)
                if (leftChannel > rightChannel)
                    defaultdevice.AudioEndpointVolume.Channels[1].VolumeLevelScalar = leftChannel;
                else
                    defaultdevice.AudioEndpointVolume.Channels[0].VolumeLevelScalar = rightChannel;
            else if (leftChannel > rightChannel)
                defaultdevice.AudioEndpointVolume.Channels[0].VolumeLevelScalar = rightChannel;
            else
                defaultdevice.AudioEndpointVolume.Channels[1].VolumeLevelScalar = leftChannel;
        }

        public static int GetMasterVolumeLeft()
        {
            using var deviceEnum = new MMDeviceEnumerator();

            using var defaultdevice = deviceEnum.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);

            // Scales the scalar to 0-100 and truncates, so 0.756 returns 75.
            return (int) (defaultdevice.AudioEndpointVolume.Channels[0].VolumeLevelScalar * 100);
        }

        public static int GetMasterVolumeRight()
        {
            using var deviceEnum = new MMDeviceEnumerator();

            using var defaultdevice = deviceEnum.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);

            return (int) (defaultdevice.AudioEndpointVolume.Channels[1].VolumeLevelScalar * 100);
        }

        #endregion

        #region Save/Restore Device State

        /// <summary>
        /// Walks the IDs from EnumerateApplications and skips this process unless withCurrentApp is
        /// set. Only the first entry per ID is kept, so a process listed twice appears once.
        /// </summary>
        public static List<AudioDevice> GetDeviceStateApplication(bool withCurrentApp = false)
        {
            var list = new List<AudioDevice>();

            var currentProcess = Process.GetCurrentProcess();

            foreach (
                var pID in
                    NAudio.App.ApplicationVolume.EnumerateApplications())
                if (withCurrentApp || currentProcess.Id != pID)
                    if (!list.Any(s => s.ProcessID == pID))
                        list.Add(new AudioDevice(pID, (int) NAudio.App.ApplicationVolume.GetApplicationVolume(pID).Value,
                            NAudio.App.ApplicationVolume.GetApplicationMute(pID).Value));
            return list;
        }

        /// <summary>
        /// Writes volume and then mute for each entry. With withCurrentApp false, an entry for this
        /// process is skipped even when it is in the list.
        /// </summary>
        public static void SetDeviceStateApplication(IEnumerable<AudioDevice> listDeviceState,
            bool withCurrentApp = false)
        {
            var currentProcess = Process.GetCurrentProcess();

            foreach (var state in
                listDeviceState)
                if (withCurrentApp || currentProcess.Id != state.ProcessID)
                {
                    NAudio.App.ApplicationVolume.SetApplicationVolume(state.ProcessID, state.VolumeApp);
                    NAudio.App.ApplicationVolume.SetApplicationMute(state.ProcessID, state.MuteApp);
                }
        }

        /// <summary>
        /// Null until SaveDeviceStateApplication runs, and each save replaces it.
        /// </summary>
        private static List<AudioDevice> listSaveStateApplication;

        /// <summary>
        ///     save all Volume and Mute state by all Application
        /// </summary>
        public static void SaveDeviceStateApplication(bool withCurrentApp = false)
        {
            listSaveStateApplication = GetDeviceStateApplication(withCurrentApp);
        }

        /// <summary>
        /// Throws when no snapshot exists. Only processes in the snapshot are touched, so an app
        /// started after the save keeps its levels.
        /// </summary>
        public static void RestoreDeviceStateApplication(bool withCurrentApp = false)
        {
            if (listSaveStateApplication == null)
                throw new Exception("no restore list exist");
            
            SetDeviceStateApplication(listSaveStateApplication, withCurrentApp);
        }

        /// <summary>
        /// Lowers each other process by volumePercent of its own level, so 80 with 25 gives 80 - 20
        /// = 60. A negative percent raises the level, capped at 100: 80 with -50 gives 120, then
        /// 100. A percent above 100 drives the result below zero, and it is set to 0. Mute states
        /// are written back as they were read.
        /// </summary>
        public static void SetVolumeAnotherApplicationViaPercent(int volumePercent)
        {
            var listDev = GetDeviceStateApplication();

            foreach (var dev in listDev)
            {
                var volumecalc = dev.VolumeApp - (int)(dev.VolumeApp * volumePercent / 100.0);

                if (volumecalc > 100)
                    volumecalc = 100;

                if (volumecalc < 0)
                    volumecalc = 0;

                dev.VolumeApp = volumecalc;

            }

            SetDeviceStateApplication(listDev);
        }

        /// <summary>
        /// Mutable per-process record, filled by GetDeviceStateApplication and changed in place by
        /// SetVolumeAnotherApplicationViaPercent.
        /// </summary>
        public class AudioDevice
        {
            public AudioDevice(int processId, int volApp, bool muteApp)
            {
                ProcessID = processId;
                VolumeApp = volApp;
                MuteApp = muteApp;
            }

            public int ProcessID { get; set; }
            public bool MuteApp { get; set; }
            public int VolumeApp { get; set; }
        }

        #endregion
    }
}
