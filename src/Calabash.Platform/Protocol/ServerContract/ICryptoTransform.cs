/*
 * Encryption contract with paired Encrypt and Decrypt methods for both byte arrays and strings.
 */
namespace Calabash.Platform.Protocol.ServerContract
{
    internal interface ICryptoTransform
    {
        byte[] Encrypt(byte[] source);
        byte[] Decrypt(byte[] source);

        string Encrypt(string source);
        string Decrypt(string source);
    }
}
