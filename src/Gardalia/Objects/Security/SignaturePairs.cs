/*
 * Collects one checksum per block of a file together with the block length and the last offset
 * reached, and serializes them. UpdateBlocks appends a checksum and moves FinalOffset; Pack writes
 * block length, final offset, count and each checksum, and Unpack reads them back in the same
 * order.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects.Security
{
    // Holds a collection of checksums, pairs with the block size and length of the final offset
    public class SignaturePairs : Gardalia.Interfaces.ITransmittable
    {
        /// <summary>
        /// Defaults to the 524288-byte download chunk size, but both constructors overwrite it.
        /// </summary>
        private long _blocklength = IDownloadHandler.CHUNK_SIZE;
        // Use this to store our checksum list
        private System.Collections.ArrayList _blocks = new System.Collections.ArrayList();
        private long _finaloffset = 0;

        public SignaturePairs(long blocklength)
        {
            this._blocklength = blocklength;
        }
        // Constructor for packed up pairs
        public SignaturePairs(byte[] data)
        {
            this.Unpack(data);
        }
        public long BlockLength
        {
            get
            {
                return _blocklength;
            }
            set
            {
                _blocklength = value;
            }
        }
        public ArrayList Blocks
        {
            get
            {
                return _blocks;
            }
        }
        public long FinalOffset
        {
            get
            {
                return _finaloffset;
            }
            set
            {
                _finaloffset = value;
            }
        }
        // Update this blocklist
        public void UpdateBlocks(uint checksum, long offset)
        {
            // Entries are boxed uint values; Pack casts each one to uint, so anything else added
            // through Blocks makes Pack throw.
            _blocks.Add(checksum);
            // The offset replaces the previous one rather than accumulating.
            _finaloffset = offset;
        }
        #region Transmittable
        public byte[] Pack()
        {
            byte[] result;
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(ms))
                {
                    writer.Write(_blocklength);
                    writer.Write(_finaloffset);
                    // The packed size is 8 + 8 + 4 bytes plus 4 per checksum; for example, two
                    // blocks give 28 bytes.
                    writer.Write(_blocks.Count);
                    foreach (uint checksum in _blocks)
                    {
                        writer.Write(checksum);
                    }
                    writer.Close();
                }
                result = ms.ToArray();
            }
            return result;
        }

        public void Unpack(byte[] data)
        {
            // Now convert it back into something we can use above
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (BinaryReader reader = new BinaryReader(ms))
                {
                    _blocklength = reader.ReadInt64();
                    _finaloffset = reader.ReadInt64();
                    int blocks = reader.ReadInt32();
                    for (int i = 0; i < blocks; i++)
                    {
                        // Appends to the existing list; from the byte-array constructor it starts
                        // empty, but calling Unpack again on a filled instance adds to the old
                        // checksums.
                        _blocks.Add(reader.ReadUInt32());
                    }
                    reader.Close();
                }
            }
        }
        #endregion
    }
}
