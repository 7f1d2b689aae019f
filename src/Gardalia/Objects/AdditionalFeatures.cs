using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// The features both sides of a connection agreed on (SetAdditionalFeatures). A default object
    /// has SetFeatures false: messages are packed without the compression flag word.
    /// Layout: bool useCompression, bool encryptTransfers.
    /// </summary>
    public class AdditionalFeatures : ITransmittable
    {
        bool _setFeatures;
        bool _useCompression;
        bool _encryptTransfers;

        public bool SetFeatures { get { return _setFeatures; } }
        public bool UseCompression { get { return _useCompression; } }
        public bool EncryptTransfers { get { return _encryptTransfers; } }

        public AdditionalFeatures()
        {
        }

        public AdditionalFeatures(bool useCompression, bool encryptTransfers)
        {
            _setFeatures = true;
            _useCompression = useCompression;
            _encryptTransfers = encryptTransfers;
        }

        public AdditionalFeatures(byte[] data)
        {
            Unpack(data);
        }

        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write(_useCompression);
                writer.Write(_encryptTransfers);
                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                _useCompression = reader.ReadBoolean();
                _encryptTransfers = reader.ReadBoolean();
                _setFeatures = true;
            }
        }
    }
}
