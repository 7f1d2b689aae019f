using System;
using System.IO;
using System.Security.Cryptography;

namespace Gardalia.Crypto
{
    /// <summary>
    /// Encrypts the local copy of a drive file with XTS-AES (IEEE 1619), sector by sector with
    /// the sector number as the tweak. The key is split into halves: the first encrypts the data,
    /// the second the tweak; a 32-byte key gives XTS-AES-128, a 64-byte key XTS-AES-256.
    /// </summary>
    public class XtsStream : RandomAccessSectorStream
    {
        public const int SECTOR_SIZE = 4096;

        private readonly ICryptoTransform _dataEncryptor;
        private readonly ICryptoTransform _dataDecryptor;
        private readonly ICryptoTransform _tweakEncryptor;

        public XtsStream(Stream inner, byte[] key)
            : base(inner, SECTOR_SIZE)
        {
            if (key == null || (key.Length != 32 && key.Length != 64))
                throw new ArgumentException("The key must be 32 or 64 bytes", "key");
            int half = key.Length / 2;
            byte[] key1 = new byte[half], key2 = new byte[half];
            Buffer.BlockCopy(key, 0, key1, 0, half);
            Buffer.BlockCopy(key, half, key2, 0, half);
            _dataEncryptor = Ecb(key1).CreateEncryptor();
            _dataDecryptor = Ecb(key1).CreateDecryptor();
            _tweakEncryptor = Ecb(key2).CreateEncryptor();
        }

        private static SymmetricAlgorithm Ecb(byte[] key)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            aes.Key = key;
            return aes;
        }

        protected override void EncryptSector(long sectorNumber, byte[] sector)
        {
            Transform(sectorNumber, sector, _dataEncryptor);
        }

        protected override void DecryptSector(long sectorNumber, byte[] sector)
        {
            Transform(sectorNumber, sector, _dataDecryptor);
        }

        /// <summary>
        /// Each 16-byte block j: C = E(P xor T) xor T, with T = E2(sector number) times alpha^j.
        /// </summary>
        private void Transform(long sectorNumber, byte[] sector, ICryptoTransform transform)
        {
            byte[] tweak = new byte[16];
            byte[] number = BitConverter.GetBytes((ulong)sectorNumber);
            if (!BitConverter.IsLittleEndian) Array.Reverse(number);
            Buffer.BlockCopy(number, 0, tweak, 0, 8);
            lock (_tweakEncryptor) _tweakEncryptor.TransformBlock(tweak, 0, 16, tweak, 0);

            byte[] block = new byte[16];
            for (int offset = 0; offset < sector.Length; offset += 16)
            {
                for (int i = 0; i < 16; i++) block[i] = (byte)(sector[offset + i] ^ tweak[i]);
                lock (transform) transform.TransformBlock(block, 0, 16, block, 0);
                for (int i = 0; i < 16; i++) sector[offset + i] = (byte)(block[i] ^ tweak[i]);
                MultiplyByAlpha(tweak);
            }
        }

        private static void MultiplyByAlpha(byte[] tweak)
        {
            int carry = 0;
            for (int i = 0; i < 16; i++)
            {
                int next = tweak[i] >> 7;
                tweak[i] = (byte)((tweak[i] << 1) | carry);
                carry = next;
            }
            if (carry != 0) tweak[0] ^= 0x87;
        }
    }
}
