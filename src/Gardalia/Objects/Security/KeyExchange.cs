/*
 * Holds a passphrase and initialization vector and turns them into bytes and back. Pack writes a
 * length-prefixed string followed by the raw vector, and Unpack reads that same layout, so a
 * KeyExchange built from bytes expects Pack output; JPack writes a four-byte integer length and
 * UTF-8 bytes instead, a layout that Unpack does not read.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects.Security
{
    // After a handshake is completed the key exchange will store the shared details
    public class KeyExchange : Gardalia.Interfaces.ITransmittable
    {
        #region Constants
        /// <summary>
        /// Unpack reads exactly this many vector bytes, so Pack output whose vector has another
        /// length will not round-trip.
        /// </summary>
        private const int VECTOR_SIZE = 16;
        #endregion
        #region Constructor
        public KeyExchange(String passphrase, byte[] iv)
        {
            this._passphrase = passphrase;
            this._iv = iv;
        }
        public KeyExchange(byte[] data)
        {
            this.Unpack(data);
        }
        #endregion
        #region Properties
        public String PassPhrase
        {
            get
            {
                return _passphrase;
            }
        }
        public byte[] InitVector
        {
            get
            {
                return _iv;
            }
        }
        #endregion
        #region Pack/unpack
        // Data must be encrypted before call pack
        public byte[] JPack()
        {
            byte[] result;
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(ms))
                {
                    byte[] phrase = System.Text.Encoding.UTF8.GetBytes(_passphrase);
                    // The length is written as a fixed four-byte int; for example, a 5-byte
                    // passphrase gives 4 + 5 bytes, followed by the vector.
                    writer.Write(phrase.Length);
                    writer.Write(phrase);
                    writer.Write(_iv);
                }
                result = ms.ToArray();
            }
            return result;
        }

        public byte[] Pack()
        {
            byte[] result = null;
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(ms))
                {
                    // BinaryWriter.Write(string) emits a 7-bit-encoded length followed by UTF-8
                    // bytes, which ReadString in Unpack decodes.
                    writer.Write(_passphrase);
                    writer.Write(_iv);
                }

                result = ms.ToArray();
            }
            return result;
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (BinaryReader reader = new BinaryReader(ms))
                {
                    _passphrase = reader.ReadString();
                    
                    _iv = new byte[VECTOR_SIZE];
                    reader.Read(_iv, 0, VECTOR_SIZE);
                }
            }
        }
        #endregion
        #region Private members
        private String _passphrase;
        private byte[] _iv;
        #endregion
    }
}
