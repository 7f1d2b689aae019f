using Gardalia.Objects;

namespace Gardalia.Interfaces
{
    /// <summary>
    /// Adds a named peer on top of the data transfer contract.
    /// </summary>
    public interface IDirectTransferObject : IDataTransferObject
    {
        /// <summary>
        /// Identifies the other end of the direct transfer.
        /// </summary>
        string PeerName { get; }

        /// <summary>
        /// Starts the sending process for the item
        /// </summary>
        bool Send();
    }
}
