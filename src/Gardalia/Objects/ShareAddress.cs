/*
 * Pairs a share id with an address string and a flag that says whether the address is being added
 * or deleted. Pack writes the three in that order and Unpack reads them back the same way.
 */
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    public class ShareAddress : ITransmittable
    {
        private long _shareid;
        private string _address;

        public long ShareID { get { return _shareid; } set { _shareid = value; } }
        public string Address { get { return _address; } set { _address = value; } }
        /// <summary>
        /// Adding and Deleting are two views of one field, so setting either one changes the other.
        /// </summary>
        public bool Adding { get { return _adding; } set { _adding = value; } }
        public bool Deleting { get { return !_adding; } set { _adding = !value; } }

        /// <summary>
        /// Defaults to adding. Unpack overwrites it with the transmitted flag, because the
        /// initializer runs before the constructor body.
        /// </summary>
        private bool _adding = true;

        public ShareAddress(byte[] data)
        {
            Unpack(data);
        }

        public ShareAddress()
        {

        }

        public byte[] Pack()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    writer.Write(_shareid);
                    writer.Write(_address);
                    writer.Write(_adding);
                }

                return stream.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    _shareid = reader.ReadInt64();
                    _address = reader.ReadString();
                    _adding = reader.ReadBoolean();
                }
            }
        }
    }
}
