/*
 * Builds lists of active render and capture endpoints as OutputDevice records, each numbered by
 * its position in the enumeration. For every endpoint it reads the mute flag and the master level
 * as a whole percent. It flags the default by comparing that position with a default index, and
 * gathers per-process session states through GetDeviceStateApp using the same position number.
 * GetDefaultAudioDeviceIndex finds the default render endpoint by matching endpoint ids.
 */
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
            // The let clause bumps the counter as ToList runs the query, so three active endpoints
            // get Ids 0, 1 and 2 in enumeration order.
            var ctr = 0;

            return (from MMDevice s in devEnum.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                                       let devid = ctr++
                                       select
                                           new OutputDevice
                                           {
                                               // IsDefault calls GetDefaultAudioDeviceIndex once
                                               // per endpoint. If the default is not in the active
                                               // list, that call returns -1 and no entry is
                                               // flagged. Volume is truncated, so a scalar of 0.555
                                               // gives 55.
                                               Name = s.FriendlyName,
                                               Id = devid,
                                               IsDefault = devid == GetDefaultAudioDeviceIndex(devEnum),
                                               Mute = s.AudioEndpointVolume.Mute,
                                               Volume = (int)(s.AudioEndpointVolume.MasterVolumeLevelScalar * 100),
                                               AppStateList = GetDeviceStateApp(devid)
                                           }).ToList();
        }

        /// <summary>
        /// The default flag and the app list are those of the capture devices listed here.
        /// </summary>
        public static List<OutputDevice> GetInputDevices()
        {
            var devEnum = new MMDeviceEnumerator();
            var ctr = 0;

            return (from MMDevice s in devEnum.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                                       let devid = ctr++
                                       select
                                           new OutputDevice
                                           {
                                               Name = s.FriendlyName,
                                               Id = devid,
                                               IsDefault = devid == InputAudioDevice.GetDefaultAudioDeviceIndex(),
                                               Mute = s.AudioEndpointVolume.Mute,
                                               Volume = (int)(s.AudioEndpointVolume.MasterVolumeLevelScalar * 100),
                                               AppStateList = GetDeviceStateApp(devid, DataFlow.Capture)
                                           }).ToList();
        }

        /// <summary>
        /// Returns an empty list when no sessions are enumerated. The flow picks render or capture,
        /// with render as the default.
        /// </summary>
        internal static List<AppState> GetDeviceStateApp(int id, DataFlow flow = DataFlow.Render)
        {
            var list = new List<AppState>();

            foreach (var procId
                in ApplicationVolume.EnumerateApplications(id, flow))
            {
                // Only the first session per process id is kept.
                if (!list.Any(s => s.ProcessId == procId)) 
                try
                {
                 // The process name is looked up first, so a process that has exited throws before
                 // its volume and mute are read, and nothing is added for it.
                 list.Add(new AppState()
                 {
                     ProcessId = procId,
                     Name = System.Diagnostics.Process.GetProcessById(procId).ProcessName,
                     Volume =  (int) ApplicationVolume.GetApplicationVolume(procId, id, flow).Value,
                     Mute = ApplicationVolume.GetApplicationMute(procId, id, flow).Value
                 });
                }
                catch (Exception e) when (e is ArgumentException || e is InvalidOperationException)
                {
                    // the process, and with it its session, has ended since the sessions were listed
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the position of the default multimedia render endpoint in the active render
        /// list, or -1 when it is not there.
        /// </summary>
        public static int GetDefaultAudioDeviceIndex(MMDeviceEnumerator devEnum)
        {
            // The active list and the default endpoint are fetched again on every pass, and the
            // endpoint ids are compared as strings.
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
