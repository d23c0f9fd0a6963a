using System;
using System.Text;
using Newtonsoft.Json;

namespace Calabash.Protocol.Serializer
{
    /// <summary>
    /// One framed message: a 4-byte little-endian length counting the whole packet, the 4-byte
    /// type code, then the encrypted JSON body.
    /// </summary>
    public class Packet
    {
        internal const int HeaderSize = 8;

        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            // Members declared abstract (Danmu, ServerEndpoint) carry their type, so they come back
            // as the same classes.
            TypeNameHandling = TypeNameHandling.Auto
        };

        private readonly ICryptoTransform crypto;

        internal Packet(int code, byte[] body, ICryptoTransform crypto)
        {
            Code = code;
            Body = body;
            this.crypto = crypto;
        }

        public int Code { get; private set; }

        /// <summary>
        /// The body as it travels, encrypted when a transform is set.
        /// </summary>
        public byte[] Body { get; private set; }

        public byte[] ToBytes()
        {
            byte[] data = new byte[HeaderSize + Body.Length];
            BitConverter.GetBytes(data.Length).CopyTo(data, 0);
            BitConverter.GetBytes(Code).CopyTo(data, 4);
            Body.CopyTo(data, HeaderSize);
            return data;
        }

        /// <summary>
        /// Null when the code is unknown or the body does not decode.
        /// </summary>
        public Message ToMessage()
        {
            Type type = MessageTypeCodes.GetType(Code);
            if (type == null) return null;
            try
            {
                byte[] json = crypto == null ? Body : crypto.Decrypt(Body);
                return JsonConvert.DeserializeObject(Encoding.UTF8.GetString(json), type, Settings) as Message;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
