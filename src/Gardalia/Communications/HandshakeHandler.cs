using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using System.Net.Sockets;
using Gardalia.Exceptions;
using Gardalia.Common;
using Gardalia.Objects;

using Gardalia.Objects.Security;

namespace Gardalia.Communications
{
    /// <summary>
    /// Contains static methods which process handshake messages.  Does ecryption of
    /// keys on server side, decryption of keys on client side.
    /// </summary>
    public class HandshakeHandler
    {
        
        private static Random _random = new Random();
        private static readonly RandomNumberGenerator _ivGenerator = RandomNumberGenerator.Create();

        public HandshakeHandler()
        {
            
        }

        public static Message ProcessHandshake(Message message, out byte[] iv, out string passphrase)
        {
            using (Handshake hs = new Handshake(false))
            {
                //read the connection
                if (message.Code == MessageCode.Handshake)
                    hs.Unpack(message.Data[0]);
                else
                    hs.JUnpack(message.Data[0]);

                //set the iv
                iv = new byte[16];
                // The IV comes from the cryptographic generator; _random only picks the passphrase
                // length.
                _ivGenerator.GetBytes(iv);

                // Next excludes the upper bound, so the length is 17 to 31 characters, taken from
                // a 32-character hex string of cryptographically random bytes.
                int passlen = _random.Next(17, 32);
                //choose a random key
                byte[] keyBytes = new byte[16];
                _ivGenerator.GetBytes(keyBytes);
                passphrase = System.BitConverter.ToString(keyBytes).Replace("-", "").ToLowerInvariant().Substring(0, passlen);

                //encrypt the key with the connection and return
                KeyExchange exch = new KeyExchange(passphrase, iv);

                //send encrypted key
                Message msg = new Message(MessageCode.Handshake, new byte[][] { hs.Encrypt(message.Code != MessageCode.Handshake ? exch.JPack() : exch.Pack()) });

                return msg;
            }
        }

        
    }
}
