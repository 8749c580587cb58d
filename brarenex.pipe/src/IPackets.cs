/*
 * Describes a packet as two contracts: a header with version, sender and receiver ids, kind,
 * category, packet id and payload length, and a data part holding the payload with its format and
 * protection.
 */
using System;
using System.Net.Sockets;

namespace brarenex.pipe
{
   
    public interface IPacketHeader
    {
        byte Version { get; }
        string IdReceiver { get; set; }
        string IdSender { get; }
        PacketType PacketType { get; set; }
        Category Category { get; set; }
        UInt16 PacketId { get; set; }
        int DataLength { get; }
    }

    public interface IPacketData
    {
        Security Security { get; set; }
        string DataInfo { get; set; }
        DataType DataType { get; set; }
        byte[] Data { get; set; }
    }
}
