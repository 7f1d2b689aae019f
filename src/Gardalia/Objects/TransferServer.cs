using System;
using Gardalia.Interfaces;
using System.IO;

namespace Gardalia.Objects
{
    /// <summary>
    /// Represents a server and its port to connect to.
    /// </summary>
    public class TransferServer: ITransmittable
    {
        private string _server;
        private int _port;

        /// <summary>
        /// Constructor for a TransferServer cloning another TransferServer. Performs a shallow copy only.
        /// </summary>
        /// <param name="clone">TransferServer to clone</param>
        public TransferServer(TransferServer clone)
        {
            _server = clone.Server;
            _port = clone.Port;
        }
        /// <summary>
        /// Constructor with string and int containing the server and port.
        /// </summary>
        /// <param name="server">Server address, either url or ip.</param>
        /// <param name="port">Port to connect on.</param>
        public TransferServer( string server, int port )
        {
            _server = server;
            _port = port;
        }
        /// <summary>
        /// Default blank constructor.
        /// </summary>
        public TransferServer()
        {
        }
        
        /// <summary>
        /// Constructor to unpack bytes into.
        /// </summary>
        /// <param name="data">Byte data to unpack.</param>
        public TransferServer(byte[] data) => Unpack(data);

        /// <summary>
        /// The server address in either url or ip format.
        /// </summary>
        public string Server
        {
            get
            {
                return _server;
            }
            set
            {
                _server = value;
            }
        }
        /// <summary>
        /// The port to be connected on.
        /// </summary>
        public int Port
        {
            get
            {
                return _port;
            }
            set
            {
                _port = value;
            }
        }

        /// <summary>
        /// Packs the server name and port number into a byte array.
        /// </summary>
		public byte[] Pack()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    // The order is the wire format: server string first, then port. Unpack reads
                    // them in the same order. BinaryWriter writes a length prefix before the UTF-8
                    // string, so a null server (from the blank constructor) throws here.
                    writer.Write(_server);
                    // The port takes four little-endian bytes, so "ab" with port 80 packs to 02 61
                    // 62 50 00 00 00, seven bytes in all.
                    writer.Write(_port);
                }
                // This is read after the writer is disposed so all bytes are flushed. ToArray
                // still works on a closed MemoryStream.
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Unpacks the server info from a data.
        /// </summary>
        /// <param name="data">Data to unpack.</param>
        public void Unpack(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    // Short data throws EndOfStreamException, and by then the server may already
                    // be overwritten if only the port read fails.
                    _server = reader.ReadString();
                    _port = reader.ReadInt32();
                }
            }
        }
    }
}
