/*
 * Serves one end of a named pipe as raw framed packets. Start waits for a client in the background
 * and raises Connected. ReaderAsync then loops: it reads a fixed-size header, takes the payload
 * length from it, reads that many bytes and hands both to DataReceived. WriteBytes sends frames
 * that are already built and caps how many writes are in flight. Close stops everything through a
 * cancellation token that the reader loop, the connect callback and WriteBytes check.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using brarenex.pipe.Utility;

namespace brarenex.pipe
{
    internal class PipeServer
    {
        public PipeServer(string pipeName, int connectionId)
        {
            ConnectionInfoData = new ClientConnectionInfoData
            {
                ConnectionId =connectionId,
                ConnectionName = ""
            };

            // only this user may make further instances; this user and the local system (the service) may connect
            PipeSecurity ps = null;
            // Access rules are built only on Windows; elsewhere ps stays null and the stream is
            // created without them.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                ps = new PipeSecurity();
                ps.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl,
                                   AccessControlType.Allow));
                ps.AddAccessRule(new
                    PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                                   PipeAccessRights.ReadWrite,
                                   AccessControlType.Allow));
            }

            _pipeStream = new NamedPipeServerStream(pipeName, PipeDirection.InOut, -1,
                             PipeTransmissionMode.Byte, PipeOptions.WriteThrough | PipeOptions.Asynchronous, 0, 0, ps);
            _source = new CancellationTokenSource();
        }

        /// <summary>Waits for a client; called once the events are joined, since a waiting client may come at once.</summary>
        public void Start()
        {
            _pipeStream.BeginWaitForConnection(PipeConnected, null);
        }

        public ClientConnectionInfoData ConnectionInfoData { get; set; }


        public event EventHandler<EventArgs> Connected;
        public event EventHandler<PipeEventArgs> DataReceived;
        public event EventHandler<EventArgs> PipeClosed;
        public event EventHandler<string> PipeError;

        private readonly CancellationTokenSource _source;
        private NamedPipeServerStream _pipeStream;

        /// <summary>
        /// Runs when a client connects, or when the wait ends because the stream was closed.
        /// Reading does not start here: ReaderAsync has to be started separately to receive any
        /// data.
        /// </summary>
        protected void PipeConnected(IAsyncResult ar)
        {
            try
            {
                _pipeStream.EndWaitForConnection(ar);
            }
            catch (Exception ex) // closed before a client came: an error only when not closed by this side
            {
                if (!_source.IsCancellationRequested) PipeError?.Invoke(this, "connect " + ex.Message);
                return;
            }
                Thread.Sleep(50);  // give the client a moment to catch up
                Connected?.Invoke(this, new EventArgs());
        }

       /// <summary>
       /// MaxPacketsInBuffer is static, so one limit is shared by every server and changing it
       /// affects all of them. _bufferCount counts this server's writes that have started and not
       /// yet completed.
       /// </summary>
       public static int MaxPacketsInBuffer = 30;
       private int _bufferCount = 0;
        /// <summary>
        /// Returns the write task, or null whenever nothing was written: stopped, not connected,
        /// too many writes pending or a synchronous failure. Callers must check for null before
        /// awaiting.
        /// </summary>
        public Task WriteBytes(byte[] bytes)
        {
            try
            {
                    if (!_source.IsCancellationRequested  ) {
                        if (_pipeStream.IsConnected){
                        // Increment first and test afterwards, so concurrent callers can't both
                        // slip past the limit. With 30 writes pending, the 31st sees 31 > 30,
                        // undoes its increment back to 30 and is refused.
                        if  (Interlocked.Increment(ref _bufferCount) <= MaxPacketsInBuffer)
                        {
                           return _pipeStream.WriteAsync(bytes, 0, bytes.Length).ContinueWith(t =>
                           {
                               // The decrement comes before the rethrow, so a failed write still
                               // frees its slot.
                               Interlocked.Decrement(ref _bufferCount);
                               t.GetAwaiter().GetResult(); // a failed write fails the returned task
                           });
                        }
                        else
                        {
                            Interlocked.Decrement(ref _bufferCount);
                            PipeError?.Invoke(this, "write buffer is full " + _bufferCount);
                            return null;
                        }
                        }else
                        {
                            Console.WriteLine("Server Pipe ist nicht verbunden");
                            return null;
                        }
                    } 
                    else return null;
            }
            catch (Exception ex)
            {
                PipeError?.Invoke(this, "write " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Loops because a pipe read can return fewer bytes than asked for. A read of 0 means the
        /// other end closed; the method then returns 0 even if part of the buffer was already
        /// filled.
        /// </summary>
        private int ReadFully(byte[] buffer)
        {
            var total = 0;
            while (total < buffer.Length)
            {
                var read = _pipeStream.Read(buffer, total, buffer.Length - total);
                if (read == 0) return 0;
                total += read;
            }
            return total;
        }

        /// <summary>
        /// Payloads up to 81920 bytes go into one exact-size array. Larger ones are read in chunks
        /// into a MemoryStream, so memory grows with the bytes that actually arrive rather than
        /// being allocated in one block from the header's length. For 200000 bytes the reads ask
        /// for 81920, 81920 and 36160. Returns null if the stream ends early.
        /// </summary>
        private byte[] ReadData(int length)
        {
            const int chunkSize = 81920;
            if (length <= chunkSize)
            {
                var small = new byte[length];
                return ReadFully(small) == 0 ? null : small;
            }
            using (var ms = new MemoryStream())
            {
                var chunk = new byte[chunkSize];
                var remaining = length;
                while (remaining > 0)
                {
                    var read = _pipeStream.Read(chunk, 0, Math.Min(chunk.Length, remaining));
                    if (read == 0) return null;
                    ms.Write(chunk, 0, read);
                    remaining -= read;
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Events are raised on this reader thread, so a DataReceived handler that blocks holds up
        /// all further reading. Every exit except the cancellation check raises PipeClosed.
        /// </summary>
        public Task ReaderAsync()
        {
            // a thread of its own: the loop blocks on the pipe for as long as the connection lives
            return Task.Factory.StartNew(() =>


            {
                while (true)
                {
                    if (_source.IsCancellationRequested) return;
                    try
                    {
                        {
                            var headerbytes = new byte[PacketSerializer.HeaderLength];
                            if (ReadFully(headerbytes) == 0)
                            {
                                PipeClosed?.Invoke(this, EventArgs.Empty);
                                return;
                            }
                            // BitConverter uses the machine's byte order. The header must be at
                            // least 11 bytes for this 4-byte read at offset 7.
                            var dataLength = BitConverter.ToInt32(headerbytes, 7); // DataLength in Header
                            if (dataLength < 0)
                            {
                                PipeError?.Invoke(this, "read invalid data length " + dataLength);
                                PipeClosed?.Invoke(this, EventArgs.Empty);
                                return;
                            }
                            var bytData = ReadData(dataLength);
                            if (bytData == null)
                            {
                                PipeClosed?.Invoke(this, EventArgs.Empty);
                                return;
                            }

                            DataReceived?.Invoke(this, new PipeEventArgs(headerbytes, bytData));
                        }
                    }
                    catch (Exception ex)
                    {
                        if (!_source.IsCancellationRequested) PipeError?.Invoke(this, "read " + ex.Message);
                        PipeClosed?.Invoke(this, EventArgs.Empty); // the stream is broken: reading again only fails again
                        return;
                    }
                }
            }, TaskCreationOptions.LongRunning
            );
        }


        /// <summary>
        /// Draining waits until the client has read what was written; WaitForPipeDrain is
        /// Windows-only. Cancelling before closing lets the reader loop and the connect callback
        /// treat their resulting exceptions as a normal stop, not as errors. Nulling the stream
        /// makes a second Close do nothing.
        /// </summary>
        public void Close()
        {
            if (_pipeStream == null) return;
            try
            {
                  if (_pipeStream.IsConnected && Environment.OSVersion.Platform == PlatformID.Win32NT)
                    {
                       _pipeStream.WaitForPipeDrain();
                    }
                   _source.Cancel();
                    _pipeStream.Close();
                    
                    _pipeStream.Dispose();
                    _pipeStream = null;
            }
            catch (Exception ex)
            {
                PipeError?.Invoke(this, "close " + ex.Message);
            }
        }

        public void Flush()
        {
             _pipeStream.Flush();
        }

         /// <summary>
         /// Carries one frame as raw bytes: HeaderBytes is the whole fixed-size header, length
         /// field included, and DataBytes is a payload of exactly that length.
         /// </summary>
         public class PipeEventArgs : EventArgs
    {
        public PipeEventArgs(byte[] headerBytes, byte[] dataBytes)
        {
            DataBytes = dataBytes;
            HeaderBytes = headerBytes;
        }

        public byte[] DataBytes { get; protected set; }
        public byte[] HeaderBytes { get; protected set; }
    }
    }
}
