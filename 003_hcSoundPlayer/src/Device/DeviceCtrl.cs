using System;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using NAudio.App;
using System.Linq;
using System.Collections.Generic;

namespace hc_SoundPlayer.Device
{
    public class DeviceCtrl
    {
        private DirectSoundOut outputDevice;
        private MMDeviceEnumerator DevEnum;

        /// <summary>
        /// Id is the position in the active render list; AppStateList is read using that same
        /// number.
        /// </summary>
        public static List<OutputDevice> GetOutputDevices()
        {
            var devEnum = new MMDeviceEnumerator();
            var ctr = 0;

            var list = (from MMDevice s in devEnum.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                                       let devid = ctr++
                                       select
                                           new OutputDevice
                                           {
                                               Name = s.FriendlyName,
                                               Id = devid,
                                               IsDefault = devid == GetDefaultAudioDeviceIndex(devEnum),
                                               Mute = s.AudioEndpointVolume.Mute,
                                               Volume = (int)(s.AudioEndpointVolume.MasterVolumeLevelScalar * 100),
                                               AppStateList = GetDeviceStateApp(devid)
                                           }).ToList();
            return list;
        }

        /// <summary>
        /// The default flag and the app list are based on render devices even though capture
        /// devices are listed here.
        /// </summary>
        public static List<OutputDevice> GetInputDevices()
        {
            var devEnum = new MMDeviceEnumerator();
            var ctr = 0;

            var list = (from MMDevice s in devEnum.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                                       let devid = ctr++
                                       select
                                           new OutputDevice
                                           {
                                               Name = s.FriendlyName,
                                               Id = devid,
                                               IsDefault = devid == GetDefaultAudioDeviceIndex(devEnum),
                                               Mute = s.AudioEndpointVolume.Mute,
                                               Volume = (int)(s.AudioEndpointVolume.MasterVolumeLevelScalar * 100),
                                               AppStateList = GetDeviceStateApp(devid)
                                           }).ToList();
            return list;
        }

        internal static List<AppState> GetDeviceStateApp(int id)
        {
            var list = new List<AppState>();

            foreach (var procId
                in ApplicationVolume.EnumerateApplications(id))
            {
                // Only the first session per process id is kept.
                if (!list.Any(s => s.ProcessId == procId)) 
                 list.Add(new AppState()
                 {
                     ProcessId = procId,
                     Name = System.Diagnostics.Process.GetProcessById(procId).ProcessName,
                     Volume =  (int) ApplicationVolume.GetApplicationVolume(procId, id).Value,
                     Mute = ApplicationVolume.GetApplicationMute(procId, id).Value
                 });
            }
            return list;
        }

        public static int GetDefaultAudioDeviceIndex(MMDeviceEnumerator devEnum)
        {
            for (var i = 0; i < devEnum.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).Count(); i++)
            {
                if (devEnum.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)[i].ID ==
                    devEnum.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).ID)
                {
                    return i;
                }
            }
            return -1;
        }

    }
}
