using System;
using System.IO;

namespace Gardalia.Interfaces
{
    /// <summary>
    /// The symmetric encryption of a session: whole messages, or streams of file data.
    /// </summary>
    public interface IEncryption
    {
        byte[] Encrypt(byte[] data, string passphrase, byte[] iv);
        byte[] Encrypt(byte[] data, String passphrase, byte[] iv, String algorithm, int keysize, int length);
        byte[] Decrypt(byte[] data, string passphrase, byte[] iv);
        byte[] Decrypt(byte[] data, String passphrase, byte[] iv, String algorithm, int keysize, int length);
        Stream GetEncryptionStream(Stream stream, String passphrase, byte[] iv);
        Stream GetDecryptionStream(Stream stream, String passphrase, byte[] iv);
    }
}
