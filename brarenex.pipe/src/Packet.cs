using System;
using System.Text;
using System.Threading.Tasks;
using brarenex.pipe.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace brarenex.pipe
{
    /// <summary>
    /// One message on the pipe: the header fields, the command with its request id and result code,
    /// and two data fields. On the wire it is the 11-byte header, then the packet as JSON.
    /// </summary>
    public class Packet : IPacketHeader, IPacketData
    {
        public byte Version { get; set; } = 1;
        public string IdReceiver { get; set; }
        public string IdSender { get; set; }
        public PacketType PacketType { get; set; } = PacketType.Req;
        public Category Category { get; set; } = Category.Command;
        public ushort PacketId { get; set; }
        [JsonIgnore] public int DataLength => Data.Length;
        public Security Security { get; set; }
        public string DataInfo { get; set; }
        public DataType DataType { get; set; } = DataType.Json;

        /// <summary>The packet as JSON, the data part of its frame.</summary>
        [JsonIgnore]
        public byte[] Data
        {
            get => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this));
            set => JsonConvert.PopulateObject(Encoding.UTF8.GetString(value), this);
        }

        public Command Command { get; set; }
        public int RequestId { get; set; }
        public Code Code { get; set; }
        public object Data1 { get; set; }
        public int Data2 { get; set; }

        public Task<T> Data1Async<T>()
        {
            return Task.Run(() => Data1 switch
            {
                null => default,
                T t => t,
                JToken token => token.ToObject<T>(),
                _ => JToken.FromObject(Data1).ToObject<T>()
            });
        }

        /// <summary>The answer to this request: same command and request id, back to its sender.</summary>
        public Packet Reply(IPacketData data)
        {
            var reply = new Packet
            {
                IdReceiver = IdSender, PacketType = PacketType.Res, Command = Command, RequestId = RequestId,
                DataInfo = data?.DataInfo
            };
            if (data is PacketData packetData)
            {
                reply.Code = packetData.Code;
                reply.Data1 = packetData.Data ?? packetData.Message;
            }
            else if (data != null)
                reply.Data1 = Encoding.UTF8.GetString(data.Data);
            return reply;
        }

        public byte[] ToBytes() => PacketSerializer.ToBytes(this);
    }
}
