using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using brarenex.pipe.Utility;

namespace brarenex.pipe
{
    /// <summary>
    /// The server side of the pipe: accepts any number of clients on one pipe name, one PipeServer
    /// per connection, registers them by name and passes each packet on to the client it names.
    /// Packets addressed to no client, or to the monitor, are raised through DataReceived.
    /// </summary>
    public class Server
    {
        public const string MonitorName = "monitor";

        private readonly string _pipeName;
        private readonly List<PipeServer> _connections = new List<PipeServer>();
        private int _connectionId;
        private volatile bool _stopped;

        public Server(string pipeName)
        {
            _pipeName = pipeName;
        }

        /// <summary>Whether this server is the monitor that clients broadcast to.</summary>
        public bool Monitor { get; set; } = true;

        public event EventHandler<string> ClientRegistered;
        public event EventHandler<Packet> DataReceived;
        public event EventHandler<string> Error;

        public void Start()
        {
            _stopped = false;
            // two waiting instances, so that one always holds the pipe name while the other
            // takes a client (under Mono the name goes when its last instance closes)
            Listen();
            Listen();
        }

        private void Listen()
        {
            if (_stopped) return;
            var pipeServer = new PipeServer(_pipeName, Interlocked.Increment(ref _connectionId));
            lock (_connections) _connections.Add(pipeServer);
            pipeServer.Connected += (s, e) =>
            {
                Listen();
                pipeServer.ReaderAsync();
            };
            pipeServer.DataReceived += (s, e) => Route(pipeServer, PacketSerializer.FromBytes(e.DataBytes));
            pipeServer.PipeClosed += (s, e) =>
            {
                lock (_connections) _connections.Remove(pipeServer);
                pipeServer.Close();
            };
            pipeServer.PipeError += (s, e) => Error?.Invoke(this, e);
            pipeServer.Start();
        }

        /// <summary>Sends a packet from the monitor to the client named by IdReceiver.</summary>
        public bool Send(Packet packet)
        {
            packet.IdSender = MonitorName;
            var target = Find(packet.IdReceiver);
            target?.WriteBytes(packet.ToBytes());
            return target != null;
        }

        private PipeServer Find(string name)
        {
            lock (_connections)
                return _connections.LastOrDefault(c => c.ConnectionInfoData.ConnectionName == name);
        }

        private void Route(PipeServer from, Packet packet)
        {
            if (packet.PacketType == PacketType.Registration)
            {
                from.ConnectionInfoData.ConnectionName = packet.IdSender;
                from.WriteBytes(new Packet
                {
                    IdSender = MonitorName, IdReceiver = packet.IdSender, PacketType = PacketType.Ack,
                    Category = Category.Setting, Data1 = Monitor
                }.ToBytes());
                ClientRegistered?.Invoke(this, packet.IdSender);
                return;
            }

            if (string.IsNullOrEmpty(packet.IdReceiver) || packet.IdReceiver == MonitorName)
            {
                DataReceived?.Invoke(this, packet);
                return;
            }

            var target = Find(packet.IdReceiver);
            if (target != null)
            {
                target.WriteBytes(packet.ToBytes());
                return;
            }

            from.WriteBytes(new Packet
            {
                IdSender = MonitorName, IdReceiver = packet.IdSender, PacketType = PacketType.Res,
                Command = packet.Command, RequestId = packet.RequestId, Code = Code.F,
                Data1 = "client not connected: " + packet.IdReceiver
            }.ToBytes());
        }

        public void Stop()
        {
            _stopped = true;
            List<PipeServer> connections;
            lock (_connections)
            {
                connections = _connections.ToList();
                _connections.Clear();
            }
            foreach (var connection in connections) connection.Close();
        }
    }
}
