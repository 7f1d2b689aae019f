using Gardalia.Communications;
using Gardalia.SocketClient;

namespace Gardalia.Interfaces
{
    /// <summary>
    /// A conversation that SocketClient carries: it sends Message, gets each reply in
    /// TransmissionComplete (true ends it, false sends Message again) and is told of failures.
    /// The events are wired by SocketClient for the length of the conversation.
    /// </summary>
    public interface ICommunicationObject : ICommunicationObjectInfo
    {
        string UniqueIdentifier { get; }
        bool TransmissionComplete(Message msg);
        void TransmissionFail(FailureReason reason, string message);

        event GetAdditionalDataDelegate OnGetAdditionalData;
        event SendAdditionalDataDelegate OnSendAdditionalData;
        event CloseDataPortDelegate OnCloseDataPort;
        event GetPassPhraseDelegate OnGetPassPhrase;
        event GetInitVectorDelegate OnGetInitVector;
        event ResetSocketTimeoutDelegate OnResetTimeout;
        event UpdateConnectionDetails OnUpdateConnection;
    }
}
