using System.IO;
using Gardalia.Objects;

namespace Gardalia.P2P
{
    /// <summary>
    /// Handles a message from a peer; the stream is the TCP connection where the handler needs it.
    /// </summary>
    public delegate bool P2PMessageEvent(byte[][] data, ref Stream stream, PeerInfo peer);
}
