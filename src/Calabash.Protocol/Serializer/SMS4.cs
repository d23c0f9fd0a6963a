using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using System.Text;

namespace Calabash.Protocol.Serializer
{
    /// <summary>
    /// SM4 (SMS4) block cipher with PKCS7 padding under the key both ends share.
    /// </summary>
    public class SMS4 : ICryptoTransform
    {
        private static readonly byte[] key = Encoding.ASCII.GetBytes("Calabash.Daemon!");

        public byte[] Encrypt(byte[] source)
        {
            return Transform(true, source);
        }

        public byte[] Decrypt(byte[] source)
        {
            return Transform(false, source);
        }

        private static byte[] Transform(bool forEncryption, byte[] source)
        {
            // A new cipher per call, so one SMS4 may serve several threads.
            IBufferedCipher cipher = new PaddedBufferedBlockCipher(new SM4Engine(), new Pkcs7Padding());
            cipher.Init(forEncryption, new KeyParameter(key));
            return cipher.DoFinal(source);
        }
    }
}
