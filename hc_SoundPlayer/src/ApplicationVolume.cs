using System.Collections.Generic;
using System.Linq;
using NAudio.CoreAudioApi;

namespace NAudio.App
{
    /// <summary>
    /// Volume and mute per application, through the audio sessions of a render (or, where asked, a
    /// capture) device: the default one, or the one at deviceIndex among the active devices of that
    /// flow. Volumes are percent, 0-100.
    /// </summary>
    public static class ApplicationVolume
    {
        public static IEnumerable<int> EnumerateApplications(int deviceIndex = -1, DataFlow flow = DataFlow.Render)
        {
            return Sessions(deviceIndex, null, flow).Select(s => (int)s.GetProcessID).ToList();
        }

        public static float? GetApplicationVolume(int pid, int deviceIndex = -1, DataFlow flow = DataFlow.Render)
        {
            return Sessions(deviceIndex, pid, flow).FirstOrDefault()?.SimpleAudioVolume.Volume * 100;
        }

        public static bool? GetApplicationMute(int pid, int deviceIndex = -1, DataFlow flow = DataFlow.Render)
        {
            return Sessions(deviceIndex, pid, flow).FirstOrDefault()?.SimpleAudioVolume.Mute;
        }

        public static void SetApplicationVolume(int pid, float level)
        {
            foreach (var session in Sessions(-1, pid))
                session.SimpleAudioVolume.Volume = level / 100;
        }

        public static void SetApplicationMute(int pid, bool mute)
        {
            foreach (var session in Sessions(-1, pid))
                session.SimpleAudioVolume.Mute = mute;
        }

        private static IEnumerable<AudioSessionControl> Sessions(int deviceIndex, int? pid = null, DataFlow flow = DataFlow.Render)
        {
            var enumerator = new MMDeviceEnumerator();
            var device = deviceIndex > -1
                ? enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active)[deviceIndex]
                : enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia);
            var sessions = device.AudioSessionManager.Sessions;
            for (var i = 0; i < sessions.Count; i++)
                if (pid == null || sessions[i].GetProcessID == pid)
                    yield return sessions[i];
        }
    }
}
