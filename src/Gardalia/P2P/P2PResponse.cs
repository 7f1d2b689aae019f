/*
 * Pairs a PeerInfo with a jagged byte array; the constructor stores both references as given, and
 * read-only properties return them unchanged.
 */
using Gardalia.Communications;
using Gardalia.Objects;

namespace Gardalia.P2P
{
    public class P2PResponse
    {
        private readonly byte[][] _data;
        private readonly PeerInfo _peer;

        public P2PResponse(PeerInfo peer, byte[][] data)
        {
            _peer = peer;
            // The array reference is kept, not copied, so edits to its contents by the caller or
            // through Data show up on both sides.
            _data = data;
        }

        public PeerInfo Peer
        {
            get { return _peer; }
        }

        public byte[][] Data
        {
            get { return _data; }
        }

    }
}
