using System;

namespace Gardalia.Common
{
    /// <summary>
    /// This class is used for parsing Bits in and out of byte arrays for
    /// the purposes of multi-byte protocols. It mirrors the functionality of the
    /// the C# BitConverter class, but allows specifying an endian context
    /// </summary>

    public static partial class BitConverter
    {
        /// <summary>
        /// Flag that specifies whether converter is configured for little endian or big endian operation
        /// </summary>
        public static readonly bool IsLittleEndian;

        // internal DataConverter to use when doing byte juggling
        private static readonly DataConverter _converter;

        /// <summary>
        /// default constructor
        /// </summary>
        static BitConverter()
        {
            // determine endianness
            IsLittleEndian = AmILittleEndian();
            // Byte order is fixed to little endian whatever IsLittleEndian reports, so GetBytes
            // and the To methods produce the same layout on every host.
            _converter = DataConverter.LittleEndian;
        }

        #region GetByte methods

        /// <summary>
        /// Returns an array of bytes representing the specified value
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static byte[] GetBytes(ushort value)
        {
            return _converter.GetBytes(value);
        }

        /// <summary>
        /// Returns an array of bytes representing the specified value
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static byte[] GetBytes(uint value)
        {
            return _converter.GetBytes(value);
        }
        
        /// <summary>
        /// Returns an array of bytes representing the specified value
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static byte[] GetBytes(int value)
        {
            return _converter.GetBytes(value);
        }
        
        #endregion

        #region To methods
        
        /// <summary>
        /// Converts the specified array of bytes into an Int16 value
        /// </summary>
        /// <param name="value"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static Int16 ToInt16(Byte[] value, Int32 index)
        {
            return _converter.GetInt16(value, index);
        }
        
        /// <summary>
        /// Converts the specified array of bytes into an Int32 value
        /// </summary>
        /// <param name="value"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static Int32 ToInt32(Byte[] value, Int32 index)
        {
            return _converter.GetInt32(value, index);
        }

        /// <summary>
        /// Converts the specified array of bytes into an UInt32 value
        /// </summary>
        /// <param name="value"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static UInt32 ToUInt32(Byte[] value, Int32 index)
        {
            return _converter.GetUInt32(value, index);
        }

        /// <summary>
        /// Converts all bytes from the specified array to hexidecimal
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static String ToString(Byte[] value)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            return ToString(value, 0, value.Length);
        }

        /// <summary>
        /// Converts all bytes from the specified offset into hexidecimal
        /// </summary>
        /// <param name="value"></param>
        /// <param name="startIndex"></param>
        /// <returns></returns>
        public static String ToString(Byte[] value, Int32 startIndex)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            // A startIndex past the end of the array is rejected by the range check in the
            // three-argument overload.
            return ToString(value, startIndex, value.Length - startIndex);
        }

        /// <summary>
        /// Converts bytes into hexidecimal from the specified offset to the specified length
        /// </summary>
        /// <param name="value"></param>
        /// <param name="startIndex"></param>
        /// <param name="length"></param>
        public static String ToString(Byte[] value, Int32 startIndex, Int32 length)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            Int32 valueLength = value.Length;

            // startIndex equal to the array length is accepted only when it is 0, so an empty
            // array with startIndex 0 passes and yields an empty string.
            if ((startIndex < 0) || ((startIndex >= valueLength) && (startIndex > 0)))
                throw new ArgumentOutOfRangeException("startIndex", "startIndex cannot be negative or greater than the length of the array");

            Int32 localLength = length;
            if (localLength < 0)
                throw new ArgumentOutOfRangeException("length", "Length cannot be negative");

            // Rejects ranges that run past the end: with 4 bytes, startIndex 2 and length 3, 2 > 4
            // - 3 throws.
            if (startIndex > valueLength - localLength)
                throw new ArgumentException("startIndex cannot be greater than the length of the array minus the required length");

            if (localLength == 0)
                return String.Empty;

            // Three chars per byte, two hex digits and a dash; the trailing dash is cut off on
            // return. For { 0x0A, 0xFF } the buffer holds 6 chars and the result is "0A-FF".
            Char[] output = new Char[localLength * 3];
            Int32 outputIndex = 0, inputIndex = startIndex;

            for (outputIndex = 0; outputIndex < localLength * 3; outputIndex += 3)
            {
                Byte District = value[inputIndex++];

                // High nibble then low nibble: 0xAB gives 10 and 11, written as "AB".
                output[outputIndex] = GetHexValue(District / 16);
                output[outputIndex + 1] = GetHexValue(District % 16);
                output[outputIndex + 2] = '-';
            }

            return new String(output, 0, output.Length - 1);
        }

        private static char GetHexValue(int i)
        {

            // Expects 0 to 15; 10 to 15 map to upper-case 'A' to 'F'.
            if (i < 10) return (char) (i + '0');
            return (char) (i - 10 + 'A');

        }

        #endregion
    }
}
