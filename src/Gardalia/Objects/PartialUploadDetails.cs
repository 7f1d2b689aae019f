/*
 * Bundles three UploadDetails records, named base, partial and new, into one message and restores
 * them in the same order. Pack asks each record for its own bytes and writes them one after
 * another, each preceded by its Int32 length. Unpack reads each length, takes that many bytes and
 * passes them to the UploadDetails byte[] constructor.
 */
using System;
using System.IO;

namespace Gardalia.Objects
{
    public class PartialUploadDetails : Interfaces.ITransmittable
    {
        UploadDetails _basedata;
        public UploadDetails BaseData
        {
            get { return _basedata; }
            set { _basedata = value; }
        }

        UploadDetails _partialdata;
        public UploadDetails PartialData
        {
            get { return _partialdata; }
            set { _partialdata = value; }
        }

        UploadDetails _newdata;
        public UploadDetails NewData
        {
            get { return _newdata; }
            set { _newdata = value; }
        }


        public PartialUploadDetails(byte[] data)
        {
            Unpack(data);
        }

        public PartialUploadDetails(UploadDetails BaseData, UploadDetails PartialData, UploadDetails NewData)
        {
            _basedata = BaseData;
            _partialdata = PartialData;
            _newdata = NewData;
        }

        /// <summary>
        /// All three records must be set before packing, because each one's Pack is called.
        /// Example: records of 10, 4 and 6 bytes give 4+10+4+4+4+6 = 32 bytes.
        /// </summary>
        public byte[] Pack()
        {
            byte[] basedata = _basedata.Pack();
            byte[] partialdata = _partialdata.Pack();
            byte[] newdata = _newdata.Pack();

            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(memoryStream))
                {
                    writer.Write(basedata.Length);
                    writer.Write(basedata);
                    // partialdata
                    writer.Write(partialdata.Length);
                    writer.Write(partialdata);
                    // newdata
                    writer.Write(newdata.Length);
                    writer.Write(newdata);
                }
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// The length prefixes let each nested record be cut out without knowing its inner layout.
        /// The read order base, partial, new must match the order Pack writes.
        /// </summary>
        public void Unpack(byte[] data)
        {
            using (MemoryStream memory = new MemoryStream(data))
            {
                using (BinaryReader reader = new BinaryReader(memory))
                {

                    int len = 0;
                    len = reader.ReadInt32();
                    _basedata = new UploadDetails(reader.ReadBytes(len));
                    len = reader.ReadInt32();
                    _partialdata = new UploadDetails(reader.ReadBytes(len));
                    len = reader.ReadInt32();
                    _newdata = new UploadDetails(reader.ReadBytes(len));
                }
            }
        }

        public override string ToString()
        {
            return String.Format("TODO: PartialUploadDetails. {0}", "TODO");
        }

    }
}
