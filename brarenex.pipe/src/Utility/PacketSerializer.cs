using System;
using System.IO;

namespace brarenex.pipe.Utility
{
    /// <summary>
    /// The frame PipeServer reads: an 11-byte header (version, packet type, category, packet id,
    /// security, data type, then the Int32 data length at offset 7) followed by the data.
    /// </summary>
    public static class PacketSerializer
    {
        public const int HeaderLength = 11;

        public static byte[] ToBytes(Packet packet)
        {
            var data = packet.Data;
            var bytes = new byte[HeaderLength + data.Length];
            bytes[0] = packet.Version;
            bytes[1] = (byte)packet.PacketType;
            bytes[2] = (byte)packet.Category;
            BitConverter.GetBytes(packet.PacketId).CopyTo(bytes, 3);
            bytes[5] = (byte)packet.Security;
            bytes[6] = (byte)packet.DataType;
            BitConverter.GetBytes(data.Length).CopyTo(bytes, 7);
            data.CopyTo(bytes, HeaderLength);
            return bytes;
        }

        public static Packet FromBytes(byte[] dataBytes)
        {
            return new Packet { Data = dataBytes };
        }

        /// <summary>Reads one frame; null when the stream ends or the length is invalid.</summary>
        public static Packet Read(Stream stream)
        {
            var header = ReadFully(stream, HeaderLength);
            if (header == null) return null;
            var length = BitConverter.ToInt32(header, 7);
            if (length < 0) return null;
            var data = ReadFully(stream, length);
            return data == null ? null : FromBytes(data);
        }

        private static byte[] ReadFully(Stream stream, int length)
        {
            var buffer = new byte[length];
            var total = 0;
            while (total < length)
            {
                var read = stream.Read(buffer, total, length - total);
                if (read == 0) return null;
                total += read;
            }
            return buffer;
        }
    }
}
