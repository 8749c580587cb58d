/*
 * Plain holder for one process's ID, name, mute state and volume.
 */
namespace hc_SoundPlayer.Device
{
    public class AppState
    {
        public int ProcessId { get; set; }
        public string Name { get; set; }
        public bool Mute { get; set; }
        public int Volume { get; set; }
    }
}
