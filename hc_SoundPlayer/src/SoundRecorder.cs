/*
 * Records from input device 0 into an in-memory WAV stream and exposes the finished bytes. Start
 * sets up the capture source at 44100 Hz with the device's own channel count, connects it to a
 * WaveFileWriter over a MemoryStream and starts capturing. Each incoming buffer is written as it
 * arrives. Stop, or the source's own stopped event, disposes the source and the writer, and Stop
 * then copies the stream into RecBytes.
 */
using System;
using System.IO;
using NAudio.Wave;

namespace hc_SoundPlayer
{
    public class SoundRecorder
    {
        private WaveIn waveSource;
        private MemoryStream waveStream;
        private WaveFileWriter waveFileWriter;

        public byte[] RecBytes { get; private set; }

        /// <summary>
        /// Must follow Start, since waveStream is null until then. The bytes are taken once the
        /// source has stopped and the writer is disposed, so the last buffers are in them.
        /// </summary>
        public void Stop()
        {
            if (waveSource != null)
            {
                waveSource.Dispose();
                waveSource = null;
            }

            if (waveFileWriter != null)
            {
                waveFileWriter.Dispose();
                waveFileWriter = null;
            }

            RecBytes = waveStream.ToArray();
        }

        public void Start()
        {
            waveSource = new WaveIn
            {
                DeviceNumber = 0,
            };

            // The channel count comes from device 0's capabilities, so a stereo device records two
            // channels.
            waveSource.WaveFormat = new WaveFormat(44100, WaveIn.GetCapabilities(waveSource.DeviceNumber).Channels);
            waveSource.DataAvailable += waveSource_DataAvailable;
            waveSource.RecordingStopped += waveSource_RecordingStopped;


            waveStream = new MemoryStream();
            waveFileWriter = new WaveFileWriter(waveStream, waveSource.WaveFormat);


            waveSource.StartRecording();
        }

        private void waveSource_DataAvailable(object sender, WaveInEventArgs e)
        {
            // Buffers that arrive after the writer is disposed are dropped.
            if (waveFileWriter != null)
            {
                waveFileWriter.Write(e.Buffer, 0, e.BytesRecorded);
                waveFileWriter.Flush();
            }
        }

        private void waveSource_RecordingStopped(object sender, StoppedEventArgs e)
        {
            // The null checks let this handler and Stop run in either order without disposing
            // twice.
            if (waveSource != null)
            {
                waveSource.Dispose();
                waveSource = null;
            }

            if (waveFileWriter != null)
            {
                waveFileWriter.Dispose();
                waveFileWriter = null;
            }
        }
    }
}
