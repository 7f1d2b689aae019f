/*
 * Holds one client connection's state in public fields set by callers: an identifier, an IP
 * address, an open stream and a manual-reset event. Dispose closes the event and then the stream.
 */
using System;
using System.Threading;
using System.IO;
using System.Net.Sockets;
using Gardalia.Interfaces;
using Gardalia.Communications;
using Gardalia.Exceptions;
using Gardalia.Common;
using Gardalia.Objects;

namespace Gardalia.Communications
{
    /// <summary>
    /// Represents the normal Client Connection to our data host. Manages reading and writing of data Messages via .NET provided threading.
    /// </summary>
    public class DataConnection : IDisposable
    {
        public string ident;
        public Stream stream;
        public System.Threading.ManualResetEvent streamevent;
        private string _ipAddress;

        public string IpAddress { get { return _ipAddress; } set { _ipAddress = value; } }
        
        #region constructors

        public DataConnection()
        {
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Failures while closing are caught and dropped, so Dispose returns normally; either
            // field may be null if the connection was never fully set up.
            try
            {
                if (streamevent != null)
                {
                    using (streamevent)
                        streamevent.Close();
                }

                if (stream != null)
                    stream.Close();
            }
            catch
            {
            }
        }

        #endregion
    }
}
