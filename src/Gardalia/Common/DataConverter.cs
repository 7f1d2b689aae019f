using System;

namespace Gardalia.Common
{
    /// <summary>
    /// Reads and writes integers in one fixed byte order, whatever the machine's own order is.
    /// </summary>
    public class DataConverter
    {
        public static readonly DataConverter LittleEndian = new DataConverter(true);
        public static readonly DataConverter BigEndian = new DataConverter(false);

        readonly bool _little;

        DataConverter(bool little)
        {
            _little = little;
        }

        byte[] Bytes(ulong value, int size)
        {
            byte[] result = new byte[size];
            for (int i = 0; i < size; i++)
                result[_little ? i : size - 1 - i] = (byte)(value >> (8 * i));
            return result;
        }

        ulong Value(byte[] data, int index, int size)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            if (index < 0 || index > data.Length - size)
                throw new ArgumentOutOfRangeException("index");
            ulong value = 0;
            for (int i = 0; i < size; i++)
                value |= (ulong)data[index + (_little ? i : size - 1 - i)] << (8 * i);
            return value;
        }

        public byte[] GetBytes(ushort value) { return Bytes(value, 2); }
        public byte[] GetBytes(uint value) { return Bytes(value, 4); }
        public byte[] GetBytes(int value) { return Bytes((uint)value, 4); }
        public short GetInt16(byte[] data, int index) { return (short)Value(data, index, 2); }
        public int GetInt32(byte[] data, int index) { return (int)Value(data, index, 4); }
        public uint GetUInt32(byte[] data, int index) { return (uint)Value(data, index, 4); }
    }

    public static partial class BitConverter
    {
        static bool AmILittleEndian()
        {
            return System.BitConverter.IsLittleEndian;
        }
    }
}
