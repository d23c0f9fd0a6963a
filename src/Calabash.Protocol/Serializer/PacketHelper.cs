/*
 * Converts between messages and whole packets. ToPacket looks up the type code, serializes with
 * type names and encrypts the JSON. ReadFrom accepts only a complete packet with a known code and
 * leaves decryption to Packet.ToMessage.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace Calabash.Protocol.Serializer
{
    public static class PacketHelper
    {
        /// <summary>
        /// Reads one whole packet; null when the bytes are not one packet of a known type.
        /// </summary>
        public static Packet ReadFrom(byte[] bytes, ICryptoTransform crypto)
        {
            if (bytes == null || bytes.Length < Packet.HeaderSize) return null;
            // The prefix counts the header too: an 8-byte header plus a 24-byte body gives 32. A
            // 40-byte array with prefix 32 is rejected, so callers must split the stream first.
            if (BitConverter.ToInt32(bytes, 0) != bytes.Length) return null;
            int code = BitConverter.ToInt32(bytes, 4);
            if (MessageTypeCodes.GetType(code) == null) return null;
            return new Packet(code, bytes.Skip(Packet.HeaderSize).ToArray(), crypto);
        }

        public static Packet ToPacket(this Message message, ICryptoTransform crypto)
        {
            int code = MessageTypeCodes.GetCode(message.GetType());
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message, Packet.Settings));
            return new Packet(code, crypto == null ? json : crypto.Encrypt(json), crypto);
        }
    }
}
