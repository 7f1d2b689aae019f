/*
 * Holds a server's id, name, database id, IP string and online flag, and turns them into bytes and
 * back. Pack writes the five fields in a fixed order and Unpack reads them in that same order.
 * Changing one side needs the same change on the other.
 */
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    public class ServerDetails : ITransmittable
    {
        private short _id;
        private string _name;
        private string _dbid;
        private string _ip;
        private bool _online;

        public short Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string DBId
        {
            get { return _dbid; }
            set { _dbid = value; }
        }

        public string IP
        {
            get { return _ip; }
            set { _ip = value; }
        }

        public bool Online
        {
            get { return _online; }
            set { _online = value; }
        }

        public ServerDetails()
        {
        }

        public ServerDetails(byte[] data)
        {
            Unpack(data);
        }

        public byte[] Pack()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    // The id is a short, so it takes two bytes, and the reader must use ReadInt16
                    // to match.
                    writer.Write(_id);
                    // Each string is written with a length prefix, so a null name, database id or
                    // IP cannot be packed.
                    writer.Write(_name);
                    writer.Write(_dbid);
                    writer.Write(_ip);
                    writer.Write(_online);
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
                    _id = reader.ReadInt16();
                    _name = reader.ReadString();
                    _dbid = reader.ReadString();
                    _ip = reader.ReadString();
                    _online = reader.ReadBoolean();
                }
            }
        }
    }
}
