using System;
using System.Collections.Generic;
using Gardalia.Interfaces;
using System.IO;
using System.Xml.Serialization;
using Gardalia.Exceptions;
using Gardalia.Objects;

using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace Gardalia.Communications
{
    /// <summary>
    /// Represents a message to move between client and server.  Just wraps some data as a byte array.
    /// </summary>
    public class Message : ITransmittable
    {

        /// <summary>
        /// Compression applies only when the payload estimate is over 200 bytes; for example, 2
        /// entries of 90 bytes give 2*4+180 = 188 and are sent uncompressed.
        /// </summary>
        const int COMPRESS_THRESHOLD = 200;//200 bytes
        const int READ_CHUNK_SIZE = 81920;
        #region Fields
        MessageCode _messageCode;
        byte[][] _objectData;
        int _messageLength = 0;
        #endregion
        #region Properties
        /// <summary>
        /// The number of bytes of data in this packed message.
        /// </summary>
        public int MessageLength
        {
            get { return _messageLength; }
        }
        /// <summary>
        /// The type of message.
        /// </summary>
        public MessageCode Code
        {
            get { return _messageCode; }
        }

        /// <summary>
        /// The Payload of the message (some ITransmittable object).
        /// </summary>
        public byte[][] Data
        {
            get { return _objectData; }
        }
        #endregion
        #region constructors

        /// <summary>
        /// A message carrying the packed form of the given objects. 
        /// </summary>
        public Message(MessageCode code, params ITransmittable[] data)
        {
            _messageCode = code;
            //just initialize an array of length 0.
            if (data == null)
                _objectData = new byte[0][];
            else
            {
                _objectData = new byte[data.Length][];
                for (int i = 0; i < data.Length;i++)
                {
                    // Each object is packed once here; later changes to the objects are not
                    // reflected in the message.
                    _objectData[i] = data[i].Pack();
                }
            }
        }

        public Message(MessageCode code, byte [][] data)
        {
            _messageCode = code;
            //just initialize an array of length 0.
            if (data == null)
                _objectData = new byte[0][];
            else
            {
                _objectData = new byte[data.Length][];
                for (int i = 0; i < data.Length; i++)
                {
                    // The outer array is copied but the inner byte arrays are shared with the
                    // caller.
                    _objectData[i] = data[i];
                }
            }
        }

        /// <summary>
        /// A blank message (an ACK or close, etc). 
        /// </summary>
        public Message(MessageCode code)
        {
            _messageCode = code;
            _objectData = new byte[0][];
        }
        
        /// <summary>
        /// Converts and incoming Packed message into a class.
        /// </summary>
        /// <param name="data">The bytes that represent the Packed message</param>
        public Message(byte[] data,AdditionalFeatures feats) { Unpack(data,feats); }

        /// <summary>
        /// Converts and incoming Packed message into a class.
        /// </summary>
        /// <param name="data">The bytes that represent the Packed message</param>
        public Message(byte[] data) { Unpack(data, new AdditionalFeatures()); }
        #endregion
        #region ITransmittable Members
        /// <summary>
        /// The bytes representing this message.
        /// </summary>
        /// <returns></returns>
        public byte[] Pack()
        {
            return Pack(new AdditionalFeatures());
        }

        /// <summary>
        /// Layout: total length, code, optional compression flag, count, then length-prefixed
        /// entries. The flag is written only when both sides negotiated features, so Pack and
        /// Unpack must be given matching features.
        /// </summary>
        public byte[] Pack(AdditionalFeatures feats)
        {
            byte[] packedmessage = new byte[0];
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    //Message length header is 4 bytes.
                    bw.Write((int)0);

                    //1) Byte St :: Code of message
                    bw.Write((int)this._messageCode);

                    if (feats.SetFeatures && feats.UseCompression)
                    {
                        // Counts the 4-byte length prefix of each entry plus its bytes; the count
                        // field itself is not included.
                        int datalen = _objectData.Length * 4;
                        foreach (byte[] oBytes in _objectData)
                        {
                            datalen += oBytes.Length;
                        }

                        //if out message data length is greater than the 
                        //threshhold then compress
                        if (datalen > COMPRESS_THRESHOLD)
                        {
                            // Flag 2 marks a gzip body; Unpack tests only this bit.
                            bw.Write(2);
                            using (MemoryStream comprms = new MemoryStream())
                            {

                                using (GZipOutputStream gzos = new GZipOutputStream(comprms))
                                {
                                    using (BinaryWriter gzw = new BinaryWriter(gzos))
                                    {

                                        //2) 4 bytes :: Count of ITransmittable objects (length of subarray)
                                        gzw.Write((int)_objectData.Length);

                                        // each turn ITransmittable as bytes. 
                                        foreach (byte[] oBytes in _objectData)
                                        {

                                            // 3) 4 bytes length of this datas transmuted bytes
                                            gzw.Write((int)oBytes.Length);
                                            
                                            gzw.Write(oBytes, 0, oBytes.Length);
                                        }
                                        // Finish flushes the gzip trailer before comprms is read;
                                        // without it the compressed data would be cut short.
                                        gzos.Finish();
                                    }
                                }
                                // Written as raw bytes with no length prefix, so the gzip stream
                                // runs to the end of the message.
                                bw.Write(comprms.ToArray());
                            }
                        }
                        else
                        {
                            bw.Write(1);
                            //2) 4 bytes :: Count of ITransmittable objects (length of subarray)
                            bw.Write((int)_objectData.Length);

                            // each turn ITransmittable as bytes. 
                            foreach (byte[] oBytes in _objectData)
                            {

                                // 3) 4 bytes length of this datas transmuted bytes
                                bw.Write((int)oBytes.Length);
                                    
                                bw.Write(oBytes, 0, oBytes.Length);
                            }
                        }

                    }
                    else
                    {
                        //2) 4 bytes :: Count of ITransmittable objects (length of subarray)
                        bw.Write((int)_objectData.Length);

                        // each turn ITransmittable as bytes. 
                        foreach (byte[] oBytes in _objectData)
                        {

                            // 3) 4 bytes length of this datas transmuted bytes
                            bw.Write((int)oBytes.Length);

                            bw.Write(oBytes, 0, oBytes.Length);
                        }
                    }

                    // The length includes its own 4 bytes, for example 4+4+4 = 12 for a message
                    // with no entries and no flag.
                    bw.Seek(0, SeekOrigin.Begin);
                    //overwrite the preview bytes with the message length  
                    bw.Write((int)ms.Length);

                    packedmessage = ms.ToArray();
                }
            }
            return packedmessage;
        }

        /// <summary>
        /// Converts incoming bytes into a message.
        /// </summary>
        /// <param name="data"></param>
        public void Unpack(byte[] data)
        {
            Unpack(data, new Gardalia.Objects.AdditionalFeatures());
        }


        public void Unpack(byte[] data, Gardalia.Objects.AdditionalFeatures feat)
        {
            
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {

                    //0) 4 bytes :: Entire length of *packed* message (including this 4 bytes). 
                    _messageLength = br.ReadInt32();
                    
                    // A declared length larger than the buffer means more bytes are still to
                    // arrive; a shorter buffer than the fields need still fails later as an
                    // end-of-stream error.
                    if (_messageLength > data.Length)
                        throw new IncompleteDataException();

                    //1) Byte :: Message code of message
                    _messageCode = (MessageCode)br.ReadInt32();

                    int len = 0;
                    byte[] read = null;

                    if (feat.SetFeatures && feat.UseCompression)
                    {
                        int compress = br.ReadInt32();
                        // With flag 1 or any value without bit 2, reading falls through to the
                        // uncompressed path below.
                        if ((compress & 2) != 0)
                        {
                            using (GZipInputStream gstream = new GZipInputStream(ms))
                            {

                                using (BinaryReader gbr = new BinaryReader(gstream))
                                {
                                    //2) 4 bytes :: Count of ITransmittable objects (length of subarray)

                                    // each turn ITransmittable as bytes. 
                                    len = gbr.ReadInt32();
                                    // Negative counts or lengths from corrupt data are rejected
                                    // before anything is allocated for them.
                                    if (len < 0) throw new IncompleteDataException();
                                    List<byte[]> entries = new List<byte[]>();
                                    for (int i = 0; i < len; i++)
                                    {

                                        //3) Entire *packed* ITransmittable
                                        int dataLength = gbr.ReadInt32();

                                        read = ReadEntry(gbr, dataLength);

                                        entries.Add(read);
                                    }
                                    _objectData = entries.ToArray();
                                }
                            }
                            // Returns straight away so the uncompressed reader below never runs on
                            // the compressed bytes.
                            return;
                        }
                    }
                    len = br.ReadInt32();
                    if (len < 0) throw new IncompleteDataException();
                    List<byte[]> items = new List<byte[]>();
                    for (int i = 0; i < len; i++)
                    {

                        //3) Entire *packed* ITransmittable
                        int dataLength = br.ReadInt32();

                        read = ReadEntry(br, dataLength);

                        items.Add(read);
                    }
                    _objectData = items.ToArray();


                }
            }
        }

        /// <summary>
        /// Reads in chunks of at most 80 KB, so a bogus large length cannot force one huge
        /// allocation before the data arrives; a short stream throws IncompleteDataException.
        /// </summary>
        private static byte[] ReadEntry(BinaryReader reader, int dataLength)
        {
            if (dataLength < 0) throw new IncompleteDataException();
            using (MemoryStream buffer = new MemoryStream())
            {
                byte[] chunk = new byte[Math.Min(dataLength, READ_CHUNK_SIZE)];
                int remaining = dataLength;
                while (remaining > 0)
                {
                    // Read may return fewer bytes than asked, especially from the gzip stream, so
                    // the loop continues until the length is met.
                    int n = reader.Read(chunk, 0, Math.Min(chunk.Length, remaining));
                    if (n <= 0) throw new IncompleteDataException();
                    buffer.Write(chunk, 0, n);
                    remaining -= n;
                }
                return buffer.ToArray();
            }
        }
        #endregion
        public override string ToString()
        {
            return string.Format("Code: {0} DataLength: {1} DataType: {2}", 
                Code.ToString(), Data.Length, Data.Length <= 0 ? "null" : Data[0].GetType().ToString());
        }
    }
}
