/*
 * Encodes simple values into an in-memory binary stream, each value preceded by a four-byte
 * FieldTypes tag. GenerateMessage walks an object's fields by reflection and passes string and int
 * fields to the private MessageWriter, which owns the stream and its writer for one using block.
 * The method returns a message with code Error.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Collections;

namespace Gardalia.Communications
{
    public class MessageMarshaller
    {
        #region MesssageWriter Class
        private class MessageWriter : IDisposable
        {
            MemoryStream ms;
            BinaryWriter bw;

            public MessageWriter()
            {
                ms = new MemoryStream();
                bw = new BinaryWriter(ms);
            }
            #region IDisposable Members

            public void Dispose()
            {
                bw.Close();
                ms.Close();
            }

            #endregion

            public void WriteString(string value)
            {
                // The tag goes out as a four-byte int, then BinaryWriter writes the string with a
                // 7-bit encoded length prefix and UTF-8 bytes: "ab" becomes 01 00 00 00 02 61 62.
                bw.Write((int)MessageMarshaller.FieldTypes.String);
                bw.Write(value);
            }

            public void WriteInt(int value)
            {
                // The tag is followed by a little-endian int: value 5 becomes 02 00 00 00 05 00 00
                // 00.
                bw.Write((int)MessageMarshaller.FieldTypes.Integer);
                bw.Write(value);
            }

            public void WriteCollection(ICollection col)
            {

            }
        }

        #endregion

        /// <summary>
        /// These numbers are the tags written to the stream, so changing one changes the encoding.
        /// </summary>
        public enum FieldTypes
        {
            Unknown = 0,
            String = 1,
            Integer = 2,
            Float = 3,
            EmptyArray = 10,
            StringArray = 11
            
        }
        public MessageMarshaller()
        {
        }

        /// <summary>
        /// Thought:  only support marshalling of basic classes.  string, int. Arrays are handled for
        /// string primarily.  No custom classes are handled.  field types are encoded in the byte array
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static Message GenerateMessage(object obj)
        {
            string name = obj.GetType().Name;
            byte[] bObj = new byte[0];
            using (MessageWriter mw = new MessageWriter())
            {
                foreach (FieldInfo fi in obj.GetType().GetFields(BindingFlags.NonPublic))
                {
                    object objValue = fi.GetValue(obj);
                    Type t = fi.FieldType;
                    // Only fields declared exactly as string or int are written and any other
                    // field type is passed over; a null string field makes ToString throw.
                    if (t == typeof(string))
                    {
                        mw.WriteString(objValue.ToString());
                    }
                    else if (t == typeof(int))
                    {
                        mw.WriteInt((int)objValue);
                    }
                }
            }
            

            return new Message(MessageCode.Error);
        }
    }
}
