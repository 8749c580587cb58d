using System.Text;
using Newtonsoft.Json;

namespace brarenex.pipe
{
    /// <summary>A command's answer: an object carried as JSON, with a result code and a message.</summary>
    public class PacketData : IPacketData
    {
        public Security Security { get; set; }
        public string DataInfo { get; set; }
        public DataType DataType { get; set; } = DataType.Json;
        public object Data { get; set; }
        public Code Code { get; set; }
        public string Message { get; set; }

        byte[] IPacketData.Data
        {
            get => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Data));
            set => Data = JsonConvert.DeserializeObject(Encoding.UTF8.GetString(value));
        }
    }

    /// <summary>An answer that is plain text.</summary>
    public class StringData : IPacketData
    {
        public StringData(byte[] data)
        {
            Data = data;
        }

        public Security Security { get; set; }
        public string DataInfo { get; set; }
        public DataType DataType { get; set; } = DataType.String;
        public byte[] Data { get; set; }
    }
}
