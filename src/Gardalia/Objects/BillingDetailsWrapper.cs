using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// The account's billing details as the service sends them; the client keeps them in its
    /// settings and hands them back unchanged.
    /// </summary>
    public class BillingDetailsWrapper : ITransmittable
    {
        byte[] _data;

        public BillingDetailsWrapper(byte[] data)
        {
            Unpack(data);
        }

        public byte[] Pack()
        {
            return (byte[])_data.Clone();
        }

        public void Unpack(byte[] data)
        {
            _data = data == null ? new byte[0] : (byte[])data.Clone();
        }
    }
}
