namespace Gardalia.Interfaces
{
    /// <summary>
    /// An object that crosses the wire as one entry of a Message: Pack gives its bytes and Unpack
    /// reads them back.
    /// </summary>
    public interface ITransmittable
    {
        byte[] Pack();
        void Unpack(byte[] data);
    }
}
