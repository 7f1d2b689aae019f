// Stand-in for the remote service (README.md): the answers about items and their data.
using Gardalia.Communications;

namespace Gardalia.Service
{
    internal partial class Connection
    {
        private Message HandleStore(Message request)
        {
            return new Message(MessageCode.InvalidRequest);
        }
    }
}
