using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using brarenex.pipe.Utility;

namespace brarenex.pipe
{
    /// <summary>
    /// One named party on the pipe: connects to the Server, registers its name and guid, sends
    /// packets to other clients by name and to the monitor, and raises what it receives.
    /// </summary>
    public class Client
    {
        private static readonly List<Client> ConnectedClients = new List<Client>();

        private readonly Dictionary<int, string> _requesters = new Dictionary<int, string>();
        private readonly object _writeLock = new object();
        private NamedPipeClientStream _stream;
        private TaskCompletionSource<bool> _registered;
        private bool _monitor;
        private volatile bool _connected;
        private int _requestId;
        private ushort _packetId;

        public Client(string name, string guid)
        {
            Name = name;
            Guid = guid;
        }

        /// <summary>The pipe name: the environment variable BRARENEX_PIPE, else "brarenex".</summary>
        public static string DefaultPipeName { get; set; } =
            Environment.GetEnvironmentVariable("BRARENEX_PIPE") ?? "brarenex";

        public string PipeName { get; set; } = DefaultPipeName;
        public string Name { get; }
        public string Guid { get; }
        public bool IsConnected => _connected;

        /// <summary>
        /// Whether the server is a monitor; a client that is not connected itself asks the first
        /// connected client of this process.
        /// </summary>
        public bool MonitorConnected => Connected()?._monitor == true;

        public event EventHandler<PipeEventArgs> DataReceived;
        public event EventHandler<string> Error;
        public event EventHandler<ConnectionEventArgs> MessageSend;

        /// <summary>
        /// Connects to the pipe, waiting while no server is there; the task completes when the
        /// server has registered this client.
        /// </summary>
        public Task Connect()
        {
            _registered = new TaskCompletionSource<bool>();
            Task.Factory.StartNew(() =>
            {
                try
                {
                    _stream = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                    _stream.Connect();
                    Write(new Packet { PacketType = PacketType.Registration, IdSender = Name, Data1 = Guid });
                    Packet packet;
                    while ((packet = PacketSerializer.Read(_stream)) != null) Receive(packet);
                    Error?.Invoke(this, "pipe closed");
                }
                catch (Exception e)
                {
                    Error?.Invoke(this, e.Message);
                    _registered.TrySetException(e);
                }
                finally
                {
                    _connected = false;
                    lock (ConnectedClients) ConnectedClients.Remove(this);
                }
            }, TaskCreationOptions.LongRunning);
            return _registered.Task;
        }

        private void Receive(Packet packet)
        {
            if (packet.PacketType == PacketType.Ack && packet.Category == Category.Setting)
            {
                _monitor = packet.Data1 is true;
                _connected = true;
                lock (ConnectedClients) ConnectedClients.Add(this);
                _registered.TrySetResult(true);
                return;
            }

            if (packet.PacketType == PacketType.Req)
                lock (_requesters) _requesters[packet.RequestId] = packet.IdSender;
            // handed on, so that a slow handler holds no later packet
            Task.Run(() => DataReceived?.Invoke(this, new PipeEventArgs(packet)));
        }

        /// <summary>
        /// Sends a packet to the client named by IdReceiver. Without one it answers the client whose
        /// request had the same RequestId, else it goes to the server.
        /// </summary>
        public void Send(Packet packet)
        {
            packet.IdSender = Name;
            if (string.IsNullOrEmpty(packet.IdReceiver))
                lock (_requesters)
                    if (_requesters.TryGetValue(packet.RequestId, out var requester))
                    {
                        packet.IdReceiver = requester;
                        packet.PacketType = PacketType.Res;
                    }

            if (packet.PacketType == PacketType.Req && packet.RequestId == 0)
                packet.RequestId = Interlocked.Increment(ref _requestId);
            Write(packet);
            MessageSend?.Invoke(this, new ConnectionEventArgs(packet.IdReceiver, PipeState.Connected));
        }

        public void SendDataToMonitor<T>(T data, string dataInfo)
        {
            var client = Connected() ?? throw new InvalidOperationException("no client connected");
            client.Write(new Packet
            {
                IdSender = client.Name, IdReceiver = Server.MonitorName, PacketType = PacketType.Send,
                Category = Category.Info, DataInfo = dataInfo, Data1 = data
            });
        }

        private Client Connected()
        {
            if (IsConnected) return this;
            lock (ConnectedClients) return ConnectedClients.FirstOrDefault(c => c.IsConnected);
        }

        private void Write(Packet packet)
        {
            lock (_writeLock)
            {
                packet.PacketId = ++_packetId;
                var bytes = packet.ToBytes();
                _stream.Write(bytes, 0, bytes.Length);
                _stream.Flush();
            }
        }

        public void Close()
        {
            _stream?.Dispose();
        }

        public class PipeEventArgs : EventArgs
        {
            public PipeEventArgs(Packet packet)
            {
                PData = packet;
            }

            public Packet PData { get; }
        }

        public class ConnectionEventArgs : EventArgs
        {
            public ConnectionEventArgs(string name, PipeState state)
            {
                Name = name;
                State = state;
            }

            public string Name { get; }
            public PipeState State { get; }
        }
    }
}
