/*
 * Describes a playback device with the same fields as the capture-device class; its static list
 * method returns a new empty list on every call.
 */
using System.Collections.Generic;
using NAudio.CoreAudioApi;

namespace hc_SoundPlayer.Device
{
    public class OutputDevice
    {
        public string Name { get; set; }
        public int Id { get; set; }
        public bool IsDefault { get; set; }
        public bool Mute { get; set; }
        public int Volume { get; set; }
        public List<AppState> AppStateList { get; set; }
        public OutputDevice()
        {
            AppStateList = new List<AppState>();
        }


        public static List<OutputDevice> GetDeviceList()
        {
            return new List<OutputDevice>();
        }
    }
}
