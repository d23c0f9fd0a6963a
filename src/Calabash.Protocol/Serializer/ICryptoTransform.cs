namespace Calabash.Protocol.Serializer
{
    /// <summary>
    /// Symmetric transform for packet bodies; Decrypt reverses Encrypt.
    /// </summary>
    public interface ICryptoTransform
    {
        byte[] Encrypt(byte[] source);
        byte[] Decrypt(byte[] source);
    }
}
