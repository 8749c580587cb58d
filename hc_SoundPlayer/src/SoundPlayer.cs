/*
 * Plays an MP3 or WAV stream, or an audio file, through DirectSound on an active render endpoint.
 * It also reads and sets that endpoint's master and session volume and mute. Play stores the
 * source and a matching replay delegate, builds a reader into the shared wave field and hands over
 * to StartPlay, which stops any current output, applies the volume, opens the device and starts
 * it. With a playtime, a timer stops playback after that many seconds, and until then each natural
 * end replays the sound through StopIntern. Stop, the timer and the PlaybackStopped handler stop
 * under one lock, and the handler then raises Progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.IO;
using System.Timers;

namespace hc_SoundPlayer
{

    public class SoundPlayer
    {
        public enum State { Paused, Playing, Stopped }

        private DirectSoundOut outputDevice;
        private MMDeviceEnumerator DevEnum;
        private IWaveProvider wave;

        /// <summary>
        /// returns count of SoundInstance Playing
        /// </summary>
        public static int PlayingInstances { get; private set; }
        /// <summary>
        /// Set true when output starts and false in StopIntern; Pause leaves it unchanged.
        /// </summary>
        public bool IsPlaying { get; set; }
        public State PlaybackState { get; set; }

        /// <summary>
        /// if SoundPlayer instance is used in Mutli Thread and there are instances running (e.g. CountDown timer) then the volume/mute is Locked
        /// </summary>
        public bool Lock_Control_MuteAndVolume { get; set; }
        

        #region Init
        /// <summary>
        /// The endpoint index and the state snapshot are taken before the session volume is set to
        /// 100. RestoreAudioDeviceState with no argument therefore brings back the levels from
        /// before this player existed.
        /// </summary>
        public SoundPlayer()
        {
            autostop = new Timer();
            autostop.Elapsed += Timer_Elapsed;

            DevEnum = new MMDeviceEnumerator();
            SelectedDevice = this.GetDefaultAudioDeviceIndex();
            SaveActuellAudioDeviceState();
            VolumeApp = 100; // Lautstärke auf 100% setzen
        }
        #endregion 

        /// <returns>Liste mit AudioDevice Name</returns>
        public IEnumerable<string> GetOutputDevices()
        {
            // Names come in the order of the active render list, the same order SelectedDevice
            // indexes.
            return DevEnum.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).Select(s => s.FriendlyName);
        }

        /// <summary>
        /// Spielt einen Sound wahlweise als String Filepath oder Stream
        /// </summary>
        /// <param name="sound">Stream oder Filepath String</param>
        /// <param name="playtime">Länge, wie lange der Sound spielen soll (in Sekunden)</param>
        /// <param name="volume">-1 = nicht gesetzt, Wert 0-100</param>
        public string Play(Stream sound, int playtime = 0, int volume = 0)
        {
            //Check if Output Device exist and Pausing Music then Play
            if (outputDevice != null && outputDevice.PlaybackState == NAudio.Wave.PlaybackState.Paused)
            {
                // A paused player resumes and ignores the new sound, playtime and volume.
                outputDevice.Play();
                return "Play after Pause";
            }

            //Check Stream
            if (sound == null || sound.Length < 1)
                return "Stream is Empty or Null";

            // Copies the input from its current position into a stream the player owns, which
            // replay rewinds and reads again.
            soundStream = new MemoryStream();
            sound.CopyTo(soundStream);
            ReplaySound = ReplayStream;

            try
            {
                // Compares the 8 bytes at offset 8 with a fixed signature. A match is read by
                // WaveFileReader and anything else by Mp3FileReader. A reader that throws falls to
                // the catch and returns the error text below.
                soundStream.Position = 8;
                var buffer = new byte[8];

                soundStream.Read(buffer, 0, 8);
                soundStream.Position = 0;

                if (buffer.SequenceEqual(new byte[8] { 0x57, 0x41, 0x56, 0x45, 0x66, 0x6D, 0x74, 0x20 }))
                { 
                    //RiffHeader = 57, 41, 56, 45, 66, 6D, 74, 20
                    wave = new WaveFileReader(soundStream); // played in its own format

                    return StartPlay(SelectedDevice, playtime, volume);
                }
                else
                {
                    wave = new Mp3FileReader(soundStream);

                    return StartPlay(SelectedDevice, playtime, volume);
                }

             }
            catch
            { 
            }

            return "no .mp3 or .wav Stream";
        }
        
        /// <summary>
        ///  Spielt einen Sound wahlweise als String Filepath oder Stream
        /// </summary>
        /// <param name="soundfile">Stream oder Filepath String</param>
        /// <param name="playtime">Länge, wie lange der Sound spielen soll (in Sekunden)</param>
        /// <param name="volume">-1 = nicht gesetzt, Wert 0-100</param>
        public string Play(string soundfile, int playtime = 0, int volume = 0)
        {
            //Check if Output Device exist and Pausing Music then Play
            if (outputDevice != null && outputDevice.PlaybackState == NAudio.Wave.PlaybackState.Paused)
            {
                outputDevice.Play();
                return "Play after Pause";
            }

            // Set before the file check, so replay points at this path even when the method
            // returns early.
            pathSoundFile = soundfile;
            ReplaySound = ReplayFile;

            //Check File
            if (string.IsNullOrEmpty(soundfile) ||
                !File.Exists(soundfile))
                return "no Soundfile (String Empty)";

            // StartPlay initializes the output from the shared wave field set here.
            wave = new AudioFileReader(soundfile);
            var result = StartPlay(SelectedDevice, playtime, volume);
            // StartPlay has stopped what played before, with its reader and file: now this play's are kept
            _fileReader = (AudioFileReader)wave;
            pathSoundFile = soundfile;
            return result;
        } 

        #region Replay
        private string ReplayFile()
        {
            // Opens a new reader on the stored path each time, because StopIntern disposed the
            // previous one. Playtime 0 leaves the running timer and the restart flag as they are.
            wave = _fileReader = new AudioFileReader(pathSoundFile);

            return StartPlay(SelectedDevice, 0, 0);
        }
         
        /// <summary>
        /// Set by each Play to ReplayFile or ReplayStream, and called from StopIntern while restart
        /// is true.
        /// </summary>
        private Func<string> ReplaySound;
        private string pathSoundFile;
        private Stream soundStream;

        /// <summary>
        /// Same signature test as Play(Stream), run on the stored copy after rewinding it.
        /// </summary>
        private string ReplayStream()
        {
            try
            {
                soundStream.Position = 8;
                var buffer = new byte[8];

                soundStream.Read(buffer, 0, 8);
                soundStream.Position = 0;

                if (buffer.SequenceEqual(new byte[8] { 0x57, 0x41, 0x56, 0x45, 0x66, 0x6D, 0x74, 0x20 }))
                {
                    //RiffHeader = 57, 41, 56, 45, 66, 6D, 74, 20
                    wave = new WaveFileReader(soundStream); // played in its own format

                    return StartPlay(SelectedDevice, 0, 0);
                }
                else
                {
                    wave = new Mp3FileReader(soundStream);

                    return StartPlay(SelectedDevice, 0, 0);
                }
            }
            catch
            {
            }

            return "no .mp3 or .wav Stream";
        }
        #endregion
         
        /// <summary>
        /// Stops Playing Sound and Restores Volume
        /// </summary>
        public void Stop()
        {
            // Clearing restart first keeps StopIntern from starting the sound again. The timer's
            // thread and the playback thread stop one at a time.
            lock (_stopLock)
            {
                restart = false;
                StopIntern();
            }
        }

        /// <summary>
        /// True while a playtime timer runs. It makes StopIntern replay instead of finishing, and
        /// it keeps the stopped handler from closing the stream.
        /// </summary>
        private bool restart;
        private readonly object _stopLock = new object();

        public void Pause()
        {
            // Leaves the device and reader in place, so the next Play call resumes instead of
            // loading.
            if (outputDevice != null)
                outputDevice.Pause();
        }

        private string StartPlay(int index, int playtime, int volume = 0)
        {
            if (outputDevice != null)
            {
                // The handler is detached first so the old device's stop cannot close the newly
                // stored stream or raise Progress. Stop then clears the device and the call
                // repeats with outputDevice null. The repeated call's text is dropped in favour of
                // the Stop and Play message.
                outputDevice.PlaybackStopped -= OutputDevice_PlaybackStopped;
                Stop();

                StartPlay(index, playtime, volume);

                return "Stop and Play: Memory index :" + index;
            }

            try
            {
                // Index -1 gives the default endpoint; any other index is looked up in the active
                // list.
                MMDevice device = GetAudioOutputDevice(index);

                // When locked, a volume argument is ignored and the current levels stay.
                if (!Lock_Control_MuteAndVolume)
                {
                    AudioControl(device, volume);
                }

                // DirectSound entries are matched by ModuleName equal to the endpoint ID. With no
                // match FirstOrDefault yields null, reading Guid throws, and the catch stops and
                // returns the message.
                var deviceguid = DirectSoundOut.Devices.FirstOrDefault(s => s.ModuleName.Equals(device.ID)).Guid;

                outputDevice = new DirectSoundOut(deviceguid);

                if (playtime > 0)
                {
                    // Seconds become milliseconds, so playtime 5 gives 5000. Setting restart here
                    // makes natural ends replay until the timer fires.
                    autostop.Interval = 1000 * playtime;
                    autostop.Start();
                    restart = true;
                }

                outputDevice.Init(wave);
                outputDevice.Play();
                IsPlaying = true;

                // Paired with the decrement in StopIntern, which runs only while a device exists.
                PlayingInstances++;

                // Attached after Play, so the handler is linked only to a device that started.
                outputDevice.PlaybackStopped += OutputDevice_PlaybackStopped;
                  

                return "Play: memory index :" + index;
            }
            catch (Exception ex)
            {
                Stop();
                return ex.Message;
            }
        }

        /// <summary>
        /// Runs when the device stops, either at the end of the sound or after Stop. Under the lock
        /// it tears down and, while restart is set, replays. Otherwise it closes the stored stream,
        /// so that stream sound cannot be replayed afterwards. Progress is raised outside the lock.
        /// </summary>
        private void OutputDevice_PlaybackStopped(object sender, StoppedEventArgs e)
        {
            lock (_stopLock)
            {
                StopIntern();

                if (!restart && soundStream != null)
                {
                    soundStream.Flush();
                    soundStream.Close();
                }
            }

            OnProgress(new ProgressEventArgs(this));
        }

        /// <summary>
        /// After the first call outputDevice is null, so the counter drops once per playback.
        /// </summary>
        private void StopIntern()
        {
            if (outputDevice != null)
            {
                outputDevice.Stop();
                outputDevice.Dispose();
                outputDevice = null;
                IsPlaying = false;
                PlayingInstances--;
             
                if (_fileReader != null)
                {
                    _fileReader.Dispose();
                    _fileReader = null;
                }
            }

            // With no replay pending, the timer is stopped and the file path is cleared.
            if (!restart && autostop != null)
            {
                autostop.Stop();
                pathSoundFile = null;
            }

            // ReplaySound starts the same source again with playtime 0, so the timer from the
            // first Play still decides when playback ends.
            if (restart) //replay
                ReplaySound();
        }

        private bool _muteMaster;
        private bool _muteApp;
        private int _volumeMaster;
        private int _volumeApp;

        /// <summary>
        /// These four properties read the selected endpoint on every get and write it on every set;
        /// the backing fields only mirror the last value.
        /// </summary>
        public bool MuteMaster
        {
            get
            {
                _muteMaster = GetAudioOutputDevice(SelectedDevice).AudioEndpointVolume.Mute;
                return _muteMaster;
            }
            set
            {
                _muteMaster = value;

                GetAudioOutputDevice(SelectedDevice).AudioEndpointVolume.Mute = _muteMaster;
            }
        }

        /// <summary>
        /// MuteApp and VolumeApp use the SimpleAudioVolume from the endpoint's session manager, not
        /// the endpoint master level.
        /// </summary>
        public bool MuteApp
        {
            get
            {
                _muteApp = GetAudioOutputDevice(SelectedDevice).AudioSessionManager.SimpleAudioVolume.Mute;
                return _muteApp;
            }
            set
            {
                _muteApp = value;
                GetAudioOutputDevice(SelectedDevice).AudioSessionManager.SimpleAudioVolume.Mute = _muteApp;
            }
        }

        /// <summary>
        /// Maps 0-100 to the 0-1 scalar: 30 writes 0.3, and a read of 0.305 returns 30 by
        /// truncation.
        /// </summary>
        public int VolumeMaster
        {
            get
            {
                _volumeMaster =
                    (int)(GetAudioOutputDevice(SelectedDevice).AudioEndpointVolume.MasterVolumeLevelScalar * 100);

                return _volumeMaster;
            }
            set
            {
                _volumeMaster = value;
                GetAudioOutputDevice(SelectedDevice).AudioEndpointVolume.MasterVolumeLevelScalar =
                    (float)_volumeMaster / 100;
            }
        }

        public int VolumeApp
        {
            get
            {
                _volumeApp =
                    (int)(GetAudioOutputDevice(SelectedDevice).AudioSessionManager.SimpleAudioVolume.Volume * 100);

                return _volumeApp;

            }
            set
            {
                _volumeApp = value;
                GetAudioOutputDevice(SelectedDevice).AudioSessionManager.SimpleAudioVolume.Volume =
                    (float)_volumeApp / 100;
            }
        }

        /// <summary>
        /// -1 makes GetAudioOutputDevice use the system default endpoint.
        /// </summary>
        public int SelectedDevice { get; set; } = -1;

        /// <summary>
        /// Holds the snapshot from the constructor or from the latest SaveActuellAudioDeviceState
        /// call.
        /// </summary>
        public AudioDeviceState SavedAudioDeviceState { get; private set; }

        #region Audio Device State

        public class AudioDeviceState
        {
            public AudioDeviceState(int volMaster, bool muteMaster, int volApp, bool muteApp)
            {
                VolumeMaster = volMaster;
                MuteMaster = muteMaster;
                VolumeApp = volApp;
                MuteApp = muteApp;
            }

            public bool MuteMaster { get; set; }
            public bool MuteApp { get; set; }
            public int VolumeMaster { get; set; }
            public int VolumeApp { get; set; }
        }

        /// <summary>
        ///     Save DeviceState and Application Depend
        /// </summary>
        /// <returns></returns>
        public AudioDeviceState SaveActuellAudioDeviceState()
        {
            SavedAudioDeviceState = new AudioDeviceState(VolumeMaster, MuteMaster, VolumeApp, MuteApp);

            return SavedAudioDeviceState;
        }

        /// <summary>
        ///     Restore DeviceState and Mute/Volume Application Depend
        /// </summary>
        /// <param name="audioDeviceState"></param>
        public void RestoreAudioDeviceState(AudioDeviceState audioDeviceState = null)
        {
            // A passed state takes precedence over the saved one. Values are written in this
            // order: master volume, master mute, session volume, session mute.
            AudioDeviceState restore = SavedAudioDeviceState;

            if (audioDeviceState != null)
            {
                restore = audioDeviceState;
            }

            VolumeMaster = restore.VolumeMaster;
            MuteMaster = restore.MuteMaster;
            VolumeApp = restore.VolumeApp;
            MuteApp = restore.MuteApp;
        }

        #endregion

        /// <summary>
        /// Returns the position of the default multimedia endpoint in the active render list, or -1
        /// when it is not found, which GetAudioOutputDevice treats as the default. The list is
        /// enumerated again on every iteration.
        /// </summary>
        public int GetDefaultAudioDeviceIndex()
        {
            for (int i = 0; i < DevEnum.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).Count(); i++)
            {
                if (DevEnum.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)[i].ID ==
                    DevEnum.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).ID)
                {
                    return i;
                }
            }
            return -1;
        }


        #region Player 

        /// <summary>
        /// An index beyond the active list throws.
        /// </summary>
        private MMDevice GetAudioOutputDevice(int index = -1)
        {
            if (index > -1)
            {
                return DevEnum.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)[index];
            }
            return DevEnum.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        }

        /// <summary>
        /// Only a volume above 0 changes anything: both mutes are cleared, the session goes to 100
        /// and the master takes the value, so 60 plays at 60 percent master. The levels reach
        /// SelectedDevice through the properties, not through the device argument.
        /// </summary>
        private void AudioControl(MMDevice device, int volume = 0)
        {
            if (volume > 0)
            {
                MuteMaster = false;
                MuteApp = false;
                VolumeApp = 100;
                VolumeMaster = volume;
            }
        }

        private AudioFileReader _fileReader;
        private Timer autostop;

        /// <summary>
        /// Runs on a timer thread. Stop clears restart under the lock, which ends the replay loop.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Stop();
        }

        public class ProgressEventArgs : EventArgs
        {
            public ProgressEventArgs(SoundPlayer soundPlayer)
            {
                SoundPlayer = soundPlayer;
            }

            public SoundPlayer SoundPlayer { get; set; }
        }

        public event EventHandler<ProgressEventArgs> Progress;

        /// <summary>
        /// Called from the PlaybackStopped handler, with this player as both sender and payload.
        /// </summary>
        protected virtual void OnProgress(ProgressEventArgs value)
        {
            Progress?.Invoke(this, value);
        }

        #endregion
    }
}
