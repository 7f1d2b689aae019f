using System;
using System.Linq;
using System.Security.Cryptography;
using Gardalia.Communications;
using Gardalia.Exceptions;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Objects.Security;
using Xunit;

namespace Gardalia.Tests
{
    public class ProtocolTests
    {
        static Message RoundTrip(Message message, AdditionalFeatures features)
        {
            return new Message(message.Pack(features), features);
        }

        [Fact]
        public void MessageFramingKeepsCodeAndEntriesWithAndWithoutCompression()
        {
            var small = new Message(MessageCode.ClientIdent, new ITransmittable[] { new IntWrapper(7), new StringWrapper("pc") });
            byte[] plain = small.Pack();
            Assert.Equal(plain.Length, BitConverter.ToInt32(plain, 0));
            Message back = new Message(plain);
            Assert.Equal(MessageCode.ClientIdent, back.Code);
            Assert.Equal(7, new IntWrapper(back.Data[0]).Value);
            Assert.Equal("pc", new StringWrapper(back.Data[1]).Value);
            Assert.Equal(12, new Message(MessageCode.Ping).Pack().Length);

            var features = new AdditionalFeatures(true, false);
            string big = new string('x', 1000);
            byte[] packed = new Message(MessageCode.ServerDetails, new ITransmittable[] { new StringWrapper(big) }).Pack(features);
            Assert.Equal(2, BitConverter.ToInt32(packed, 8));
            Assert.True(packed.Length < 500);
            Message unpacked = new Message(packed, features);
            Assert.Equal(MessageCode.ServerDetails, unpacked.Code);
            Assert.Equal(big, new StringWrapper(unpacked.Data[0]).Value);

            Message under = RoundTrip(small, features);
            Assert.Equal(1, BitConverter.ToInt32(small.Pack(features), 8));
            Assert.Equal(small.Data.Length, under.Data.Length);
            Assert.Equal(small.Data[1], under.Data[1]);
        }

        [Fact]
        public void MessageRejectsShortOrCorruptFrames()
        {
            byte[] packed = new Message(MessageCode.Ping, new ITransmittable[] { new StringWrapper("hello") }).Pack();
            Assert.Throws<IncompleteDataException>(() => new Message(packed.Take(packed.Length - 3).ToArray()));

            byte[] negative = new Message(MessageCode.Ping).Pack();
            negative[8] = 0xff; negative[9] = 0xff; negative[10] = 0xff; negative[11] = 0xff;
            Assert.Throws<IncompleteDataException>(() => new Message(negative));
        }

        [Fact]
        public void KeyExchangeGivesTheClientTheServersPassphraseAndVector()
        {
            using (var handshake = new Handshake())
            {
                var request = new Message(new Message(MessageCode.Handshake, new ITransmittable[] { handshake }).Pack());
                byte[] iv;
                string passphrase;
                Message reply = HandshakeHandler.ProcessHandshake(request, out iv, out passphrase);

                Assert.Equal(MessageCode.Handshake, reply.Code);
                Assert.InRange(passphrase.Length, 17, 31);
                var key = new KeyExchange(handshake.Decrypt(new Message(reply.Pack()).Data[0]));
                Assert.Equal(passphrase, key.PassPhrase);
                Assert.Equal(iv, key.InitVector);
            }
        }

        [Fact]
        public void EncryptionEnvelopeCarriesItsLengthAndNeedsTheSessionKey()
        {
            var encryption = new Encryption();
            byte[] iv = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            byte[] data = new Message(MessageCode.Login, new ITransmittable[] { new StringWrapper(new string('a', 5000)) }).Pack();

            byte[] envelope = encryption.Encrypt(data, "passphrase-of-session", iv);
            Assert.Equal(envelope.Length, BitConverter.ToInt32(envelope, 0));
            int saltSize = BitConverter.ToInt32(envelope, 4);
            Assert.InRange(saltSize, 3, 9);
            Assert.Equal(data, encryption.Decrypt(envelope, "passphrase-of-session", iv));
            Assert.NotEqual(envelope.Skip(12 + saltSize).Take(64), data.Take(64));

            Assert.ThrowsAny<CryptographicException>(() => encryption.Decrypt(envelope, "another-passphrase", iv));
        }
    }
}
